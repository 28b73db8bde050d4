/*
 * Serves IIbBridgeStatusService by returning IbBridgeConnectionService's current status, wrapped
 * in an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using LanbeVik.Shared.Interfaces;
using Microsoft.AspNetCore.Components;

namespace BelraRel.Maui.Services
{
    /// <summary>
    /// IIbBridgeStatusService implementation for .NET MAUI that reports the
    /// current status of the bridge connection.
    /// </summary>
    public sealed class MauiIbBridgeStatusService : IIbBridgeStatusService
    {
        private readonly IbBridgeConnectionService _bridgeConnectionService;

        public MauiIbBridgeStatusService(IbBridgeConnectionService bridgeConnectionService)
        {
            _bridgeConnectionService = bridgeConnectionService;
        }

        /// <summary>
        /// The userName and cancellationToken arguments are not read, so every caller receives the
        /// same status from the connection service.
        /// </summary>
        public Task<IbBridgeStatusInfo> GetStatusAsync(string userName, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(_bridgeConnectionService.GetCurrentStatus());
        }
    }
}
