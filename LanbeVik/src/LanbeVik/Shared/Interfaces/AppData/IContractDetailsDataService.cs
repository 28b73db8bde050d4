using LanbeVik.Shared.Contracts;

namespace LanbeVik.Shared.Interfaces.AppData;

/// <summary>
/// Loads stored contract details (after <see cref="IIbBridgeHostConnector.UploadContractDetailsAsync"/>).
/// </summary>
public interface IContractDetailsDataService
{
    /// <summary>
    /// Batch lookup; keys with no stored row are simply left out of the result.
    /// </summary>
    Task<IReadOnlyList<ContractDetailsDto>> GetByContractKeysAsync(
        IReadOnlyCollection<string> contractKeys,
        CancellationToken cancellationToken = default);
}
