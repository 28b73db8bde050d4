/*
 * Each member completes at once and does nothing. Connection requests are ignored, and uploaded
 * bars and contract details are discarded.
 */
using LanbeVik.Shared.Interfaces;

namespace LanbeVik.Shared.Services.Null;

/// <summary>Local host has no remote session registry.</summary>
public sealed class NoOpIbBridgeHostConnector : IIbBridgeHostConnector
{
    public Task EnsureIbBridgeConnectedAsync(string userName, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task UploadBarAsync(string contractKey, string barSize, string barsJson, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task UploadContractDetailsAsync(string contractKey, string detailsJson, int source, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
