/*
 * Keeps one SignalR connection to the ib-bridge hub under the app-data base URL for a single user,
 * and lets the hub run operations on the local IBClient. EnsureIbBridgeConnectedAsync builds the
 * connection, wires its events, starts it and registers the user. Incoming BridgeRequest calls go
 * through IbBridgeRequestHandler, and their results are sent back with SubmitBridgeResponse.
 * Connect, reconnecting, reconnect, close and dispose each end in PublishStatus, which hands a
 * status snapshot built from _connection, _registeredUser and _lastSeenUtc to the IBClient.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelraRel;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Options;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BelraRel.Maui.Services;

public sealed class IbBridgeConnectionService : IIbBridgeHostConnector, IAsyncDisposable
{
    /// <summary>
    /// Used both to execute hub requests and to receive status snapshots.
    /// </summary>
    private readonly IBClient _ibClient;
    private readonly IOptions<AppDataApiOptions> _appData;
    private readonly IOptions<CloudIbHostOptions> _cloudIb;
    private readonly ILogger<IbBridgeConnectionService>? _logger;
    /// <summary>
    /// Sent to the hub on registration and shown in status; null when the assembly carries no
    /// version.
    /// </summary>
    private readonly string? _appVersion = typeof(IbBridgeConnectionService).Assembly.GetName().Version?.ToString();

    private HubConnection? _connection;
    private string? _registeredUser;
    /// <summary>
    /// Kept after a disconnect, so the status still shows when the bridge was last live.
    /// </summary>
    private DateTime? _lastSeenUtc;

    public IbBridgeConnectionService(
        IBClient ibClient,
        IOptions<AppDataApiOptions> appData,
        IOptions<CloudIbHostOptions> cloudIb,
        ILogger<IbBridgeConnectionService>? logger = null)
    {
        LogTool.LogMethodEntry();
        _ibClient = ibClient;
        _appData = appData;
        _cloudIb = cloudIb;
        _logger = logger;
    }

    /// <summary>
    /// Reports connected only when the hub state is Connected and a user is registered; while
    /// reconnecting, with a user still set, it reports false.
    /// </summary>
    public LanbeVik.Shared.Interfaces.IbBridgeStatusInfo GetCurrentStatus() => new()
    {
        IsConnected = _connection?.State == HubConnectionState.Connected && !string.IsNullOrEmpty(_registeredUser),
        AppVersion = _appVersion,
        LastSeenUtc = _lastSeenUtc
    };

    /// <summary>
    /// Stamps the time only while connected and registered, then pushes the snapshot to the
    /// IBClient.
    /// </summary>
    private void PublishStatus()
    {
        if (_connection?.State == HubConnectionState.Connected && !string.IsNullOrEmpty(_registeredUser))
            _lastSeenUtc = DateTime.UtcNow;

        _ibClient.UpdateBridgeStatusSnapshot(GetCurrentStatus());
    }

    public async Task EnsureIbBridgeConnectedAsync(string? userName, CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        // A blank user or an empty base URL returns without touching any existing connection.
        var trimmedUser = userName?.Trim();
        if (string.IsNullOrEmpty(trimmedUser))
            return;

        var baseUrl = _appData.Value.BaseUrl?.Trim();
        if (string.IsNullOrEmpty(baseUrl))
            return;

        // The same user already connected makes this a no-op; a different user or any other state
        // tears the old connection down first.
        if (_connection?.State == HubConnectionState.Connected && _registeredUser == trimmedUser)
            return;

        await DisposeConnectionAsync().ConfigureAwait(false);

        var hubUrl = baseUrl.TrimEnd('/') + "/hubs/ib-bridge";
        var secret = _cloudIb.Value.SharedSecret ?? "";

        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                if (!string.IsNullOrEmpty(secret))
                    options.Headers.Add("X-CloudIb-Secret", secret);
            })
            .WithAutomaticReconnect()
            .Build();

        // The three strings are the request id, operation name and payload JSON, in the order
        // OnBridgeRequestAsync takes them.
        _connection.On<string, string, string>("BridgeRequest", OnBridgeRequestAsync);
        _connection.Reconnecting += error =>
        {
            _logger?.LogWarning(error, "IbBridge: reconnecting");
            PublishStatus();
            return Task.CompletedTask;
        };
        _connection.Reconnected += async connectionId =>
        {
            _logger?.LogInformation("IbBridge: reconnected {ConnectionId}", connectionId);
            // The hub knows the bridge by connection id, so the new connection registers again;
            // if that fails, the user is cleared so the status says disconnected and the next
            // ensure call reconnects.
            try
            {
                await _connection.InvokeAsync("RegisterBridge", trimmedUser, _appVersion).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "IbBridge: register after reconnect failed");
                _registeredUser = null;
            }
            PublishStatus();
        };
        // The connection object is kept, so a later ensure call for the same user sees a
        // non-Connected state and builds a new one.
        _connection.Closed += error =>
        {
            _logger?.LogWarning(error, "IbBridge: closed");
            PublishStatus();
            return Task.CompletedTask;
        };

        try
        {
            await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
            await _connection.InvokeAsync("RegisterBridge", trimmedUser, _appVersion, cancellationToken)
                .ConfigureAwait(false);
            // The user is recorded only after RegisterBridge returns, so a failed registration
            // never reads as connected.
            _registeredUser = trimmedUser;
            _lastSeenUtc = DateTime.UtcNow;
            PublishStatus();
            _logger?.LogInformation("IbBridge: connected as {User}", trimmedUser);
        }
        catch (Exception ex)
        {
            // A failure in start or register disposes the half-built connection, leaving no
            // connection and no user.
            _logger?.LogWarning(ex, "IbBridge: connect failed");
            await DisposeConnectionAsync().ConfigureAwait(false);
        }
    }

    public Task UploadBarAsync(
        string contractKey,
        string barSize,
        string barsJson,
        CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        // With no connection the upload completes silently; otherwise the returned task carries
        // any invoke error.
        if (_connection is null)
            return Task.CompletedTask;

        return _connection.InvokeAsync("UploadBar", contractKey, barSize, barsJson, cancellationToken);
    }

    public Task UploadContractDetailsAsync(
        string contractKey,
        string detailsJson,
        int source,
        CancellationToken cancellationToken = default)
    {
        // Follows the same no-connection rule as UploadBarAsync.
        LogTool.LogMethodEntry();
        if (_connection is null)
            return Task.CompletedTask;

        return _connection.InvokeAsync(
            "UploadContractDetails",
            contractKey,
            detailsJson,
            source,
            cancellationToken);
    }

    private async Task OnBridgeRequestAsync(string requestId, string operation, string payloadJson)
    {
        LogTool.LogMethodEntry();
        if (_connection is null)
            return;

        try
        {
            // The handler's result JSON goes back under the same request id, so the hub can match
            // it to its request.
            var resultJson = await IbBridgeRequestHandler
                .ExecuteAsync(_ibClient, operation, payloadJson)
                .ConfigureAwait(false);

            await _connection.InvokeAsync("SubmitBridgeResponse", requestId, resultJson)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The failure is sent to the hub as a null result; an error while sending that is
            // ignored.
            _logger?.LogError(ex, "IbBridge: BridgeRequest failed");
            try
            {
                await _connection.InvokeAsync("SubmitBridgeResponse", requestId, null)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Dispose errors are ignored, so the connection and user are always cleared and the status
    /// reads disconnected.
    /// </summary>
    private async Task DisposeConnectionAsync()
    {
        LogTool.LogMethodEntry();
        if (_connection is null)
            return;

        try
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // best effort
        }

        _connection = null;
        _registeredUser = null;
        PublishStatus();
    }

    public async ValueTask DisposeAsync()
    {
        LogTool.LogMethodEntry();
        await DisposeConnectionAsync().ConfigureAwait(false);
    }
}
