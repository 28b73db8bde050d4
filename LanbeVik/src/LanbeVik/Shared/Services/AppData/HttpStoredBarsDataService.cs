/*
 * Fetches stored bars of one bar size for many contract keys in a single POST to the app-data bars
 * batch endpoint. Input keys are filtered and deduplicated, and empty input returns an empty list
 * before any configuration check or request. A non-success status throws, and a null body becomes
 * an empty list.
 */
#nullable enable
using System.Net.Http.Json;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Options;
using BelraRel.Protocols;
using Microsoft.Extensions.Options;

namespace LanbeVik.Shared.Services.AppData;

public sealed class HttpStoredBarsDataService : IStoredBarsDataService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<AppDataApiOptions> _options;

    public HttpStoredBarsDataService(IHttpClientFactory httpFactory, IOptions<AppDataApiOptions> options)
    {
        LogTool.LogMethodEntry();
        _httpFactory = httpFactory;
        _options = options;
    }

    public async Task<IReadOnlyList<StoredBarDto>> GetBarsByContractKeysAsync(
        IReadOnlyCollection<string> contractKeys,
        BarSizeType barSize,
        CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();

        if (contractKeys == null || contractKeys.Count == 0)
            return [];

        // Drops blank keys and exact duplicates; keys that differ only in case are both sent.
        var keys = contractKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
        if (keys.Count == 0)
            return [];

        EnsureBaseUrl();
        var client = _httpFactory.CreateClient("AppData");
        // BarSize travels as the enum member's name from ToString(), not its number.
        var request = new StoredBarsBatchRequestDto
        {
            ContractKeys = keys,
            BarSize = barSize.ToString()
        };
        var response = await client.PostAsJsonAsync("api/app-data/bars/batch", request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<List<StoredBarDto>>(cancellationToken);
        // A JSON null body maps to an empty list rather than null.
        return result ?? new List<StoredBarDto>();
    }

    private void EnsureBaseUrl()
    {
        LogTool.LogMethodEntry();
        if (string.IsNullOrWhiteSpace(_options.Value.BaseUrl))
            throw new InvalidOperationException("AppDataApi:BaseUrl is not set. Configure the Web app URL in appsettings.json.");
    }
}
