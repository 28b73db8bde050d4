/*
 * Fetches contract details for many contract keys in one POST to the app-data batch endpoint. Keys
 * are cleaned first. When nothing is left to ask for, an empty list comes back without checking
 * configuration or touching the network. Otherwise a non-success status throws, and a null JSON
 * body becomes an empty list.
 */
using System.Net.Http.Json;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Options;
using Microsoft.Extensions.Options;

namespace LanbeVik.Shared.Services.AppData;

public sealed class HttpContractDetailsDataService : IContractDetailsDataService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<AppDataApiOptions> _options;

    public HttpContractDetailsDataService(IHttpClientFactory httpFactory, IOptions<AppDataApiOptions> options)
    {
        LogTool.LogMethodEntry();
        _httpFactory = httpFactory;
        _options = options;
    }

    public async Task<IReadOnlyList<ContractDetailsDto>> GetByContractKeysAsync(
        IReadOnlyCollection<string> contractKeys,
        CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();

        // This check comes before EnsureBaseUrl, so empty input never throws for missing
        // configuration.
        if (contractKeys == null || contractKeys.Count == 0)
            return [];

        // Blank keys are dropped and duplicates removed with ordinal, case-sensitive comparison.
        // ["A", " ", "A", "a"] becomes ["A", "a"].
        var keys = contractKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
        if (keys.Count == 0)
            return [];

        EnsureBaseUrl();
        var client = _httpFactory.CreateClient("AppData");
        var request = new ContractDetailsBatchRequestDto { ContractKeys = keys };
        var response = await client.PostAsJsonAsync("api/app-data/contract-details/batch", request, cancellationToken);
        response.EnsureSuccessStatusCode();

        // ReadFromJsonAsync without options uses web defaults, which match property names
        // case-insensitively. A literal null body gives an empty list.
        return await response.Content.ReadFromJsonAsync<List<ContractDetailsDto>>(cancellationToken)
            ?? [];
    }

    private void EnsureBaseUrl()
    {
        LogTool.LogMethodEntry();
        if (string.IsNullOrWhiteSpace(_options.Value.BaseUrl))
            throw new InvalidOperationException("AppDataApi:BaseUrl is not set. Configure the Web app URL in appsettings.json.");
    }
}
