using LanbeVik.Shared.Contracts;
using BelraRel.Protocols;

namespace LanbeVik.Shared.Interfaces.AppData;

/// <summary>
/// Stored historical bars (<c>Bars</c> table).
/// </summary>
public interface IStoredBarsDataService
{
    /// <summary>Batch load stored rows for the given contract keys.</summary>
    Task<IReadOnlyList<StoredBarDto>> GetBarsByContractKeysAsync(
        IReadOnlyCollection<string> contractKeys,
        BarSizeType barSize,
        CancellationToken cancellationToken = default);
}
