/*
 * Drives a visible Chromium browser through Playwright to log in to the Interactive Brokers portal
 * and scrape trade statement text. One browser, context and page are held as fields and shared
 * across calls. InitAsync creates the browser lazily, LoginIbkr opens the context and page, and
 * DownloadHistoryIbkr reuses that page, so a login must run first. The session's storage state is
 * saved to a JSON file so a later login can restore it instead of filling in the form. The helper
 * class adds wait steps that pause for page loading plus a fixed 300 ms after each action.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace LanbeVik.Shared.Services;

public class PlaywrightService
{
    /// <summary>
    /// _context and _page stay null until LoginIbkr runs. Every other IBKR method dereferences
    /// _page without creating it.
    /// </summary>
    IPlaywright? _playwright;
    IBrowser? _browser;
    IBrowserContext? _context;
    IPage? _page;
    
    string AuthFileFt = Path.Combine(Shared.Model.MyModel.DataPath, "AuthFt.json");
    /// <summary>
    /// Saved cookies and storage for the IBKR session. The file is written on successful login and
    /// after each download, and removed by DeleteAuthIbkrAsync.
    /// </summary>
    string AuthFileIbkr = Path.Combine(Shared.Model.MyModel.DataPath, "AuthIbkr.json");
    string AuthFileYt = Path.Combine(Shared.Model.MyModel.DataPath, "AuthYt.json");

    /// <summary>
    /// Safe to call repeatedly because only missing objects are created. Headless = false opens a
    /// visible browser window.
    /// </summary>
    public async Task InitAsync()
    {
        LogTool.LogMethodEntry();
        if (_playwright == null)
            _playwright = await Playwright.CreateAsync();

        if (_browser == null)
            _browser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = false });
    }

    
    /// <summary>
    /// Returns true only if the final navigation lands on a URL containing "/dashboard". Either
    /// branch below must end with _page set.
    /// </summary>
    public async Task<bool> LoginIbkr(string username, string password)
    {
        LogTool.LogMethodEntry();
        await InitAsync();
        // A repeated login closes the previous context and its page before opening new ones.
        if (_context != null)
            await _context.CloseAsync();

        // With saved state the context starts with the stored session, and the credential
        // arguments are not used.
        if (File.Exists(AuthFileIbkr))
        {
            _context = await _browser.NewContextAsync(new BrowserNewContextOptions
            {
                StorageStatePath = AuthFileIbkr
            });

            _page = await _context.NewPageAsync();
            await _page.GotoAsync("https://www.interactivebrokers.com.au/portal/?loginType=1&action=ACCT_MGMT_MAIN&clt=0&RL=1#/dashboard");
            await _page.SafeWaitIbkr();
        }
        else
        {

            _context = await _browser.NewContextAsync();

            _page = await _context.NewPageAsync();

            await _page.GotoAsync("https://www.interactivebrokers.com.au/sso/Login?RL=1");
            await _page.SafeWaitIbkr();
            await _page.ClickAsync("#xyz-field-username");
            await _page.SafeWaitIbkr();
            await _page.FillAsync("#xyz-field-username", username);
            await _page.SafeWaitIbkr();
            await _page.ClickAsync("#xyz-field-password");
            await _page.SafeWaitIbkr();
            await _page.FillAsync("#xyz-field-password", password);
            await _page.SafeWaitIbkr();
            await _page.ClickAsync("button.btn-lg");
            await _page.SafeWaitIbkr();
        }

        // Both branches converge here. Whether the dashboard URL sticks is the sole success test.
        await _page.GotoAsync("https://www.interactivebrokers.com.au/portal/?loginType=1&action=ACCT_MGMT_MAIN&clt=0&RL=1#/dashboard");
        await _page.SafeWaitIbkr();
        var result = _page.Url.Contains("/dashboard");

        // The saved state is overwritten only after a confirmed dashboard, so a failed attempt
        // leaves the previous file as it was.
        if (result)
            await SaveAuthIbkrAsync();

        return result;
    }

    /// <summary>
    /// Clicks through Performance &amp; Reports, then Statements, then a trade report with a custom
    /// date range. The regexes accept either the Chinese or the English label, so the flow works
    /// with either portal language.
    /// </summary>
    public async Task<string> DownloadHistoryIbkr()
    {
        LogTool.LogMethodEntry();
        await InitAsync();

        await _page.GotoAsync("https://www.interactivebrokers.com.au/portal/?loginType=1&action=ACCT_MGMT_MAIN&clt=0&RL=1#/dashboard");
        await _page.SafeWaitIbkr();

        await _page.GetByRole(AriaRole.Button, new() { NameRegex = new Regex("業績與報告|Performance & Reports", RegexOptions.IgnoreCase) }).ClickAsync();
        await _page.SafeWaitIbkr();


        await _page.GetByRole(AriaRole.Button, new() { NameRegex = new Regex("報表|Statements", RegexOptions.IgnoreCase) }).ClickAsync();
        await _page.SafeWaitIbkr();


        await _page.Locator(".btn-group-right > .btn-icon").First.ClickAsync();
        await _page.SafeWaitIbkr();


        await _page.GetByRole(AriaRole.Combobox).First.SelectOptionAsync(new[] { "string:DATE_RANGE" });
        await _page.SafeWaitIbkr();


        await _page.Locator("input[name=\"fromDate\"]").ClickAsync();
        await _page.SafeWaitIbkr();

        // The picker is stepped back three times before day "1" is chosen. How far back that lands
        // depends on what each "«" step means in the portal's calendar.
        await _page.GetByRole(AriaRole.Cell, new() { Name = "«" }).ClickAsync();
        await _page.SafeWaitIbkr();

        await _page.GetByRole(AriaRole.Cell, new() { Name = "«" }).ClickAsync();
        await _page.SafeWaitIbkr();

        await _page.GetByRole(AriaRole.Cell, new() { Name = "«" }).ClickAsync();
        await _page.SafeWaitIbkr();

        await _page.GetByRole(AriaRole.Cell, new() { Name = "1", Exact = true }).First.ClickAsync();
        await _page.SafeWaitIbkr();
        await _page.GetByText("View").Nth(2).ClickAsync();
        await _page.SafeWaitIbkr();

        await _page.GetByText("Trades", new() { Exact = true }).ClickAsync();
        await _page.SafeWaitIbkr();
        
        // Saved again so the session state refreshed by this navigation survives for the next
        // login.
        await SaveAuthIbkrAsync();

        // Returns the plain inner text of the third element matching #summaryDetailTable. No
        // parsing is done here.
        string result = await _page.Locator("#summaryDetailTable").Nth(2).InnerTextAsync();

        return result;
    }

    public async Task SaveAuthIbkrAsync()
    {
        LogTool.LogMethodEntry();
        if (_context != null)
            await _context.StorageStateAsync(new BrowserContextStorageStateOptions
            {
                Path = AuthFileIbkr
            });
    }
    /// <summary>
    /// File.Delete does not throw when the file is absent. The open context and page remain logged
    /// in.
    /// </summary>
    public Task DeleteAuthIbkrAsync()
    {
        LogTool.LogMethodEntry();
        File.Delete(AuthFileIbkr);
        return Task.CompletedTask;
    }


    /// <summary>
    /// Uses its own context and page held only in locals, so the shared _context and _page are not
    /// touched.
    /// </summary>
    public async Task YahooTest()
    {
        LogTool.LogMethodEntry();
        await InitAsync();

        var browser = await _browser.NewContextAsync();
        var page = await browser.NewPageAsync();
        await page.GotoAsync("https://tw.yahoo.com/", new PageGotoOptions { Timeout = 60000 });
        await page.FillAsync("#header-search-input", "Playwright 測試");
        await page.WaitForLoadStateAsync(LoadState.NetworkIdle);
        await page.WaitForTimeoutAsync(5000);
    }

}

internal static class PlaywrightServiceHelper
{
    
    /// <summary>
    /// Waits only for the load event, a weaker condition than the network-idle wait the other two
    /// helpers use.
    /// </summary>
    public static async Task SafeWaitFt(this IPage page)
    {
        LogTool.LogMethodEntry();
        await page.WaitForLoadStateAsync(LoadState.Load);
        await page.WaitForTimeoutAsync(300);
    }

    /// <summary>
    /// Waits until network activity settles, then 300 ms more for late rendering before the next
    /// click.
    /// </summary>
    public static async Task SafeWaitIbkr(this IPage page)
    {
        LogTool.LogMethodEntry();
        await page.WaitForLoadStateAsync(LoadState.NetworkIdle);
        await page.WaitForTimeoutAsync(300);
    }

    public static async Task SafeWaitYt(this IPage page)
    {
        LogTool.LogMethodEntry();
        await page.WaitForLoadStateAsync(LoadState.NetworkIdle);

        await page.WaitForTimeoutAsync(300);
    }
}
