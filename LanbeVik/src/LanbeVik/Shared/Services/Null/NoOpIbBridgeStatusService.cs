using LanbeVik.Shared.Interfaces;

namespace LanbeVik.Shared.Services.Null;

/// <summary>Default for apps without a coordinated bridge client implementation.</summary>
public sealed class NoOpIbBridgeStatusService : IIbBridgeStatusService
{
    /// <summary>
    /// Always reports disconnected; IsConnected is the only field set here.
    /// </summary>
    public Task<IbBridgeStatusInfo> GetStatusAsync(string userName, CancellationToken cancellationToken = default)
        => Task.FromResult(new IbBridgeStatusInfo { IsConnected = false });
}
