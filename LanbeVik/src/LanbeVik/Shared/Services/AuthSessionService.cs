/*
 * Tracks which user is signed in for this service instance and keeps the auth cookie, a username
 * copy in browser local storage and the AuthStateChanged event in step. InitializeAsync restores
 * state once, preferring the cookie's user name, then an explicit unauthenticated HttpContext,
 * then the stored name. Login and registration validate through IAccountService. When the cookie
 * service can sign in directly, the session is set at once. Otherwise a random token mapped to the
 * user name is cached for two minutes and returned so a later step can complete the sign-in.
 * Local-storage failures are swallowed everywhere so they never block authentication.
 */
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Interfaces.Data;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;

namespace LanbeVik.Shared.Services {
    public class AuthSessionService {
        public const string AuthUsernameStorageKey = "gw_auth_username";

        private readonly ILocalStorageService _localStorage;
        private readonly IAccountService _accounts;
        private readonly IWebAuthCookieService _webCookies;
        private readonly IHttpContextAccessor _http;
        private readonly IMemoryCache _memoryCache;

        public event Action? AuthStateChanged;

        public AuthSessionService(ILocalStorageService localStorage, IAccountService accounts, IWebAuthCookieService webCookies, IHttpContextAccessor http, IMemoryCache memoryCache) {
            LogTool.LogMethodEntry();
            _localStorage = localStorage;
            _accounts = accounts;
            _webCookies = webCookies;
            _http = http;
            _memoryCache = memoryCache;
        }

        public bool IsInitialized { get; private set; }
        public string? Username { get; private set; }
        /// <summary>True when a signed-in (real) session exists.</summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(Username);

        /// <summary>
        /// Blazor Server 啟動時呼叫：先以 Cookie 還原登入狀態（可跨分頁），若無則以 Local Storage 還原（向下相容舊格式）。
        /// </summary>
        public async Task InitializeAsync() {
            LogTool.LogMethodEntry();
            // Repeated calls do nothing until LogoutAsync resets IsInitialized.
            if (IsInitialized) return;

            // 記憶體內已有登入狀態（例如 LoginCore 剛設定完）：直接標記完成，不需重新讀取
            if (!string.IsNullOrEmpty(Username)) {
                IsInitialized = true;
                return;
            }

            // 由 cookie 還原登入狀態。
            string? cookieUser = _webCookies.GetAuthenticatedUserName();
            if (!string.IsNullOrEmpty(cookieUser)) {
                Username = cookieUser;
                try { await _localStorage.SetItemAsStringAsync(AuthUsernameStorageKey, Username); } catch { }
            } else if (_http.HttpContext is { } httpContext && httpContext.User.Identity?.IsAuthenticated != true) {
                Username = null;
                try { await _localStorage.RemoveItemAsync(AuthUsernameStorageKey); } catch { }
            } else {
                try {
                    string? saved = await _localStorage.GetItemAsStringAsync(AuthUsernameStorageKey);
                    // The stored string is taken as is; an empty value leaves IsAuthenticated
                    // false.
                    Username = saved;
                } catch {
                    Username = null;
                }
            }

            IsInitialized = true;
            NotifyAuthStateChanged();
        }

        /// <summary>
        /// 驗證帳密；成功時設定目前工作階段並寫入本機。
        /// 回傳 (ok, error, signInToken)。
        /// </summary>
        public async Task<(bool ok, string? error, string? signInToken)> TryLoginAsync(string username, string password) {
            LogTool.LogMethodEntry();
            (bool ok, string? error, string? principalUserName) result = await _accounts.ValidateCredentialsAsync(username, password);
            if (!result.ok) return (false, result.error, null);
            // The principal name returned by the account service wins, and the typed username is
            // the fallback; both are trimmed.
            string principalName = string.IsNullOrEmpty(result.principalUserName) ? username.Trim() : result.principalUserName.Trim();

            // When no server redirect is required, the cookie is issued inside this call and the
            // session is live on return.
            if (!_webCookies.RequiresServerLogoutRedirect) {
                Username = principalName;
                IsInitialized = true;
                await _webCookies.SignInAsync(principalName);
                try { await _localStorage.SetItemAsStringAsync(AuthUsernameStorageKey, principalName); } catch { }
                NotifyAuthStateChanged();
                return (true, null, null);
            }

            // "N" gives 32 hex digits without hyphens. On this path Username is not set and no
            // event fires. The cache entry expires two minutes after creation, after which the
            // token maps to nothing.
            string token = Guid.NewGuid().ToString("N");
            _memoryCache.Set(SignInCacheKey(token), principalName, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2) });
            return (true, null, token);
        }

        /// <summary>
        /// 註冊新帳號；成功時立即登入，或在需要驗證時回傳信箱驗證資訊。
        /// </summary>
        public async Task<(bool ok, string? error, string? signInToken, Guid? registeredUserId, string? registeredEmail, string? verificationToken)> TryRegisterAsync(string userName, string email, string password) {
            LogTool.LogMethodEntry();
            RegisterOutcome outcome = await _accounts.RegisterAsync(userName, email, password);
            if (!outcome.Ok) return (false, outcome.ErrorMessage, null, null, null, null);

            // Registration signs in under the trimmed input name, not a name returned by the
            // account service.
            string name = userName.Trim();
            // A verification token means sign-in is deferred. The caller receives the user id,
            // email and token so it can run email verification.
            if (!string.IsNullOrEmpty(outcome.VerificationToken)) {
                return (true, null, null, outcome.UserId, outcome.Email, outcome.VerificationToken);
            }

            if (!_webCookies.RequiresServerLogoutRedirect) {
                Username = name;
                IsInitialized = true;
                await _webCookies.SignInAsync(name);
                try { await _localStorage.SetItemAsStringAsync(AuthUsernameStorageKey, name); } catch { }
                NotifyAuthStateChanged();
                return (true, null, null, outcome.UserId, outcome.Email, outcome.VerificationToken);
            }

            string token = Guid.NewGuid().ToString("N");
            _memoryCache.Set(SignInCacheKey(token), name, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2) });
            return (true, null, token, outcome.UserId, outcome.Email, outcome.VerificationToken);
        }

        /// <summary>
        /// The creator and the redeemer of a sign-in token must build the cache key through this
        /// method so both sides agree.
        /// </summary>
        public static string SignInCacheKey(string token) => $"gw_signin:{token}";

        /// <summary>清除登入狀態（登出或切換）。伺服器端 HTTP 連線需透過 /auth/logout 端點清除 cookie。</summary>
        public async Task LogoutAsync() {
            LogTool.LogMethodEntry();
            if (!_webCookies.RequiresServerLogoutRedirect) await _webCookies.SignOutAsync();
            // The in-memory and local-storage state is cleared in both modes, even when the cookie
            // itself is not.
            Username = null;
            // Resetting IsInitialized lets the next InitializeAsync read the cookie and storage
            // again.
            IsInitialized = false;
            try { await _localStorage.RemoveItemAsync(AuthUsernameStorageKey); } catch { }
            NotifyAuthStateChanged();
        }

        private void NotifyAuthStateChanged() {
            LogTool.LogMethodEntry();
            AuthStateChanged?.Invoke();
        }
    }
}
