/*
 * Loads and saves a user's data bundle through the Web host's app-data API. A load sends a GET for
 * the bundle at a path that includes the escaped user id, then maps the result into the IBClient
 * model. A save builds the bundle from that model and PUTs it to the same path. Both first check
 * that a base URL is configured, then take the named "AppData" client from the factory.
 */
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Options;

namespace LanbeVik.Shared.Services.AppData;

/// <summary>
/// HTTP implementation of user data persistence; target the Web host API.
/// </summary>
public sealed class HttpUserDataPersistence : IUserDataPersistence
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<AppDataApiOptions> _options;

    public HttpUserDataPersistence(IHttpClientFactory httpFactory, IOptions<AppDataApiOptions> options)
    {
        LogTool.LogMethodEntry();
        _httpFactory = httpFactory;
        _options = options;
    }

    HttpClient CreateClient()
    {
        LogTool.LogMethodEntry();
        return _httpFactory.CreateClient("AppData");
    }

    public async Task LoadForUserAsync(string userId, IBClient ibClient,
        CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        // GetFromJsonAsync throws on a non-success status. So this call returns normally only with
        // a parsed body, and that body may be null.
        var bundle = await client.GetFromJsonAsync<UserDataBundleDto>(
            $"api/app-data/user/{Uri.EscapeDataString(userId)}/bundle",
            cancellationToken);
        // A null bundle leaves the model exactly as it was.
        if (bundle == null)
            return;
        UserDataBundleMapping.ApplyBundleToModel(bundle, ibClient);
    }

    public async Task SaveForUserAsync(string userId, IBClient ibClient,
        CancellationToken cancellationToken = default)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var bundle = UserDataBundleMapping.BuildBundleFromModel(ibClient);
        var response = await client.PutAsJsonAsync(
            $"api/app-data/user/{Uri.EscapeDataString(userId)}/bundle",
            bundle,
            cancellationToken);
        // A failed PUT throws here. The model is only read by a save, so it is not changed.
        response.EnsureSuccessStatusCode();
    }

    void EnsureBaseUrl()
    {
        LogTool.LogMethodEntry();
        // Only blank values are rejected; the value is not checked for being a valid URL.
        if (string.IsNullOrWhiteSpace(_options.Value.BaseUrl))
            throw new InvalidOperationException(
                "AppDataApi:BaseUrl is not set. Configure the Web app URL in appsettings.json.");
    }
}
