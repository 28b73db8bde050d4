/*
 * Drives the running app through Playwright the way a user would: the sign-in flows, the watch
 * list, the order dialog, the chart, orders, account, settings, the back-end watch lists, a
 * gateway outage and the bridge API. Tests that need an account create a fresh one through the
 * fixture, so their rows in the shared database and server do not collide. Results are checked in
 * the browser. Where a test changes something outside the page, it also checks through the
 * server's HTTP API or through a separate gateway client that lists open orders. Slow screens are
 * awaited with Playwright's retrying expectations, or with bounded polling loops that click a
 * refresh control and fail after a fixed count.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace BelraRel.Tests;

/// <summary>
/// The jobs as a user does them: Debian's chromium on the app that the launcher serves through
/// MauiProgram, with the AppData and IB Gateway stand-ins behind it.
/// </summary>
[Collection(AppCollection.Name)]
public class BrowserJobsTests
{
    private readonly AppFixture _app;

    /// <summary>
    /// xUnit passes in the collection's single AppFixture.
    /// </summary>
    public BrowserJobsTests(AppFixture app) => _app = app;

    /// <summary>
    /// Builds an absolute app URL. The empty default gives the root page.
    /// </summary>
    private static string Url(string path = "") => AppFixture.AppUrl + path;

    /// <summary>
    /// Alert boxes of one kind, "danger" by default. Tests pass "success" when they expect a
    /// confirmation message.
    /// </summary>
    private static ILocator Alert(IPage page, string kind = "danger") => page.Locator(".alert-" + kind);

    /// <summary>Clicks the nav tab that links to href; the tab texts follow the language.</summary>
    private static Task TabAsync(IPage page, string href) =>
        page.Locator($"a.gw-tab[href='{href}']").ClickAsync();

    /// <summary>
    /// A card whose header contains the given text, so a table is picked by its heading rather than
    /// by its position.
    /// </summary>
    private static ILocator Card(IPage page, string header) =>
        page.Locator(".card", new() { Has = page.Locator(".card-header", new() { HasText = header }) });

    /// <summary>
    /// Exact matching keeps a button named "Buy" from also matching buttons whose names only
    /// contain that word.
    /// </summary>
    private static ILocator Button(IPage page, string text) =>
        page.GetByRole(AriaRole.Button, new() { Name = text, Exact = true });

    /// <summary>
    /// Only body rows whose inline style mentions a cursor count as data rows. Rows without that
    /// style are left out.
    /// </summary>
    private static ILocator DataRows(IPage page) => page.Locator("tbody tr[style*='cursor']");

    /// <summary>A fresh page signed in, opened where the gateway pill already reads Connected.</summary>
    private async Task<IPage> ConnectedPageAsync(string prefix, string path = "")
    {
        // Each call registers, confirms and signs in a new user whose name starts with prefix.
        var page = await _app.LoggedInPageAsync(await _app.NewUserAsync(prefix));
        // Waiting for the pill before navigating means the gateway connection is up before the
        // page under test loads its data.
        await AppFixture.GatewayPillAsync(page, "Connected");
        await page.GotoAsync(Url(path));
        await page.Locator(".gw-user-name").WaitForAsync();
        // The first render loads the user's bundle, which replaces the positions, trades and
        // account summary; let it land before the test asks the gateway for them.
        await Task.Delay(1500);
        return page;
    }

    /// <summary>Clicks a watch-list tab until the list's rows carry computed columns.</summary>
    private static async Task ShowListAsync(IPage page, string tab, string symbolWithColumns)
    {
        // Clicks the tab on every pass and checks the third cell of the given symbol's row. It
        // gives up after 61 tries, about 30 seconds of 500 ms pauses.
        for (var i = 0; ; i++)
        {
            await Button(page, tab).ClickAsync();
            var change = DataRows(page).Filter(new() { HasText = symbolWithColumns }).Locator("td").Nth(2);
            if (await change.CountAsync() > 0 && (await change.InnerTextAsync()).Trim().Length > 0)
                return;
            Assert.True(i < 60, "The watch list's columns never filled.");
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Wraps setChartData and setMarkers on the page's chart object, so each call records its name
    /// and row count in window.__calls before calling through. Calls made before this runs are not
    /// recorded.
    /// </summary>
    private static Task InstallChartSpyAsync(IPage page) => page.EvaluateAsync(@"() => {
        const chart = window.LanbeVikChart;
        window.__calls = [];
        for (const name of ['setChartData', 'setMarkers']) {
            const call = chart[name];
            chart[name] = rows => { window.__calls.push([name, rows.length]); return call(rows); };
        }
    }");

    /// <summary>
    /// countTest is pasted into the script as a comparison. For example, "setChartData" with "===
    /// 30" waits for a recorded call of that name with exactly 30 rows.
    /// </summary>
    private static Task ChartCallAsync(IPage page, string name, string countTest) =>
        page.WaitForFunctionAsync($"() => window.__calls.some(c => c[0] === '{name}' && c[1] {countTest})");

    [Fact]
    public async Task Start_SignedOutVisitorLandsOnLogin_InsideMainLayoutWithTheNav()
    {
        // A fresh context has no session, so asking for Orders must redirect to login with the
        // path kept as returnUrl.
        var page = await _app.NewPageAsync();
        await page.GotoAsync(Url("Orders"));

        await Expect(page).ToHaveURLAsync(new Regex("/login\\?returnUrl=Orders$"));
        await Expect(page.Locator(".page.theme-dark main .card-title")).ToHaveTextAsync("LanbeVik 登入");
        // The login page still renders inside the main layout with the dark theme, the brand and
        // only the two signed-out tabs.
        await Expect(page.Locator(".gw-app-bar .gw-brand")).ToHaveTextAsync("LanbeVik");
        await Expect(page.Locator(".gw-main-tabs .gw-tab")).ToHaveTextAsync(["登入", "註冊"]);
        // The status strip is absent while the visitor is signed out.
        await Expect(page.Locator(".gw-status-strip")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task Register_ShowsEachLocalizedError_ThenTheSuccessView()
    {
        // An existing user whose name and email the form must refuse.
        var taken = await _app.NewUserAsync("taken");
        // Not registered yet. Only the final, valid submission should create it.
        var user = "reg" + Guid.NewGuid().ToString("N")[..6];
        var page = await _app.NewPageAsync();
        await page.GotoAsync(Url("register"));
        // The first of these inputs is the password and the second is its confirmation.
        var passwords = page.Locator("input[autocomplete=new-password]");
        async Task SubmitAsync(string name, string email, string password, string confirm)
        {
            await page.Locator("input[autocomplete=username]").FillAsync(name);
            await page.Locator("input[type=email]").FillAsync(email);
            await passwords.Nth(0).FillAsync(password);
            await passwords.Nth(1).FillAsync(confirm);
            await page.Locator("button[type=submit]").ClickAsync();
        }

        // Each submission breaks one rule while the others hold. In order: a mismatched
        // confirmation, a one-character name, a five-character password, the taken name
        // upper-cased (so names are compared without case), and the taken email.
        await SubmitAsync(user, user + "@example.com", "secret1", "secret2");
        await Expect(Alert(page)).ToHaveTextAsync("兩次密碼不一致。");
        await SubmitAsync("a", user + "@example.com", "secret1", "secret1");
        await Expect(Alert(page)).ToHaveTextAsync("帳號至少 2 個字元。");
        await SubmitAsync(user, user + "@example.com", "12345", "12345");
        await Expect(Alert(page)).ToHaveTextAsync("密碼至少 6 個字元。");
        await SubmitAsync(taken.ToUpperInvariant(), user + "@example.com", "secret1", "secret1");
        await Expect(Alert(page)).ToHaveTextAsync("此帳號已被使用。");
        await SubmitAsync(user, taken + "@example.com", "secret1", "secret1");
        await Expect(Alert(page)).ToHaveTextAsync("此電子郵件已註冊。");

        // With every field valid, the success view appears and the server prints a confirmation
        // link for the new name.
        await SubmitAsync(user, user + "@example.com", "secret1", "secret1");
        await Expect(Alert(page, "success")).ToContainTextAsync("註冊成功");
        Assert.StartsWith("/confirm-email?userId=", await _app.ConfirmationLinkAsync(user));
        await Button(page, "前往登入").ClickAsync();
        // The success view's button leads to login with registered=1 in the query.
        await Expect(page).ToHaveURLAsync(new Regex("/login\\?registered=1$"));
    }

    [Fact]
    public async Task ConfirmEmail_ConfirmsTheRightToken_AndShowsWhyALinkFails()
    {
        // Registered through the API but never confirmed, so the link stays usable for the cases
        // below.
        var user = "conf" + Guid.NewGuid().ToString("N")[..6];
        (await _app.Server.PostAsJsonAsync("api/app-data/auth/register", new { UserName = user, Email = user + "@example.com", AppFixture.Password })).EnsureSuccessStatusCode();
        var link = await _app.ConfirmationLinkAsync(user);
        var page = await _app.NewPageAsync();
        async Task ExpectAsync(string path, string kind, string text)
        {
            // Links start with '/', which is trimmed so that Url does not double the slash.
            await page.GotoAsync(Url(path.TrimStart('/')));
            await Expect(Alert(page, kind)).ToHaveTextAsync(text);
        }

        // A link with no token, a wrong token and an unknown user id each produce their own
        // localized error.
        await ExpectAsync("confirm-email?userId=nope", "danger", "驗證連結不完整或無效。");
        await ExpectAsync(Regex.Replace(link, "token=[^&]+", "token=wrong"), "danger", "驗證連結無效或已過期。");
        await ExpectAsync(Regex.Replace(link, "userId=[^&]+", "userId=" + Guid.NewGuid()), "danger", "找不到使用者。");
        // The real link is first tried with its expiry a minute in the past. The expiry is then
        // pushed an hour ahead, so the same link confirms the address.
        _app.SetConfirmationExpiry(user, DateTime.UtcNow.AddMinutes(-1));
        await ExpectAsync(link, "danger", "驗證連結已過期，請重新註冊或洽管理員。");
        _app.SetConfirmationExpiry(user, DateTime.UtcNow.AddHours(1));
        await ExpectAsync(link, "success", "電子郵件已驗證。");
        // After the confirmation the page uses the login layout.
        await Expect(page.Locator(".login-layout")).ToHaveCountAsync(1);
    }

    [Fact]
    public async Task Login_RejectsAndResends_ThenSignsInWithTheBridgeAndGateway()
    {
        // Registered without confirming, so login must refuse the account at first.
        var user = "login" + Guid.NewGuid().ToString("N")[..6];
        (await _app.Server.PostAsJsonAsync("api/app-data/auth/register", new { UserName = user, Email = user + "@example.com", AppFixture.Password })).EnsureSuccessStatusCode();
        var firstLink = await _app.ConfirmationLinkAsync(user);
        var page = await _app.NewPageAsync();
        await page.GotoAsync(Url("login"));
        var name = page.Locator("input[autocomplete=username]");
        var password = page.Locator("input[type=password]");

        // A wrong password is refused first. With the right password, the unconfirmed account is
        // refused with a different message.
        await name.FillAsync(user);
        await password.FillAsync("wrong1");
        await Button(page, "登入").ClickAsync();
        await Expect(Alert(page)).ToHaveTextAsync("帳號或密碼錯誤。");
        await password.FillAsync(AppFixture.Password);
        await Button(page, "登入").ClickAsync();
        await Expect(Alert(page)).ToHaveTextAsync("請先完成電子郵件驗證再登入。");

        // Resending for a name that does not exist fails. For the real name it succeeds, and the
        // server prints a new link that differs from the first.
        await name.FillAsync("nobody" + user);
        await Button(page, "重寄驗證信").ClickAsync();
        await Expect(Alert(page)).ToHaveTextAsync("找不到符合的未驗證帳號。");
        await name.FillAsync(user);
        await Button(page, "重寄驗證信").ClickAsync();
        await Expect(Alert(page, "success")).ToHaveTextAsync("驗證信已寄出，請至信箱查收。");
        var link = await _app.ConfirmationLinkAsync(user);
        Assert.NotEqual(firstLink, link);
        // Following the resent link confirms the account.
        await page.GotoAsync(Url(link.TrimStart('/')));
        await Expect(Alert(page, "success")).ToHaveTextAsync("電子郵件已驗證。");

        await page.GotoAsync(Url("login"));
        // Signs in with the email upper-cased, so login by email ignores case.
        await name.FillAsync(user.ToUpperInvariant() + "@EXAMPLE.COM");
        await password.FillAsync(AppFixture.Password);
        await Button(page, "登入").ClickAsync();
        // A successful login lands on the root page.
        await Expect(page).ToHaveURLAsync(Url());
        await Expect(page.Locator(".gw-user-name")).ToHaveTextAsync(user);
        // A signed-in user sees seven tabs instead of the two shown when signed out, and both the
        // bridge and gateway pills read Connected.
        await Expect(page.Locator(".gw-main-tabs .gw-tab")).ToHaveCountAsync(7);
        await Expect(page.Locator(".gw-pill-success")).ToContainTextAsync("Bridge: Connected");
        await AppFixture.GatewayPillAsync(page, "Connected");
    }

    [Fact]
    public async Task Logout_EndsTheSession()
    {
        var page = await _app.LoggedInPageAsync(await _app.NewUserAsync("out"));

        await page.Locator(".gw-btn-logout").ClickAsync();

        await Expect(page).ToHaveURLAsync(new Regex("/login$"));
        await Expect(page.Locator(".gw-main-tabs .gw-tab")).ToHaveTextAsync(["登入", "註冊"]);
        // Opening a protected page after logout redirects to login again, which shows the session
        // itself ended and not only the nav.
        await page.GotoAsync(Url("Account"));
        await Expect(page).ToHaveURLAsync(new Regex("/login\\?returnUrl=Account$"));
    }

    [Fact]
    public async Task WatchList_ListsSectionsAndColumns_KeepsColumnChoice_SortsAndExpandsRows()
    {
        // The positions are put into the user's bundle before the first login, so they are present
        // when the app loads the bundle.
        var user = await _app.NewUserAsync("watch");
        (await _app.Server.PutAsJsonAsync($"api/app-data/user/{user}/bundle", new
        {
            Positions = new[]
            {
                new { Symbol = "AAPL", SecType = "STK", Currency = "USD", Exchange = "SMART", QtySum = 20.0, Source = 1 },
                new { Symbol = "NVDA", SecType = "STK", Currency = "USD", Exchange = "SMART", QtySum = 15.0, Source = 1 }
            }
        })).EnsureSuccessStatusCode();
        var page = await _app.LoggedInPageAsync(user);
        await AppFixture.GatewayPillAsync(page, "Connected");
        await page.GotoAsync(Url("WatchList"));

        await ShowListAsync(page, "All", "AAPL_USD");
        // With this data the All list has six rows. The SPY row's fourth cell must be a
        // two-decimal number, possibly negative, such as "-1.25".
        await Expect(DataRows(page)).ToHaveCountAsync(6);
        Assert.Matches(@"^-?\d+\.\d\d$", (await DataRows(page).Filter(new() { HasText = "SPY_USD" }).Locator("td").Nth(3).InnerTextAsync()).Trim());

        // MyPos groups its rows under section labels and adds a per-section total in the footer.
        await Button(page, "MyPos").ClickAsync();
        await Expect(page.Locator("tr.watchlist-section-row td.watchlist-section-label")).ToHaveTextAsync(["Index ETF", "Tech"]);
        await Expect(page.Locator("tfoot")).ToContainTextAsync("本區塊總計");
        await Button(page, "Cash").ClickAsync();
        await Expect(DataRows(page)).ToHaveCountAsync(17);
        // Sorting keeps the rows that have no computed columns yet, and those keyed apart from their symbol.
        await page.Locator("th", new() { HasText = "Symbol" }).ClickAsync();
        await Expect(DataRows(page)).ToHaveCountAsync(17);
        // The Ibkr list holds exactly two rows here.
        await Button(page, "Ibkr").ClickAsync();
        await Expect(DataRows(page)).ToHaveCountAsync(2);

        // Columns take the loaded positions in at the next K-line refresh.
        await TabAsync(page, "Chart");
        await Button(page, "刷新 K 線").ClickAsync();
        await TabAsync(page, "");
        // Clicks Ibkr until the symbol summary appears, up to 41 checks about 250 ms apart.
        for (var i = 0; await page.Locator(".gw-symbol-summary").CountAsync() == 0; i++)
        {
            Assert.True(i < 40, "The position totals never showed.");
            await Button(page, "Ibkr").ClickAsync();
            await Task.Delay(250);
        }
        await Expect(page.Locator(".gw-symbol-summary")).ToContainTextAsync("USD");

        // Sorting by a header: a second click on it reverses the order.
        await Button(page, "All").ClickAsync();
        var symbolHeader = page.Locator("th", new() { HasText = "Symbol" });
        await symbolHeader.ClickAsync();
        await Expect(DataRows(page).First.Locator("td").Nth(1)).ToHaveTextAsync(new Regex("^(AAPL|SPY)_USD$"));
        var first = await DataRows(page).First.Locator("td").Nth(1).InnerTextAsync();
        await symbolHeader.ClickAsync();
        await Expect(DataRows(page).First).ToContainTextAsync(first == "AAPL_USD" ? "SPY_USD" : "AAPL_USD");

        // Clicking a row expands a detail row with the company name and three action buttons.
        await DataRows(page).Filter(new() { HasText = "MSFT_USD" }).ClickAsync();
        var expanded = page.Locator("tr.table-light");
        await Expect(expanded).ToContainTextAsync("MICROSOFT CORP");
        await Expect(expanded.Locator("button")).ToHaveTextAsync(["Chart", "Buy", "Sell"]);
        await expanded.Locator("button", new() { HasText = "Chart" }).ClickAsync();
        await Expect(page).ToHaveURLAsync(Url("Chart"));
        // The URL changes before the Chart page renders: wait for the Chart's own header, not the watch list's.
        await Expect(page.Locator(".card-header .fw-bold", new() { HasText = "Symbol =" })).ToContainTextAsync("MSFT_USD");

        // Unchecking the Volp column hides it at once, and it stays hidden after a reload. HighLow
        // is checked first after the reload to prove the header has rendered; without that, a zero
        // count for Volp could pass on an empty table.
        await page.GotoAsync(Url());
        await page.Locator("button[title='欄位顯示']").ClickAsync();
        await page.Locator("#wlcol_WatchList_Volp").UncheckAsync();
        await Expect(page.Locator("thead th", new() { HasText = "Volp" })).ToHaveCountAsync(0);
        await page.ReloadAsync();
        await Expect(page.Locator("thead th", new() { HasText = "HighLow" })).ToHaveCountAsync(1);
        await Expect(page.Locator("thead th", new() { HasText = "Volp" })).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task OrderDialog_PlacesTheLimitOrderAtTheGateway_AndSavesTheInitAmount()
    {
        var page = await ConnectedPageAsync("order");
        var user = await page.Locator(".gw-user-name").InnerTextAsync();
        await ShowListAsync(page, "All", "AMD_USD");
        // The number of open AMD orders at the gateway before submitting, so a new order shows up
        // as a higher count.
        var before = (await _app.GatewayOrdersAsync("AMD")).Count;

        await DataRows(page).Filter(new() { HasText = "AMD_USD" }).ClickAsync();
        await page.Locator("tr.table-light button", new() { HasText = "Buy" }).ClickAsync();
        var dialog = page.Locator(".order-dialog");
        await Expect(dialog.Locator(".modal-title")).ToContainTextAsync("AMD USD");
        // Pressing Tab after typing the price moves focus away, so the field's value is taken in
        // before the suggestion is read.
        await dialog.Locator("#order-init-amount").FillAsync("3000");
        await dialog.Locator("#order-price").FillAsync("150.5");
        await dialog.Locator("#order-price").PressAsync("Tab");
        // 3000 / 150.5 is about 19.934, which shows as 19.93 at two places.
        await Expect(dialog.Locator(".order-suggestion")).ToHaveTextAsync("Buy 19.93");
        await Button(page, "送出").ClickAsync();
        await Expect(dialog).ToHaveCountAsync(0);

        await IBClientTests.Until(() => _app.GatewayOrdersAsync("AMD").Result.Count > before);
        // The newest order by id is the one just placed. It must be a BUY limit at 150.5 for
        // 19.93, with the quantity compared to two decimal places.
        var order = (await _app.GatewayOrdersAsync("AMD")).OrderBy(o => o.OrderId).Last();
        Assert.Equal(("BUY", "LMT", 150.5), (order.Action, order.OrderType, order.LimitPrice));
        Assert.Equal(19.93, (double)order.TotalQuantity, 2);

        // The init amount typed into the dialog must reach the user's bundle on the server. The
        // JSON uses camel-case names, and the check polls until the AMD_USD row holds 3000.
        await IBClientTests.Until(() =>
        {
            var bundle = _app.Server.GetFromJsonAsync<JsonElement>($"api/app-data/user/{user}/bundle").Result;
            return bundle.GetProperty("symbolInitAmounts").EnumerateArray()
                .Any(r => r.GetProperty("symbolKey").GetString() == "AMD_USD" && r.GetProperty("initAmountUsd").GetDouble() == 3000);
        });
    }

    [Fact]
    public async Task Chart_DrawsCandlesAndMarkers_AndItsControlsWork()
    {
        var page = await ConnectedPageAsync("chart");
        await ShowListAsync(page, "All", "AAPL_USD");
        // The spy is installed before the Chart tab opens, so the chart's first calls are
        // recorded. This relies on the tab switch keeping the same window object.
        await InstallChartSpyAsync(page);
        await TabAsync(page, "Chart");
        await page.Locator("#chart canvas").First.WaitForAsync();

        await DataRows(page).Filter(new() { HasText = "AAPL_USD" }).ClickAsync();
        // Selecting AAPL draws 30 candles. Refreshing the trades then draws at least one marker.
        await Expect(page.Locator(".card-header .fw-bold")).ToContainTextAsync("AAPL_USD (APPLE INC)");
        await ChartCallAsync(page, "setChartData", "=== 30");
        await Button(page, "刷新交易 (TWS)").ClickAsync();
        await ChartCallAsync(page, "setMarkers", ">= 1");

        var selects = page.Locator(".card-footer select");
        // Min5 bars give 40 rows. The script then pushes a value that no option offers, which
        // SelectOptionAsync could not do. The later steps pass only if the page keeps working
        // after it.
        await selects.Nth(0).SelectOptionAsync("Min5");
        await ChartCallAsync(page, "setChartData", "=== 40");
        await page.EvaluateAsync("() => { const s = document.querySelectorAll('.card-footer select')[0]; s.value = 'Bogus'; s.dispatchEvent(new Event('change', { bubbles: true })); }");
        // Day1 with duration unit D gives fewer than 10 bars, and unit M gives 30 again.
        await selects.Nth(0).SelectOptionAsync("Day1");
        await selects.Nth(1).SelectOptionAsync("D");
        await ChartCallAsync(page, "setChartData", "< 10");
        await selects.Nth(1).SelectOptionAsync("M");
        await ChartCallAsync(page, "setChartData", "=== 30");
        // A 30-row call is already recorded, so only calls after this count are searched to prove
        // that the refresh drew the chart again.
        var calls = await page.EvaluateAsync<int>("() => window.__calls.length");
        await Button(page, "刷新 K 線").ClickAsync();
        await page.WaitForFunctionAsync($"() => window.__calls.slice({calls}).some(c => c[0] === 'setChartData' && c[1] === 30)");

        // The arrow keys move the chart to another row and back to AAPL.
        await page.Keyboard.PressAsync("ArrowDown");
        await Expect(page.Locator(".card-header .fw-bold")).Not.ToContainTextAsync("AAPL_USD");
        await page.Keyboard.PressAsync("ArrowUp");
        await Expect(page.Locator(".card-header .fw-bold")).ToContainTextAsync("AAPL_USD");

        // Each action opens the order dialog for AAPL and is cancelled without sending. Only Sell
        // is then submitted, with the dialog's default values, and the gateway's SELL count must
        // rise.
        foreach (var action in new[] { "Buy", "Grid In", "Grid Out" })
        {
            await Button(page, action).ClickAsync();
            await Expect(page.Locator(".order-dialog .modal-title")).ToContainTextAsync("AAPL");
            await Button(page, "取消").ClickAsync();
        }
        var before = (await _app.GatewayOrdersAsync("AAPL")).Count(o => o.Action == "SELL");
        await Button(page, "Sell").ClickAsync();
        await Button(page, "送出").ClickAsync();
        await IBClientTests.Until(() => _app.GatewayOrdersAsync("AAPL").Result.Count(o => o.Action == "SELL") > before);
    }

    [Fact]
    public async Task Orders_ShowOrdersExecutionsAndTrades_WithFilters()
    {
        // Two orders are placed through a separate gateway client before the page opens: an MSFT
        // buy of 4 at 401 and an NVDA sell of 3 at 181.
        var ib = await IBClientTests.ConnectedClientAsync();
        var item = new BelraRel.Protocols.WatchListItem { Contract = new IBApi.Contract { Symbol = "MSFT", SecType = "STK", Currency = "USD", Exchange = "SMART" } };
        ib.PlaceLimitOrder(item, 4, 401, "Buy", "LMT");
        ib.PlaceLimitOrder(new BelraRel.Protocols.WatchListItem { Contract = new IBApi.Contract { Symbol = "NVDA", SecType = "STK", Currency = "USD" } }, 3, 181, "Sell", "LMT");
        var page = await ConnectedPageAsync("orders", "Orders");
        var orders = Card(page, "訂單狀態").Locator("tbody tr");
        var executions = Card(page, "成交明細").Locator("tbody tr");
        var trades = Card(page, "交易記錄").Locator("tbody tr");
        var filter = page.Locator("input[placeholder='Symbol 篩選']");

        // Refetching the open orders and the trade history fills the three tables. The expected
        // execution id and trade source come from the gateway's data.
        await Button(page, "重新抓取 Open Orders").ClickAsync();
        await Button(page, "刷新交易記錄 (TWS)").ClickAsync();
        await Expect(orders.Filter(new() { HasText = "MSFT" })).Not.ToHaveCountAsync(0);
        await Expect(orders.Filter(new() { HasText = "NVDA" })).Not.ToHaveCountAsync(0);
        await Expect(executions).ToContainTextAsync(["0000e0d5.6735a4e1.01.01"]);
        await Expect(trades.Filter(new() { HasText = "IbkrTwsApi" })).Not.ToHaveCountAsync(0);

        // Filtering by the lower-case "msft" hides the NVDA order and every execution. An empty
        // filter brings the executions back.
        await filter.FillAsync("msft");
        await filter.PressAsync("Enter");
        await Expect(orders.Filter(new() { HasText = "NVDA" })).ToHaveCountAsync(0);
        await Expect(executions).ToHaveCountAsync(0);
        await filter.FillAsync("");
        await filter.PressAsync("Enter");
        await Expect(executions).Not.ToHaveCountAsync(0);

        // Choosing IbkrFlex as the trade source leaves no trades, and the empty value shows all
        // sources again.
        await page.Locator(".ms-auto select").SelectOptionAsync("IbkrFlex");
        await Expect(trades).ToHaveCountAsync(0);
        await page.Locator(".ms-auto select").SelectOptionAsync("");
        // Each clear button empties its table and shows that table's empty-state text.
        await Button(page, "清空訂單清單").ClickAsync();
        await Expect(page.Locator(".card-body", new() { HasText = "尚無訂單資料" })).ToHaveCountAsync(1);
        await Button(page, "清空成交明細").ClickAsync();
        await Expect(page.Locator(".card-body", new() { HasText = "尚無成交明細" })).ToHaveCountAsync(1);
    }

    [Fact]
    public async Task Account_ShowsTheSummaryByAccountAndCurrency_AndThePositions()
    {
        var page = await ConnectedPageAsync("acct", "Account");

        // Refreshes until the positions panel has two rows and the summary has two tables, up to
        // 21 checks about 500 ms apart.
        for (var i = 0; !(await page.Locator(".col-lg-5 tbody tr").CountAsync() == 2 && await page.Locator(".col-lg-7 table").CountAsync() == 2); i++)
        {
            Assert.True(i < 20, "The account never filled.");
            await Button(page, "重新整理").ClickAsync();
            await Task.Delay(500);
        }
        // The summary shows one account with EUR and USD tables, and NetLiquidation carries the
        // expected value. The positions are AAPL and NVDA, and the last row shows 15.
        await Expect(page.Locator(".col-lg-7 .fw-bold")).ToHaveTextAsync(["U1234567"]);
        await Expect(page.Locator(".col-lg-7 .text-secondary.small")).ToHaveTextAsync(["EUR", "USD"]);
        await Expect(page.Locator(".col-lg-7 tbody tr", new() { HasText = "NetLiquidation" })).ToContainTextAsync("22652.44");
        await Expect(page.Locator(".col-lg-5 tbody tr")).ToContainTextAsync(["AAPL", "NVDA"]);
        await Expect(page.Locator(".col-lg-5 tbody tr").Last).ToContainTextAsync("15");
    }

    [Fact]
    public async Task Settings_AreSavedLocally_ThemeAndLanguageTakeEffect_AndOrdersCanBeSwitchedOff()
    {
        var page = await ConnectedPageAsync("set");
        await ShowListAsync(page, "All", "QQQ_USD");
        await TabAsync(page, "Settings");
        // The form takes the stored settings in once they are read from local storage.
        await Expect(page.Locator("#theme-dark")).ToBeCheckedAsync();
        // The extra 500 ms lets the page settle before its background is sampled as the dark
        // value.
        await Task.Delay(500);
        var dark = await BackgroundAsync(page);
        // Switches to the light theme and English and turns order placing off, all in one save.
        await page.Locator("#theme-light").CheckAsync();
        await page.Locator("#lang-en").CheckAsync();
        await page.Locator("#allow-order-place").UncheckAsync();
        await Button(page, "儲存設定").ClickAsync();

        await Expect(page.Locator(".page")).ToHaveClassAsync(new Regex("theme-light"));
        // The heading and the alert are now in English, and the computed background differs from
        // the dark one.
        await Expect(page.Locator("h3")).ToHaveTextAsync("Settings");
        await Expect(Alert(page, "success")).ToHaveTextAsync("Settings saved.");
        Assert.NotEqual(dark, await BackgroundAsync(page));

        // Orders are not sent while AllowOrderPlace is off.
        var before = (await _app.GatewayOrdersAsync("QQQ")).Count;
        await TabAsync(page, "");
        await ShowListAsync(page, "All", "QQQ_USD");
        await DataRows(page).Filter(new() { HasText = "QQQ_USD" }).ClickAsync();
        await page.Locator("tr.table-light button", new() { HasText = "Sell" }).ClickAsync();
        await Button(page, "送出").ClickAsync();
        // Nothing can be awaited when no order is sent, so the count is compared after a fixed
        // one-second pause.
        await Task.Delay(1000);
        Assert.Equal(before, (await _app.GatewayOrdersAsync("QQQ")).Count);

        // The theme and the switched-off setting survive a reload, so they were stored locally.
        await page.ReloadAsync();
        await Expect(page.Locator(".page")).ToHaveClassAsync(new Regex("theme-light"));
        await TabAsync(page, "Settings");
        await Expect(page.Locator("#allow-order-place")).Not.ToBeCheckedAsync();
        await page.Locator("#allow-order-place").CheckAsync();
        await page.Locator("#theme-dark").CheckAsync();
        // The button text is now English. Switching back to dark restores the first background
        // colour.
        await Button(page, "Save").ClickAsync();
        await Expect(page.Locator(".page")).ToHaveClassAsync(new Regex("theme-dark"));
        Assert.Equal(dark, await BackgroundAsync(page));
    }

    /// <summary>
    /// The computed background colour of the .page element, compared between the themes.
    /// </summary>
    private static Task<string> BackgroundAsync(IPage page) =>
        page.EvaluateAsync<string>("() => getComputedStyle(document.querySelector('.page')).backgroundColor");

    [Fact]
    public async Task SystemWatchLists_FilterAddEditDelete_AndTheAppsListsReload()
    {
        var page = await ConnectedPageAsync("admin");
        // Accepts every JavaScript dialog the page opens, so no confirmation prompt stalls the
        // test.
        page.Dialog += async (_, dialog) => await dialog.AcceptAsync();
        // A random symbol such as "Q3FA9C", so the added row cannot clash with existing data.
        var symbol = "Q" + Guid.NewGuid().ToString("N")[..5].ToUpperInvariant();
        await TabAsync(page, "Backend/WatchLists");
        var rows = page.Locator("table tbody tr");
        var filters = page.Locator("input[placeholder='(optional)']");
        await Expect(rows.Filter(new() { HasText = "NVDA" })).ToHaveCountAsync(1);

        // The first filter, "tech", leaves three rows. Adding "zzz" in the second filter leaves
        // only the empty-table message.
        await filters.Nth(0).FillAsync("tech");
        await filters.Nth(0).PressAsync("Tab");
        await Expect(rows).ToHaveCountAsync(3);
        await filters.Nth(1).FillAsync("zzz");
        await filters.Nth(1).PressAsync("Tab");
        await Expect(page.GetByText("沒有資料（或篩選後無結果）。")).ToBeVisibleAsync();
        // Filtering by the new symbol before adding it means the table then shows only the new
        // row.
        await filters.Nth(0).FillAsync("");
        await filters.Nth(1).FillAsync(symbol);
        await filters.Nth(1).PressAsync("Tab");

        var form = page.Locator(".card-body form input");
        // Form inputs 0 and 2 take the list name QA and the symbol in lower case. The watch list
        // later shows the symbol upper-cased as symbol_USD.
        await form.Nth(0).FillAsync("QA");
        await form.Nth(2).FillAsync(symbol.ToLowerInvariant());
        await Button(page, "新增").ClickAsync();
        await Expect(rows).ToHaveCountAsync(1);
        await Expect(rows.First).ToContainTextAsync("QA");
        // A QA tab appearing on the watch list shows that the app's lists reloaded after the
        // back-end change.
        await TabAsync(page, "");
        await Button(page, "QA").ClickAsync();
        await Expect(DataRows(page)).ToContainTextAsync([symbol + "_USD"]);

        await TabAsync(page, "Backend/WatchLists");
        // Back on this tab the NVDA row is visible again, so the filters start empty and are set
        // once more.
        await Expect(rows.Filter(new() { HasText = "NVDA" })).ToHaveCountAsync(1);
        await filters.Nth(1).FillAsync(symbol);
        await filters.Nth(1).PressAsync("Tab");
        await Expect(rows).ToHaveCountAsync(1);
        // Edits the row's second input and saves, then deletes the row. Afterwards the server's
        // watch list API must no longer hold the symbol.
        await Button(page, "編輯").ClickAsync();
        await rows.First.Locator("input").Nth(1).FillAsync("Edited");
        await Button(page, "儲存").ClickAsync();
        await Expect(rows.First).ToContainTextAsync("Edited");
        await Button(page, "刪除").ClickAsync();
        await Expect(rows).ToHaveCountAsync(0);
        Assert.DoesNotContain((await _app.Server.GetFromJsonAsync<JsonElement>("api/app-data/watchlists")).EnumerateArray(),
            r => r.GetProperty("symbol").GetString() == symbol);
    }

    [Fact]
    public async Task KLine_CreatesTheTradingViewChartInItsDiv()
    {
        var page = await _app.LoggedInPageAsync(await _app.NewUserAsync("kline"));
        await page.GotoAsync(Url("KLine"));
        // The only check is that the chart's canvas appears inside its div.
        await Expect(page.Locator("#tradingview_chart canvas").First).ToBeVisibleAsync();
    }

    [Fact]
    public async Task GatewayConnection_WithoutAGatewayShowsDisconnected_AndNoPageHangs()
    {
        var page = await ConnectedPageAsync("gw");
        try
        {
            // From here the gateway is down. Each tab must render a button within 5 seconds, which
            // shows that no page waits on the gateway.
            _app.StopGateway();
            await AppFixture.GatewayPillAsync(page, "Disconnected");
            foreach (var tab in new[] { "Orders", "Account", "Chart" })
            {
                await TabAsync(page, tab);
                await Expect(page.Locator("article.content button").First).ToBeVisibleAsync(new() { Timeout = 5_000 });
            }
            // The loop ends on Chart, where the Orders refetch button is absent. On the Orders tab
            // the button is shown but disabled.
            await Expect(Button(page, "重新抓取 Open Orders")).ToHaveCountAsync(0);
            await TabAsync(page, "Orders");
            await Expect(Button(page, "重新抓取 Open Orders")).ToBeDisabledAsync();
            await AppFixture.GatewayPillAsync(page, "Disconnected");
        }
        finally
        {
            // The finally block restarts the gateway even when an assertion fails, so later tests
            // find it running.
            _app.StartGateway();
            await AppFixture.WaitForPortAsync(AppFixture.GatewayPort);
        }
        await TabAsync(page, "Account");
        // The app reconnects on its own, and the pill must return to Connected.
        await AppFixture.GatewayPillAsync(page, "Connected");
    }

    [Fact]
    public async Task BridgeRequests_FromTheCloudRunEachOperationOnTheDesktop()
    {
        var page = await ConnectedPageAsync("bridge");
        var user = await page.Locator(".gw-user-name").InnerTextAsync();
        await Expect(page.Locator(".gw-pill-success")).ToContainTextAsync("Bridge: Connected");
        // Posts to this user's bridge endpoint for one operation, with an empty body when there is
        // no payload, and returns the parsed JSON.
        async Task<JsonElement> AskAsync(string operation, object? payload = null)
        {
            var response = await _app.Server.PostAsync($"api/app-data/bridge/{user}/{operation}",
                new StringContent(payload == null ? "" : JsonSerializer.Serialize(payload)));
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }
        var aapl = new { ContractKey = "AAPL_USD", Symbol = "AAPL", SecType = "STK", Exchange = "SMART", Currency = "USD" };

        // Read operations: the summary rows include NetLiquidation, the positions are AAPL then
        // NVDA in that order, the trade history includes AAPL, and Orders returns an Executions
        // object.
        Assert.Contains((await AskAsync("AccountSummary")).GetProperty("Rows").EnumerateArray(), r => r.GetProperty("Tag").GetString() == "NetLiquidation");
        Assert.Equal(new[] { "AAPL", "NVDA" }, (await AskAsync("Positions")).EnumerateArray().Select(r => r.GetProperty("Symbol").GetString()));
        Assert.Contains((await AskAsync("TradeHistory")).EnumerateArray(), t => t.GetProperty("Symbol").GetString() == "AAPL");
        Assert.Equal(JsonValueKind.Object, (await AskAsync("Orders")).GetProperty("Executions").ValueKind);
        // Seven days of Day1 bars must yield between 4 and 6 bars.
        var bars = await AskAsync("Bars", new { aapl.ContractKey, aapl.Symbol, aapl.SecType, aapl.Exchange, aapl.Currency, BarSize = "Day1", DurationNum = 7, DurationUnit = "D" });
        Assert.InRange(bars.GetArrayLength(), 4, 6);
        Assert.Equal("APPLE INC", (await AskAsync("ContractDetails", aapl)).GetProperty("LongName").GetString());

        var before = (await _app.GatewayOrdersAsync("AAPL")).Count;
        // A limit order and a market order go through the bridge. The gateway must then hold
        // exactly two more AAPL orders: a BUY limit of 2 at 250.25 and a SELL market of 3.
        Assert.True((await AskAsync("PlaceLimitOrder", new { aapl.Symbol, aapl.SecType, aapl.Exchange, aapl.Currency, Quantity = 2, LimitPrice = 250.25, Action = "Buy", OrderType = "LMT" })).GetProperty("Success").GetBoolean());
        Assert.True((await AskAsync("PlaceMarketOrder", new { Symbol = "AAPL", Quantity = 3, Action = "Sell" })).GetProperty("Success").GetBoolean());
        await IBClientTests.Until(() => _app.GatewayOrdersAsync("AAPL").Result.Count == before + 2);
        var orders = await _app.GatewayOrdersAsync("AAPL");
        Assert.Contains(orders, o => (o.Action, o.OrderType, o.TotalQuantity, o.LimitPrice) == ("BUY", "LMT", 2m, 250.25));
        Assert.Contains(orders, o => (o.Action, o.OrderType, o.TotalQuantity) == ("SELL", "MKT", 3m));

        // After a drop the hub reconnects with a new connection id; the desktop registers on it again.
        await _app.RestartServerAsync();
        // Polls until a Positions request through the bridge succeeds again, with 60 passed as
        // Until's limit.
        await IBClientTests.Until(() => _app.Server.PostAsync($"api/app-data/bridge/{user}/Positions", new StringContent("")).Result.IsSuccessStatusCode, 60);
    }

    [Fact]
    public async Task UserBundle_LoadsOnLogin_IntoTradesPositionsAndSummaries()
    {
        var user = await _app.NewUserAsync("bun");
        (await _app.Server.PutAsJsonAsync($"api/app-data/user/{user}/bundle", new
        {
            Trades = new[] { new { TimestampUtc = new DateTime(2026, 11, 2, 14, 0, 0, DateTimeKind.Utc), Type = 1, Symbol = "SAP", Price = 240.0, Quantity = -5.0, Source = 3, Currency = "EUR" } },
            Positions = new[] { new { Symbol = "SAP", SecType = "STK", Currency = "EUR", Exchange = "SMART", QtySum = 10.0, Source = 3 } },
            Summaries = new[] { new { Account = "U7654321", Tag = "NetLiquidation", Currency = "EUR", Value = "9999" } }
        })).EnsureSuccessStatusCode();
        var page = await _app.LoggedInPageAsync(user);

        // The SAP position appears under the IbkrFlex list, its trade row names IbkrFlex on
        // Orders, and the summary's account shows on Account.
        await Button(page, "IbkrFlex").ClickAsync();
        await Expect(DataRows(page)).ToContainTextAsync(["SAP_EUR"]);
        await TabAsync(page, "Orders");
        await Expect(Card(page, "交易記錄").Locator("tbody tr", new() { HasText = "SAP" })).ToContainTextAsync("IbkrFlex");
        await TabAsync(page, "Account");
        await Expect(page.Locator(".col-lg-7")).ToContainTextAsync("U7654321");
    }
}
