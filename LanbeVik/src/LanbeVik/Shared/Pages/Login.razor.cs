/*
 * Runs a sign-in page. On load it initializes the auth session, reads error and registration flags
 * from the query string, and sends a user who is already signed in to the return URL. Submitting
 * calls the auth session service. A returned token triggers a full-page navigation to a cookie
 * sign-in endpoint; otherwise navigation stays client-side. A second action asks the account
 * service for a verification token and mails a confirmation link built on the public origin.
 */
using LanbeVik.Shared.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace LanbeVik.Shared.Pages
{
    public partial class Login
    {
        [Inject] private IOptions<EmailOptions> EmailOptions { get; set; } = default!;
        [Inject] private Interfaces.IEmailService Email { get; set; } = default!;
        [Inject] private Interfaces.Data.IAccountService Accounts { get; set; } = default!;
        [Inject] private IConfiguration Config { get; set; } = default!;
        [Inject] private Services.LocalizerService L { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private Services.AuthSessionService Auth { get; set; } = default!;

        /// <summary>
        /// Form state for the username and password fields; both start as empty strings, so the
        /// services never receive null from an untouched form.
        /// </summary>
        private readonly LoginModel _model = new();
        private string? _error;
        private string? _resendSuccess;
        /// <summary>
        /// Separate busy flags let the login and the resend action each track their own in-flight
        /// call, and each is cleared in a finally block.
        /// </summary>
        private bool _busy;
        private bool _resendBusy;

        protected override async Task OnInitializedAsync()
        {
            // The session must be initialized before IsAuthenticated is read below; the query is
            // parsed first so messages are set even when the user is redirected.
            await Auth.InitializeAsync();
            ParseErrorFromQuery();
            if (Auth.IsAuthenticated)
            {
                Nav.NavigateTo(GetReturnUrl(), forceLoad: false, replace: true);
            }
        }

        private void ParseErrorFromQuery()
        {
            var uri = Nav.Uri;
            var q = uri.IndexOf('?', StringComparison.Ordinal);
            if (q < 0)
            {
                return;
            }

            // Splits the query on '&' and '=' by hand; a part with no '=' or an empty name is
            // skipped, and when a name repeats the last value wins.
            var query = uri[(q + 1)..];
            var parts = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                var name = part[..eq];
                if (name.Equals("error", StringComparison.OrdinalIgnoreCase))
                {
                    _error = Uri.UnescapeDataString(part[(eq + 1)..]);
                }
                else if (name.Equals("registered", StringComparison.OrdinalIgnoreCase)
                    && part[(eq + 1)..].Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    // Set only when the value is exactly "1"; registered=true leaves the message
                    // unset.
                    _resendSuccess = "Register.CheckEmail";
                }
            }
        }

        private async Task OnSubmitAsync()
        {
            _error = null;
            _resendSuccess = null;
            _busy = true;
            try
            {
                var (ok, err, token) = await Auth.TryLoginAsync(_model.Username, _model.Password);
                if (!ok)
                {
                    _error = err;
                    return;
                }

                if (!string.IsNullOrEmpty(token))
                {
                    var ret = Uri.EscapeDataString(GetReturnUrl());
                    // forceLoad makes the browser send a real HTTP request, so the server endpoint
                    // can set the cookie; both the token and the return URL are escaped so each
                    // survives as a single query value.
                    Nav.NavigateTo($"/auth/signin-cookie?token={Uri.EscapeDataString(token)}&returnUrl={ret}", forceLoad: true);
                    return;
                }

                // replace: true drops the login page from history, so Back does not return to it.
                Nav.NavigateTo(GetReturnUrl(), forceLoad: false, replace: true);
            }
            finally
            {
                _busy = false;
            }
        }

        private async Task OnResendVerificationAsync()
        {
            _error = null;
            _resendSuccess = null;
            _resendBusy = true;
            try
            {
                var outcome = await Accounts.RequestVerificationEmailAsync(_model.Username);
                if (!outcome.Ok)
                {
                    _error = outcome.ErrorMessage;
                    return;
                }

                // A link is mailed only when user id, token and email are all present; the display
                // name falls back to the email when the user name is empty.
                if (outcome.UserId.HasValue
                    && !string.IsNullOrEmpty(outcome.VerificationToken)
                    && !string.IsNullOrEmpty(outcome.Email))
                {
                    var origin = ResolvePublicOrigin();
                    var confirmUrl = $"{origin}/confirm-email?userId={outcome.UserId.Value}&token={Uri.EscapeDataString(outcome.VerificationToken!)}";
                    var displayName = string.IsNullOrEmpty(outcome.UserName) ? outcome.Email! : outcome.UserName!;
                    var sent = await Email.SendEmailConfirmationAsync(outcome.Email!, displayName, confirmUrl);
                    // A false result from the email service still counts as success but selects a
                    // different message.
                    _resendSuccess = sent ? "Login.ResendVerificationSent" : "Login.ResendVerificationEmailSkipped";
                    return;
                }

                // Reached when the account service succeeded without all three values; success is
                // reported without sending mail.
                if (outcome.Ok)
                {
                    _resendSuccess = "Login.ResendVerificationSent";
                    return;
                }

                _error = "Login.ResendVerificationNotFound";
            }
            finally
            {
                _resendBusy = false;
            }
        }

        private string ResolvePublicOrigin()
        {
            // Trailing slashes are removed so joining with "/confirm-email" yields one slash; an
            // empty or whitespace-only setting falls back to the app's base URI.
            var opt = EmailOptions.Value.PublicBaseUrl?.Trim().TrimEnd('/');
            if (!string.IsNullOrEmpty(opt))
            {
                return opt;
            }

            return Nav.BaseUri.TrimEnd('/');
        }

        private string GetReturnUrl()
        {
            var uri = Nav.Uri;
            var q = uri.IndexOf('?', StringComparison.Ordinal);
            if (q < 0)
            {
                return "/";
            }

            var parts = uri[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var eq = part.IndexOf('=');
                if (eq > 0 && part[..eq].Equals("returnUrl", StringComparison.OrdinalIgnoreCase))
                {
                    var decoded = Uri.UnescapeDataString(part[(eq + 1)..]);
                    // Values starting with "//" or containing "://" are ignored and the loop moves
                    // on. Accepted values lose their leading slashes and backslashes, and a single
                    // "/" is added in front. For example, "admin%2Fusers" decodes to "admin/users"
                    // and returns "/admin/users". With no usable value the result is "/".
                    if (!decoded.StartsWith("//", StringComparison.Ordinal) && !decoded.Contains("://", StringComparison.Ordinal))
                    {
                        return "/" + decoded.TrimStart('/', '\\');
                    }
                }
            }

            return "/";
        }

        private sealed class LoginModel
        {
            public string Username { get; set; } = "";
            public string Password { get; set; } = "";
        }
    }
}
