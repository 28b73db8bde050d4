namespace LanbeVik.Shared.Interfaces;

/// <summary>
/// Reports the IB bridge status for a user.
/// </summary>
public interface IIbBridgeStatusService
{
    /// <summary>
    /// Status is reported per user name, not across the whole app.
    /// </summary>
    Task<IbBridgeStatusInfo> GetStatusAsync(
        string userName,
        CancellationToken cancellationToken = default);
}
