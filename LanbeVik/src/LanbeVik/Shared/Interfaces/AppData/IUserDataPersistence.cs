namespace LanbeVik.Shared.Interfaces.AppData;

/// <summary>
/// Abstract persistence for per-user trading-app state (trades, positions, account summaries).
/// </summary>
public interface IUserDataPersistence
{
    /// <summary>Loads ledger and repopulates in-memory collections on <paramref name="ibClient"/>.</summary>
    Task LoadForUserAsync(
        string userId,
        IBClient ibClient,
        CancellationToken cancellationToken = default);

    /// <summary>Flushes in-memory collections on <paramref name="ibClient"/> to the ledger.</summary>
    Task SaveForUserAsync(
        string userId,
        IBClient ibClient,
        CancellationToken cancellationToken = default);
}
