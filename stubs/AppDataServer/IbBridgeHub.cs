// Stand-in for the cloud Web app the desktop talks to (its AppData API and IB bridge hub):
// the /hubs/ib-bridge hub the desktop's IbBridgeConnectionService connects to, and the registry
// that routes "BridgeRequest" messages to the desktop registered for a user.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelraRel.Protocols;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Data;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace AppDataServer;

public sealed class IbBridgeHub(BridgeRegistry registry, AppDbContext db, ILogger<IbBridgeHub> logger) : Hub
{
    // Uploads from several desktops must not race each other into the unique indexes.
    private static readonly SemaphoreSlim WriteGate = new(1, 1);

    public Task RegisterBridge(string user, string? appVersion)
    {
        var name = user?.Trim();
        if (string.IsNullOrEmpty(name))
            throw new HubException("A user name is required.");
        registry.Register(name, Context.ConnectionId);
        logger.LogInformation("Bridge registered for {User} (app {Version}) on {ConnectionId}",
            name, appVersion ?? "?", Context.ConnectionId);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        registry.Forget(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public Task SubmitBridgeResponse(string requestId, string? resultJson)
    {
        if (!registry.Complete(requestId, resultJson))
            logger.LogWarning("Bridge answer for unknown or expired request {RequestId}", requestId);
        return Task.CompletedTask;
    }

    /// <summary>barsJson is a Newtonsoft-serialized List&lt;StoredBarDto&gt;; rows are upserted by (key, size, time).</summary>
    public async Task UploadBar(string contractKey, string barSize, string barsJson)
    {
        var key = RequireKey(contractKey);
        var size = BridgeJson.CanonicalBarSize(barSize);
        if (size.Length == 0)
            throw new HubException("A bar size is required.");
        var incoming = (BridgeJson.Parse<List<StoredBarDto>>(barsJson, "barsJson") ?? [])
            .Where(b => b is not null)
            .GroupBy(b => b.TimeUnix)
            .ToDictionary(g => g.Key, g => g.Last());
        if (incoming.Count == 0)
            return;

        await WriteGate.WaitAsync();
        try
        {
            var times = incoming.Keys.ToList();
            var existing = await db.StoredBars
                .Where(b => b.ContractKey == key && b.BarSize == size && times.Contains(b.TimeUnix))
                .ToDictionaryAsync(b => b.TimeUnix);
            foreach (var (time, dto) in incoming)
            {
                if (!existing.TryGetValue(time, out var bar))
                {
                    bar = new EfBar { ContractKey = key, BarSize = size, TimeUnix = time };
                    db.StoredBars.Add(bar);
                }
                bar.Open = dto.Open;
                bar.High = dto.High;
                bar.Low = dto.Low;
                bar.Close = dto.Close;
                bar.Volume = dto.Volume;
                bar.Wap = dto.Wap;
                bar.Count = dto.Count;
            }
            await db.SaveChangesAsync();
            logger.LogInformation("Stored {Count} {Size} bars for {Key} ({New} new)",
                incoming.Count, size, key, incoming.Count - existing.Count);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    /// <summary>detailsJson is a Newtonsoft-serialized ContractDetailsDto; one row per contract key.</summary>
    public async Task UploadContractDetails(string contractKey, string detailsJson, int source)
    {
        var key = RequireKey(contractKey);
        var dto = BridgeJson.Parse<ContractDetailsDto>(detailsJson, "detailsJson") ?? new ContractDetailsDto();
        var src = Enum.IsDefined((ContractDetailSource)source) ? (ContractDetailSource)source : dto.Source;

        await WriteGate.WaitAsync();
        try
        {
            var row = await db.StoredContractDetails.FirstOrDefaultAsync(c => c.ContractKey == key);
            if (row is null)
            {
                row = new EfContractDetail { ContractKey = key };
                db.StoredContractDetails.Add(row);
            }
            row.LongName = dto.LongName;
            row.Symbol = dto.Symbol;
            row.SecType = dto.SecType;
            row.Currency = dto.Currency;
            row.Exchange = dto.Exchange;
            row.PrimaryExch = dto.PrimaryExch;
            row.ConId = dto.ConId;
            row.Source = src;
            await db.SaveChangesAsync();
            logger.LogInformation("Stored contract details for {Key} ({Source})", key, src);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    private static string RequireKey(string contractKey)
    {
        var key = contractKey?.Trim();
        return string.IsNullOrEmpty(key) ? throw new HubException("A contract key is required.") : key;
    }
}

/// <summary>Which connection serves which user, and the bridge requests still waiting for an answer.</summary>
public sealed class BridgeRegistry(IHubContext<IbBridgeHub> hub, ILogger<BridgeRegistry> logger)
{
    private readonly ConcurrentDictionary<string, string> _connectionByUser = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string?>> _pending = new();

    public sealed record Outcome(bool NoDesktop, bool TimedOut, string? ResultJson);

    /// <summary>The last registration for a user wins.</summary>
    public void Register(string user, string connectionId) => _connectionByUser[user] = connectionId;

    public void Forget(string connectionId)
    {
        foreach (var pair in _connectionByUser.Where(p => p.Value == connectionId).ToList())
        {
            // Removes only if the user has not re-registered on another connection meanwhile.
            if (_connectionByUser.TryRemove(pair))
                logger.LogInformation("Bridge for {User} disconnected", pair.Key);
        }
    }

    public bool Complete(string requestId, string? resultJson) =>
        requestId is not null && _pending.TryGetValue(requestId, out var tcs) && tcs.TrySetResult(resultJson);

    /// <summary>Sends BridgeRequest(requestId, operation, payloadJson) to the user's desktop and waits for its answer.</summary>
    public async Task<Outcome> SendAsync(string user, string operation, string payloadJson, TimeSpan timeout, CancellationToken ct)
    {
        if (!_connectionByUser.TryGetValue(user, out var connectionId))
            return new Outcome(true, false, null);

        var requestId = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = tcs;
        try
        {
            await hub.Clients.Client(connectionId).SendAsync("BridgeRequest", requestId, operation, payloadJson, ct);
            var result = await tcs.Task.WaitAsync(timeout, ct);
            return new Outcome(false, false, result);
        }
        catch (TimeoutException)
        {
            logger.LogWarning("Bridge request {Operation} for {User} timed out after {Timeout}", operation, user, timeout);
            return new Outcome(false, true, null);
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
        }
    }
}

public static class BridgeJson
{
    // The desktop serializes with Newtonsoft (PascalCase, enums as numbers, NaN as a string).
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    public static T? Parse<T>(string? json, string what)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new HubException($"{what} is not valid: {ex.Message}");
        }
    }

    /// <summary>"day1" and "Day1" are stored alike; an unknown name is kept as sent.</summary>
    public static string CanonicalBarSize(string? barSize)
    {
        var s = (barSize ?? "").Trim();
        return Enum.TryParse<BarSizeType>(s, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed) && !char.IsAsciiDigit(s.FirstOrDefault())
            ? parsed.ToString()
            : s;
    }
}
