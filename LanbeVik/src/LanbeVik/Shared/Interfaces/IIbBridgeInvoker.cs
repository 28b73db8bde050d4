namespace LanbeVik.Shared.Interfaces;

/// <summary>
/// One IB bridge request/response round-trip.
/// </summary>
public interface IIbBridgeInvoker
{
    /// <summary>
    /// Check this before calling RequestAsync.
    /// </summary>
    bool CanInvoke { get; }

    /// <summary>
    /// The operation should be one of the IbBridgeOperations names; the payload and reply are JSON
    /// text.
    /// </summary>
    Task<string> RequestAsync(
        string userName,
        string operation,
        string payloadJson,
        CancellationToken cancellationToken = default);
}
