/*
 * Confirms a user's email from a link. On initialization it reads userId and token from the
 * current URL's query, passes them to IAccountService.ConfirmEmailAsync and records the outcome.
 * The render then shows a working message, a success alert with a login link, or an error alert
 * with a register link. A missing or non-GUID userId, or a missing token, fails locally with the
 * InvalidLink key and makes no service call. All visible text goes through the localizer by key.
 */
using LanbeVik.Shared.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using LanbeVik.Shared.Interfaces.Data;
using LanbeVik.Shared.Services;

namespace LanbeVik.Shared.Pages;

[Route("/confirm-email")]
[Layout(typeof(Layout.LoginLayout))]
public class ConfirmEmail : ComponentBase
{
    [Inject] private LocalizerService L { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAccountService Accounts { get; set; } = default!;

    /// <summary>
    /// Null only before initialization finishes; the render checks _busy first, so the null case
    /// never reaches the alert branches.
    /// </summary>
    private bool? _success;
    private string? _errorKey; // ConfirmEmail.* 走 L10n
    /// <summary>
    /// Starts true so that the first render, which can happen before the awaited service call
    /// completes, shows the working message.
    /// </summary>
    private bool _busy = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card shadow");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body p-4");
        builder.OpenElement(4, "h2");
        builder.AddAttribute(5, "class", "card-title text-center mb-4");
        builder.AddContent(6, L.GetString("ConfirmEmail.Title"));
        builder.CloseElement();
        if (_busy)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "text-secondary text-center");
            builder.AddContent(9, L.GetString("ConfirmEmail.Working"));
            builder.CloseElement();
        }
        else if (_success == true)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-success");
            builder.AddAttribute(12, "role", "alert");
            builder.AddContent(13, L.GetString("ConfirmEmail.Success"));
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n            ");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "text-center mt-3");
            builder.OpenElement(17, "a");
            builder.AddAttribute(18, "class", "btn btn-primary");
            builder.AddAttribute(19, "href", "/login");
            builder.AddContent(20, L.GetString("Login.GoLogin"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_success == false)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "alert alert-danger");
            builder.AddAttribute(23, "role", "alert");
            // A null error key falls back to the generic failure text.
            builder.AddContent(24, L.GetString(_errorKey ?? "ConfirmEmail.Failed"));
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n            ");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "text-center mt-3");
            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "href", "/register");
            builder.AddContent(30, L.GetString("Login.GoRegister"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Parses only the query part of the current address; each value comes back as
        // StringValues.
        var query = QueryHelpers.ParseQuery(Nav.ToAbsoluteUri(Nav.Uri).Query);
        // Any one of these checks failing takes the invalid-link path; Guid.TryParse accepts the
        // usual GUID text formats.
        if (!query.TryGetValue("userId", out var rUser) ||
            !Guid.TryParse(rUser.ToString(), out var userId) || !query.TryGetValue("token", out var rTok))
        { _success = false; _errorKey = "ConfirmEmail.InvalidLink"; _busy = false; return; }

        // If the token parameter appears more than once, ToString joins its values with commas,
        // and the service receives that joined text.
        var (ok, err) = await Accounts.ConfirmEmailAsync(userId, rTok.ToString());
        // Success flag and error key are stored as returned; when ok is true, the render shows
        // success whatever err holds.
        _success = ok;
        _errorKey = err;
        _busy = false;
    }
}
