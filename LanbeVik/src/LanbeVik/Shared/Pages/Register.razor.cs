/*
 * Renders a registration card at the register route and drives sign-up through the injected auth
 * session service. On first load, an already-authenticated user is sent to the root page. On a
 * valid form submit, the code checks that the two password fields match and calls
 * TryRegisterAsync. If the result carries a user id, email and confirmation token, it mails a
 * confirmation link built from the configured or current origin. After success the form gives way
 * to a notice and a button that either signs in with the returned bridge token or goes to the
 * login page. The fields _busy, _error and _registered decide what BuildRenderTree draws.
 */
using System.Linq.Expressions;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Options;
using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;

namespace LanbeVik.Shared.Pages;

[Route("/register")]
public class Register : ComponentBase
{
    [Inject] private IOptions<EmailOptions> EmailOptions { get; set; } = default!;
    [Inject] private IEmailService Email { get; set; } = default!;
    [Inject] private LocalizerService L { get; set; } = default!;
    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AuthSessionService Auth { get; set; } = default!;

    /// <summary>
    /// The same instance is bound to the EditForm and to every InputText, so edits land here and
    /// survive re-renders.
    /// </summary>
    private readonly RegisterModel _model = new();
    private string? _error;
    private bool _busy;
    private bool _registered;
    /// <summary>
    /// Set only after a successful registration; when null or empty, the button leads to the login
    /// page instead of the cookie sign-in.
    /// </summary>
    private string? _bridgeTokenAfterRegister;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card shadow");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body p-4");

        builder.OpenElement(4, "h2");
        builder.AddAttribute(5, "class", "card-title text-center mb-4");
        builder.AddContent(6, L.GetString("Register.Title"));
        builder.CloseElement();

        // Once registered, the form and login link are not rendered at all, and each branch uses
        // its own sequence range so the diff can tell them apart.
        if (_registered)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert alert-success");
            builder.AddAttribute(9, "role", "alert");
            builder.AddContent(10, L.GetString("Register.CheckEmail"));
            builder.CloseElement();

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn btn-primary w-100");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompleteSignInAsync));
            builder.AddContent(15, string.IsNullOrEmpty(_bridgeTokenAfterRegister)
                ? L.GetString("Register.ContinueToLogin")
                : L.GetString("Register.ContinueToSite"));
            builder.CloseElement();
        }
        else
        {
            if (!string.IsNullOrEmpty(_error))
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "alert alert-danger");
                builder.AddAttribute(18, "role", "alert");
                // _error holds a localization key, either the fixed confirm-mismatch key or
                // whatever error string TryRegisterAsync returned, and is translated here.
                builder.AddContent(19, L.GetString(_error));
                builder.CloseElement();
            }

            builder.OpenComponent<EditForm>(20);
            builder.AddComponentParameter(21, "Model", _model);
            builder.AddComponentParameter(22, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnSubmitAsync));
            // The lambda ignores the EditContext and hands back BuildFormContent, so the inputs
            // are rebuilt from _model on every form render.
            builder.AddComponentParameter(23, "ChildContent", (RenderFragment<EditContext>)(_ => BuildFormContent));
            builder.CloseComponent();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "text-center mt-3 small");
            builder.OpenElement(26, "a");
            builder.AddAttribute(27, "href", "/login");
            builder.AddContent(28, L.GetString("Login.GoLogin"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Each call opens its own region, so the field markup can restart its sequence numbers at
        // 0 without clashing between the four fields.
        AddInputField(builder, 0, "Login.Username", null, "username",
            _model.Username, v => _model.Username = v, () => _model.Username);
        AddInputField(builder, 1, "Register.Email", "email", "email",
            _model.Email, v => _model.Email = v, () => _model.Email);
        AddInputField(builder, 2, "Login.Password", "password", "new-password",
            _model.Password, v => _model.Password = v, () => _model.Password);
        AddInputField(builder, 3, "Register.ConfirmPassword", "password", "new-password",
            _model.ConfirmPassword, v => _model.ConfirmPassword = v, () => _model.ConfirmPassword);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "submit");
        builder.AddAttribute(6, "class", "btn btn-primary w-100");
        // Disabled while a submit is awaiting the service, which blocks a second submit of the
        // same data.
        builder.AddAttribute(7, "disabled", _busy);
        builder.OpenElement(8, "span");
        builder.AddContent(9, _busy ? L.GetString("Register.Submitting") : L.GetString("Register.Button"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddInputField(RenderTreeBuilder builder, int sequence, string labelKey, string? type,
        string autocomplete, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, L.GetString(labelKey));
        builder.CloseElement();

        builder.OpenComponent<InputText>(5);
        // The username field passes null, so no type parameter is sent and InputText keeps its
        // default input type.
        if (type is not null)
            builder.AddComponentParameter(6, "type", type);
        builder.AddComponentParameter(7, "class", "form-control");
        builder.AddComponentParameter(8, "autocomplete", autocomplete);
        builder.AddComponentParameter(9, "Value", value);
        // ValueChanged writes back into _model through setValue, and ValueExpression tells the
        // form which model property the input belongs to.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(11, "ValueExpression", valueExpression);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Must finish before IsAuthenticated is read; the redirect replaces the history entry, so
        // Back does not return here.
        await Auth.InitializeAsync();
        if (Auth.IsAuthenticated)
            Nav.NavigateTo("/", false, true);
    }

    private async Task OnSubmitAsync()
    {
        _error = null;
        // An ordinal string comparison made before any service call; on mismatch, nothing is sent
        // and _busy is never set.
        if (_model.Password != _model.ConfirmPassword)
        {
            _error = "Register.ErrorConfirm";
            return;
        }

        _busy = true;
        try
        {
            var (ok, err, bridgeToken, userId, email, confirmToken) =
                await Auth.TryRegisterAsync(_model.Username, _model.Email, _model.Password);
            if (!ok)
            {
                _error = err;
                return;
            }

            // If any of the three is missing, no mail is sent, yet the page still shows the
            // success state.
            if (userId is not null && !string.IsNullOrEmpty(confirmToken) && !string.IsNullOrEmpty(email))
            {
                var origin = ResolvePublicOrigin();
                // The token is escaped so characters such as '+' survive as query text, for
                // example "a+b" becomes "a%2Bb".
                var url = $"{origin}/confirm-email?userId={userId.Value}&token={Uri.EscapeDataString(confirmToken)}";
                // If this throws, the exception propagates with _registered still false, while the
                // finally block re-enables the button.
                await Email.SendEmailConfirmationAsync(email, _model.Username.Trim(), url);
            }

            _bridgeTokenAfterRegister = bridgeToken;
            _registered = true;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>根据配置或当前访问地址得到对外 base（用于拼确认链接）。</summary>
    private string ResolvePublicOrigin()
    {
        // A configured value such as " base/ " becomes "base"; a null or blank setting falls
        // through to the current base URI.
        var configured = EmailOptions.Value.PublicBaseUrl?.Trim().TrimEnd('/');
        if (!string.IsNullOrEmpty(configured))
            return configured;

        // BaseUri ends with a slash, which is trimmed so the confirm path joins with exactly one
        // slash.
        return Nav.BaseUri.TrimEnd('/');
    }

    private Task CompleteSignInAsync()
    {
        if (!string.IsNullOrEmpty(_bridgeTokenAfterRegister))
        {
            // forceLoad is true, so the browser makes a full request instead of staying in the
            // client-side router.
            Nav.NavigateTo($"/auth/signin-cookie?token={Uri.EscapeDataString(_bridgeTokenAfterRegister)}", true);
            return Task.CompletedTask;
        }

        // 老服务端没返回 bridgeToken（兼容性兜底）：跳转登录页让用户再登录一次
        Nav.NavigateTo("/login?registered=1", true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every property starts as an empty string, so the comparison and the Trim call in
    /// OnSubmitAsync never meet null.
    /// </summary>
    private sealed class RegisterModel
    {
        public string Username { get; set; } = "";

        public string Email { get; set; } = "";

        public string Password { get; set; } = "";

        public string ConfirmPassword { get; set; } = "";
    }
}
