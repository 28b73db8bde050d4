/*
 * Renders the app bar, a connection-status strip and the navigation tabs, with the content chosen
 * by whether AuthSessionService reports a logged-in user. Status text comes from _bridgeStatus and
 * from IBClient's own connection flags. _bridgeStatus is filled at startup and after auth changes
 * by RefreshConnectionStatusesAsync, and replaced on every IBClient connection event. Event
 * handlers are attached in OnInitialized, marshal their work through InvokeAsync before
 * re-rendering, and are detached in Dispose. Logout clears the session and IBClient's username,
 * then forces a full page load to either a server logout route or the login page.
 */
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

using System.Linq;


namespace LanbeVik.Shared.Layout
{
    public class NavMenu : ComponentBase, IDisposable
    {
        [Inject]
        private IIbBridgeStatusService IbBridgeStatusService { get; set; } = null!;

        [Inject]
        private LocalizerService L { get; set; } = null!;

        [Inject]
        private IBClient IBClient { get; set; } = null!;

        [Inject]
        private NavigationManager Nav { get; set; } = null!;

        [Inject]
        private IWebAuthCookieService WebCookies { get; set; } = null!;

        [Inject]
        private AuthSessionService Auth { get; set; } = null!;

        private IbBridgeStatusInfo? _bridgeStatus;

        /// <summary>
        /// A null status or a null/false IsConnected both read as "Disconnected".
        /// </summary>
        private string BridgeStatusText => _bridgeStatus?.IsConnected == true ? "Connected" : "Disconnected";

        /// <summary>
        /// When the cloud side routes through the bridge, the client's own IsConnected is not
        /// consulted; the gateway is reported as "Via Bridge" only if the bridge reports a
        /// connection, otherwise "Unknown".
        /// </summary>
        private string GatewayStatusText
        {
            get
            {
                if (!IBClient.CloudUsesIbBridge)
                    return IBClient.IsConnected ? "Connected" : "Disconnected";
                return _bridgeStatus?.IsConnected == true ? "Via Bridge" : "Unknown";
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "gw-nav-shell");
            builder.AddMarkupContent(2, "<input type=\"checkbox\" title=\"Navigation menu\" class=\"gw-nav-toggle\" id=\"gw-nav-toggle\">\n    ");

            builder.OpenElement(3, "header");
            builder.AddAttribute(4, "class", "gw-app-bar");
            builder.AddMarkupContent(5, "<label class=\"gw-nav-toggle-label\" for=\"gw-nav-toggle\" aria-label=\"Menu\"></label>\n\n        ");
            builder.AddMarkupContent(6, "<a class=\"gw-brand\" href>LanbeVik</a>\n\n        ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "gw-app-bar-end");
            // The name and logout button need both an authenticated session and a non-empty
            // username; an authenticated user with an empty name still gets the login link, while
            // the status strip below only checks IsAuthenticated.
            if (Auth.IsAuthenticated && !string.IsNullOrEmpty(Auth.Username))
            {
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "gw-user-name");
                builder.AddContent(11, Auth.Username);
                builder.CloseElement();
                builder.AddMarkupContent(12, "\n                ");
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "type", "button");
                builder.AddAttribute(15, "class", "btn btn-sm gw-btn-logout");
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoutAsync));
                builder.AddContent(17, L.GetString("Common.Logout"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(18, "a");
                builder.AddAttribute(19, "class", "gw-link-muted small");
                builder.AddAttribute(20, "href", "login");
                builder.AddContent(21, L.GetString("Nav.Login"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (Auth.IsAuthenticated)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "gw-status-strip");
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "gw-pill gw-pill-success");
                builder.AddMarkupContent(26, "<span class=\"gw-pill-dot\"></span>\n                Bridge: ");
                builder.AddContent(27, BridgeStatusText);
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n            ");
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "gw-pill gw-pill-info");
                builder.AddMarkupContent(31, "\n                IB Gateway: ");
                builder.AddContent(32, GatewayStatusText);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "gw-nav-scroll");
            // A click anywhere in the tab area clicks the toggle checkbox through JavaScript,
            // flipping its checked state after a tab is chosen.
            builder.AddAttribute(35, "onclick", "document.getElementById('gw-nav-toggle').click()");
            builder.OpenElement(36, "nav");
            builder.AddAttribute(37, "class", "gw-main-tabs");
            if (!Auth.IsAuthenticated)
            {
                AddTab(builder, 38, "/login", null, "Nav.Login");
                builder.AddMarkupContent(39, "\n                ");
                AddTab(builder, 40, "/register", null, "Nav.Register");
            }
            else
            {
                // The empty href together with NavLinkMatch.All marks this tab active only on the
                // app's base address.
                AddTab(builder, 41, "", "◎", "Nav.WatchList");
                builder.AddMarkupContent(42, "\n                ");
                AddTab(builder, 43, "Chart", "▣", "Nav.Chart");
                builder.AddMarkupContent(44, "\n                ");
                AddTab(builder, 45, "Explore", "◉", "Nav.Explore");
                builder.AddMarkupContent(46, "\n                ");
                AddTab(builder, 47, "Orders", "☰", "Nav.Orders");
                builder.AddMarkupContent(48, "\n                ");
                AddTab(builder, 49, "Account", "◐", "Nav.Account");
                builder.AddMarkupContent(50, "\n                ");
                AddTab(builder, 51, "Settings", "⚙", "Nav.Settings");
                builder.AddMarkupContent(52, "\n                ");
                AddTab(builder, 53, "Backend/WatchLists", "☷", "Nav.BackendWatchLists");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void AddTab(RenderTreeBuilder builder, int sequence, string href, string? icon, string textKey)
        {
            // The region gives each AddTab call its own sequence space, so the fixed inner numbers
            // 0 to 6 do not clash between tabs, and the caller's sequence identifies which tab is
            // which when diffing.
            builder.OpenRegion(sequence);
            builder.OpenComponent<NavLink>(0);
            builder.AddComponentParameter(1, "class", "gw-tab");
            builder.AddComponentParameter(2, "href", href);
            builder.AddComponentParameter(3, "Match", NavLinkMatch.All);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            {
                // The icon is emitted as raw markup and is skipped entirely for tabs passed a null
                // icon, as the login and register tabs are.
                if (icon != null)
                    content.AddMarkupContent(5, $"<span class=\"gw-tab-icon\" aria-hidden=\"true\">{icon}</span>");
                content.AddContent(6, L.GetString(textKey));
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        protected override void OnInitialized()
        {
            LogTool.LogMethodEntry();
            // Handlers are attached here, before OnInitializedAsync runs its first status refresh,
            // so events raised during that refresh are still handled.
            Auth.AuthStateChanged += OnAuthStateChanged;
            IBClient.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        protected override async Task OnInitializedAsync()
        {
            await RefreshConnectionStatusesAsync();
        }

        private async Task LogoutAsync()
        {
            LogTool.LogMethodEntry();
            await Auth.LogoutAsync();
            // Clearing CurrentUsername comes after the session logout has completed.
            IBClient.CurrentUsername = null;
            // forceLoad reloads the app from the server in both branches; the cookie service
            // decides whether the server must handle logout at /logout or the client goes straight
            // to /login.
            if (WebCookies.RequiresServerLogoutRedirect)
                Nav.NavigateTo("/logout", forceLoad: true);
            else
                Nav.NavigateTo("/login", forceLoad: true);
        }

        private void OnAuthStateChanged()
        {
            LogTool.LogMethodEntry();
            // The task is discarded so the event source does not wait; the refresh and re-render
            // run on the renderer's context through InvokeAsync.
            _ = InvokeAsync(async () =>
            {
                await RefreshConnectionStatusesAsync();
                StateHasChanged();
            });
        }

        private void OnConnectionStatusChanged()
        {
            _ = InvokeAsync(() =>
            {
                // The cached snapshot is taken as-is, even when null, with no call to the status
                // service.
                _bridgeStatus = IBClient.BridgeStatusSnapshot;
                StateHasChanged();
            });
        }

        private async Task RefreshConnectionStatusesAsync()
        {
            // The client's cached snapshot is preferred; the service is queried with the current
            // username only when the snapshot is null. A null result from the service leaves
            // BridgeStatusText as "Disconnected".
            var bridge = IBClient.BridgeStatusSnapshot
                         ?? await IbBridgeStatusService.GetStatusAsync(Auth.Username);
            _bridgeStatus = bridge;
        }

        public void Dispose()
        {
            LogTool.LogMethodEntry();
            // Detaching both handlers stops the services from calling into this component after it
            // is disposed.
            Auth.AuthStateChanged -= OnAuthStateChanged;
            IBClient.ConnectionStatusChanged -= OnConnectionStatusChanged;
        }
    }
}
