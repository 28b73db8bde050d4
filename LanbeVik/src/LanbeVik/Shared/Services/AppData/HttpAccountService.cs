/*
 * Wraps the app-data HTTP auth endpoints for password login, registration, email confirmation,
 * resending verification and Google user provisioning. Each public method checks that the base URL
 * option is set, takes the named "AppData" client, posts a JSON request DTO and maps one expected
 * error status to a failure result. Login treats 401 as that status and the others treat 400. The
 * error key comes from the response body, or a fixed fallback key when the body has none. Any
 * other non-success status throws through EnsureSuccessStatusCode. The static JSON options and the
 * injected factory and options are the only shared state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Interfaces.Data;
using LanbeVik.Shared.Options;
using Microsoft.Extensions.Options;

namespace LanbeVik.Shared.Services.AppData;

public sealed class HttpAccountService : IAccountService
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON properties bind to the PascalCase DTOs, for
    /// both success bodies and error bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<AppDataApiOptions> _options;

    public HttpAccountService(IHttpClientFactory httpFactory, IOptions<AppDataApiOptions> options)
    {
        LogTool.LogMethodEntry();
        _httpFactory = httpFactory;
        _options = options;
    }

    /// <summary>
    /// Every request in this class goes through this one client name.
    /// </summary>
    private HttpClient CreateClient()
    {
        LogTool.LogMethodEntry();
        return _httpFactory.CreateClient("AppData");
    }

    /// <summary>
    /// Null user name or password is sent as an empty string. A 401 becomes a failure with an error
    /// key, and any other non-success status throws. On success the server's trimmed name wins. If
    /// it is missing or blank, the trimmed input is used instead: for input " bob " and a body name
    /// of "  ", the trim gives "", so "bob" is returned.
    /// </summary>
    public async Task<(bool success, string? errorKey, string? userName)> ValidateCredentialsAsync(string userName, string password)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var req = new AuthLoginRequestDto
        {
            UserName = userName ?? "",
            Password = password ?? ""
        };
        var response = await client.PostAsJsonAsync("api/app-data/auth/login", req);
        // Only 401 counts as bad credentials; a 400 here reaches EnsureSuccessStatusCode and
        // throws.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            var errorKey = await ReadErrorKeyAsync(response);
            return (false, errorKey ?? "Login.ErrorInvalid", null);
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<AuthLoginSuccessDto>(JsonOpts);
        var returned = body?.UserName?.Trim();
        return (true, null, string.IsNullOrEmpty(returned) ? userName?.Trim() : returned);
    }

    /// <summary>
    /// A 400 yields a failure with the server's key or "Register.ErrorInvalid". A success whose
    /// body is null also fails with that key. Otherwise the id, email and verification token are
    /// passed through, and each can still be null.
    /// </summary>
    public async Task<RegisterOutcome> RegisterAsync(string userName, string email, string password)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var req = new AuthRegisterRequestDto
        {
            UserName = userName ?? "",
            Email = email ?? "",
            Password = password ?? ""
        };
        var response = await client.PostAsJsonAsync("api/app-data/auth/register", req);
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var errorKey = await ReadErrorKeyAsync(response);
            return new RegisterOutcome(false, errorKey ?? "Register.ErrorInvalid", null, null, null);
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<AuthRegisterOkBodyDto>(JsonOpts);
        if (body is null)
            return new RegisterOutcome(false, "Register.ErrorInvalid", null, null, null);
        return new RegisterOutcome(true, null, body.UserId, body.Email, body.VerificationToken);
    }

    /// <summary>
    /// A 400 means a bad or expired confirmation and falls back to "ConfirmEmail.InvalidToken". The
    /// success body is never read.
    /// </summary>
    public async Task<(bool success, string? errorKey)> ConfirmEmailAsync(Guid userId, string token)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var req = new AuthConfirmEmailRequestDto
        {
            UserId = userId,
            Token = token ?? ""
        };
        var response = await client.PostAsJsonAsync("api/app-data/auth/confirm-email", req);
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var errorKey = await ReadErrorKeyAsync(response);
            return (false, errorKey ?? "ConfirmEmail.InvalidToken");
        }
        response.EnsureSuccessStatusCode();
        return (true, null);
    }

    /// <summary>
    /// A success carries no data, so all four trailing outcome fields stay null. A 400 falls back
    /// to "Login.ResendVerificationNotFound".
    /// </summary>
    public async Task<ResendVerificationOutcome> RequestVerificationEmailAsync(string userNameOrEmail)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var req = new AuthResendVerificationRequestDto { UserNameOrEmail = userNameOrEmail ?? "" };
        var response = await client.PostAsJsonAsync("api/app-data/auth/resend-verification", req);
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var errorKey = await ReadErrorKeyAsync(response);
            return new ResendVerificationOutcome(false, errorKey ?? "Login.ResendVerificationNotFound", null, null, null, null);
        }
        response.EnsureSuccessStatusCode();
        return new ResendVerificationOutcome(true, null, null, null, null, null);
    }

    /// <summary>
    /// Email is coalesced to an empty string, but googleSubject is sent as given and displayName
    /// may be null. On success the returned name is the trimmed server value with no fallback to
    /// the input, so it can be null.
    /// </summary>
    public Task<(bool success, string? errorKey, string? userName)> EnsureGoogleUserAsync(string email, string googleSubject, string? displayName)
        => EnsureGoogleUserAsyncInternal(email, googleSubject, displayName);

    private async Task<(bool success, string? errorKey, string? userName)> EnsureGoogleUserAsyncInternal(string email, string googleSubject, string? displayName)
    {
        LogTool.LogMethodEntry();
        EnsureBaseUrl();
        var client = CreateClient();
        var req = new AuthEnsureGoogleUserRequestDto
        {
            Email = email ?? "",
            GoogleSubject = googleSubject,
            DisplayName = displayName
        };
        var response = await client.PostAsJsonAsync("api/app-data/auth/ensure-google-user", req);
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            var errorKey = await ReadErrorKeyAsync(response);
            return (false, errorKey ?? "Login.ErrorInvalid", null);
        }
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<AuthEnsureGoogleUserResponseDto>(JsonOpts);
        return (true, null, body?.UserName?.Trim());
    }

    /// <summary>
    /// Any read or parse failure, such as an empty or non-JSON body, is swallowed and returns null,
    /// so the caller uses its fallback key.
    /// </summary>
    private async Task<string?> ReadErrorKeyAsync(HttpResponseMessage res)
    {
        LogTool.LogMethodEntry();
        try
        {
            var body = await res.Content.ReadFromJsonAsync<AuthApiErrorDto>(JsonOpts);
            return body?.ErrorKey;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>API base URL is read from BelraRel appsettings (AppDataApi:BaseUrl), injected at startup.</summary>
    private void EnsureBaseUrl()
    {
        LogTool.LogMethodEntry();
        // Whitespace counts as unset. The throw happens before any client is created or request
        // sent.
        if (string.IsNullOrWhiteSpace(_options.Value.BaseUrl))
            throw new InvalidOperationException("AppDataApi:BaseUrl is not set. Configure the Web app URL in appsettings.json.");
    }

    /// <summary>
    /// Nullable properties let a body with missing fields still deserialize, leaving those fields
    /// null.
    /// </summary>
    private sealed class AuthRegisterOkBodyDto
    {
        public Guid? UserId { get; set; }
        public string? Email { get; set; }
        public string? VerificationToken { get; set; }
    }
}
