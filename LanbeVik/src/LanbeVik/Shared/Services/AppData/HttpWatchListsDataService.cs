/*
 * Reads and writes watch list rows through the Web host's app-data watchlists endpoints. Each
 * operation first rejects a blank configured base URL. It then takes a fresh named "AppData"
 * client with a 10-second timeout and sends one request. Lists and single rows come back as JSON.
 * Create and update send the whole row in the body, while get-by-id and delete put the id in the
 * path.
 */
using System.Net;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Options;

namespace LanbeVik.Shared.Services.AppData;

/// <summary>
/// HTTP-based implementation of <see cref="IWatchListsDataService"/> for the Worker: consumes the existing API in Web.
/// </summary>
public sealed class HttpWatchListsDataService : IWatchListsDataService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<AppDataApiOptions> _options;

    public HttpWatchListsDataService(IHttpClientFactory httpFactory, IOptions<AppDataApiOptions> options)
    {
        LogTool.LogMethodEntry();
        _httpFactory = httpFactory;
        _options = options;
    }

    HttpClient CreateClient()
    {
        LogTool.LogMethodEntry();
        var client = _httpFactory.CreateClient("AppData");
        // A request that runs longer than this is cancelled, and the call throws instead of
        // waiting.
        client.Timeout = TimeSpan.FromSeconds(10);
        return client;
    }

    public async Task<IReadOnlyList<WatchListRowDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var list = await client.GetFromJsonAsync<List<WatchListRowDto>>($"api/app-data/watchlists", cancellationToken);
        // A JSON "null" body is turned into an empty list, so callers never receive null from this
        // method.
        return list ?? new List<WatchListRowDto>();
    }

    public async Task<WatchListRowDto?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var response = await client.GetAsync($"api/app-data/watchlists/{id}", cancellationToken);
        // Only a 404 is treated as "no such row"; every other failure status throws on the next
        // line.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<WatchListRowDto>(cancellationToken);
    }

    public async Task<WatchListRowDto> CreateAsync(WatchListRowDto row, CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        // This clears the Id on the caller's own object, so the server side picks the key. The
        // returned row carries the key that the server sent back.
        row.Id = 0;
        var response = await client.PostAsJsonAsync($"api/app-data/watchlists", row, cancellationToken);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<WatchListRowDto>(cancellationToken))!;
    }

    public async Task UpdateAsync(WatchListRowDto row, CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        // The PUT goes to the collection path, so the row is identified only by the Id in its
        // body.
        var response = await client.PutAsJsonAsync($"api/app-data/watchlists", row, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var response = await client.DeleteAsync($"api/app-data/watchlists/{id}", cancellationToken);
        // Unlike GetByIdAsync, a 404 here is not mapped to a quiet result; it throws.
        response.EnsureSuccessStatusCode();
    }

    void EnsureBaseUrl()
    {
        LogTool.LogMethodEntry();
        if (string.IsNullOrWhiteSpace(_options.Value.BaseUrl))
            throw new InvalidOperationException("AppDataApi:BaseUrl is not set. Configure the Web app URL in appsettings.json.");
    }
}
