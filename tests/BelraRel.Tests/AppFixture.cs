/*
 * Runs the whole system under test for one shared xUnit collection. InitializeAsync starts the
 * gateway, the AppData server and the launcher as dotnet child processes, waits until each one
 * accepts TCP connections, and then opens a headless Chromium through Playwright. Tests talk to
 * the server directly through the Server HttpClient, read the server's stdout for confirmation
 * links, and write to its SQLite file to move token expiries. Every process Start launches is kept
 * in one list, so DisposeAsync can kill any still running before it deletes the temporary
 * database. Browser contexts are replaced on each new page, so only one test page is open at a
 * time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Playwright;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelraRel.Tests;

/// <summary>
/// Every test class marked with this collection name shares one AppFixture instance, so the
/// processes and the browser start once per run. Parallelization is off for the assembly, so the
/// tests run one after another against that shared state.
/// </summary>
[CollectionDefinition(Name)]
public class AppCollection : ICollectionFixture<AppFixture>
{
    public const string Name = "App";
}

/// <summary>
/// Starts what the README's start command starts: the IB Gateway and AppData stand-ins and the
/// launcher that runs BelraRel through MauiProgram.CreateMauiApp; then Debian's chromium.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    /// <summary>Config.IbGatewayPort and appsettings.json's AppDataApi:BaseUrl.</summary>
    public const int GatewayPort = 4001;
    /// <summary>
    /// The trailing slash matters because the HttpClient's BaseAddress must end in '/' for relative
    /// paths such as "api/app-data/..." to be appended to it. StartServer trims the slash for
    /// --urls.
    /// </summary>
    public const string ServerUrl = "http://127.0.0.1:5180/";
    public const int AppPort = 5210;
    public static readonly string AppUrl = $"http://127.0.0.1:{AppPort}/";
    public const string Password = "secret1";

    public static readonly string Root = FindRoot();
    /// <summary>
    /// The build configuration folder, read from the test output path. For a base directory like
    /// .../bin/Debug/net10.0/ the trailing separator is trimmed first, so Parent is "Debug" rather
    /// than "net10.0". Start uses this name to find the other projects' builds.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    /// <summary>
    /// Holds each process Start launches, including ones later killed and started again, so
    /// DisposeAsync can kill whatever is still running.
    /// </summary>
    private readonly List<Process> _processes = new();
    /// <summary>
    /// The server's stdout lines in arrival order. ConfirmationLinkAsync searches them, and they
    /// survive RestartServerAsync.
    /// </summary>
    private readonly ConcurrentQueue<string> _serverOutput = new();
    /// <summary>
    /// A new database file per fixture, handed to the server as its connection string.
    /// SetConfirmationExpiry writes to the same file.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"appdata-{Guid.NewGuid():N}.db");
    private Process? _gateway;
    private Process? _server;

    public HttpClient Server { get; } = new() { BaseAddress = new Uri(ServerUrl) };
    public IPlaywright Playwright { get; private set; } = null!;
    public Microsoft.Playwright.IBrowser Browser { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // All three processes are started before any wait, so they boot side by side. Each wait
        // returns only once its port accepts a connection.
        StartGateway();
        StartServer();
        Start("BelraRel.Launcher", $"--port {AppPort}", null);
        await WaitForPortAsync(GatewayPort);
        await WaitForPortAsync(new Uri(ServerUrl).Port);
        await WaitForPortAsync(AppPort);

        Playwright = await Microsoft.Playwright.Playwright.CreateAsync();
        // Uses the Chromium binary at a fixed system path rather than a browser that Playwright
        // downloads.
        Browser = await Playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"]
        });
    }

    public async Task DisposeAsync()
    {
        await Browser.CloseAsync();
        Playwright.Dispose();
        // Kill(true) ends each process's whole tree, not only the dotnet host.
        foreach (var process in _processes.Where(p => !p.HasExited))
            process.Kill(true);
        // Drops pooled connections that SetConfirmationExpiry left open on the database file, so
        // that File.Delete can remove it.
        SqliteConnection.ClearAllPools();
        File.Delete(_database);
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until a folder holds the solution file. The tests must
        // therefore run somewhere below the solution folder.
        while (!File.Exists(Path.Combine(dir.FullName, "BelraRel.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    private Process Start(string project, string arguments, Action<string>? onOutput)
    {
        // For example, project "IbGateway" under Debug resolves to
        // Root/stubs/IbGateway/bin/Debug/net10.0/IbGateway.dll. The process runs with that dll's
        // folder as its working directory.
        var dll = Path.Combine(Root, "stubs", project, "bin", Configuration, "net10.0", project + ".dll");
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                WorkingDirectory = Path.GetDirectoryName(dll)!,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        // Only non-null stdout lines reach onOutput, because a null Data marks the end of the
        // stream.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onOutput?.Invoke(e.Data); };
        // Stderr is redirected and read but discarded, so the child cannot block on a full error
        // pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.Start();
        // Both asynchronous reads must begin after Start, or the data events never fire.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    /// <summary>
    /// Public so that a test can bring the gateway back after StopGateway. It reuses the same data
    /// folder and port.
    /// </summary>
    public void StartGateway() =>
        _gateway = Start("IbGateway", $"\"{Path.Combine(Root, "stubs", "IbGateway", "data")}\" --port {GatewayPort}", null);

    /// <summary>
    /// The server's stdout feeds _serverOutput, and its connection string points at this fixture's
    /// database file. A restart therefore keeps the registered users and their data.
    /// </summary>
    private void StartServer() =>
        _server = Start("AppDataServer", $"--urls {ServerUrl.TrimEnd('/')} --ConnectionStrings:AppData=\"Data Source={_database}\"",
            _serverOutput.Enqueue);

    /// <summary>A brief network drop: the AppData stand-in stops and comes back on the same database.</summary>
    public async Task RestartServerAsync()
    {
        // Waiting for the old process to exit before starting the new one lets it release the port
        // first.
        _server?.Kill(true);
        _server?.WaitForExit();
        StartServer();
        await WaitForPortAsync(new Uri(ServerUrl).Port);
    }

    public void StopGateway()
    {
        // _gateway keeps pointing at the exited process until StartGateway replaces it.
        _gateway?.Kill(true);
        _gateway?.WaitForExit();
    }

    public static async Task WaitForPortAsync(int port)
    {
        // Retries every 250 ms. The exception filter lets a SocketException escape once 60 seconds
        // have passed, so a process that never listens makes the caller fail.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(250);
            }
        }
    }

    /// <summary>The newest confirmation link the AppData stand-in printed for the user.</summary>
    public async Task<string> ConfirmationLinkAsync(string user)
    {
        // Polls up to 100 times with 100 ms pauses, about 10 seconds in all. LastOrDefault picks
        // the newest matching line, so after a resend the new link wins over the first one.
        for (var i = 0; i < 100; i++)
        {
            var line = _serverOutput.LastOrDefault(l => l.Contains($"Confirmation link for {user}:"));
            if (line != null)
                return Regex.Match(line, @"/confirm-email\?\S+").Value;
            await Task.Delay(100);
        }
        throw new TimeoutException("No confirmation link for " + user);
    }

    /// <summary>Registers and confirms a user through the AppData API, as the pages would.</summary>
    public async Task<string> NewUserAsync(string prefix)
    {
        // A prefix plus six hex characters of a new GUID, such as "watch3fa9c1", so each call gets
        // a fresh name in the shared database.
        var user = prefix + Guid.NewGuid().ToString("N")[..6];
        var response = await Server.PostAsJsonAsync("api/app-data/auth/register",
            new { UserName = user, Email = user + "@example.com", Password });
        response.EnsureSuccessStatusCode();
        // Turns the link's query into a dictionary. For example, "userId=X&token=Y" becomes userId
        // → X and token → Y, and each value is URL-unescaped before it is posted back.
        var query = (await ConfirmationLinkAsync(user)).Split('?')[1].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        (await Server.PostAsJsonAsync("api/app-data/auth/confirm-email", new { UserId = Guid.Parse(query["userId"]), Token = query["token"] }))
            .EnsureSuccessStatusCode();
        return user;
    }

    public void SetConfirmationExpiry(string user, DateTime expiresUtc)
    {
        // Opens the server's SQLite file directly, so a test can make a confirmation link expired,
        // or valid again, without waiting.
        using var connection = new SqliteConnection($"Data Source={_database}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE app_users SET email_confirmation_token_expires_utc = $expires WHERE user_name = $user";
        command.Parameters.AddWithValue("$expires", expiresUtc);
        command.Parameters.AddWithValue("$user", user);
        command.ExecuteNonQuery();
    }

    private IBrowserContext? _context;

    /// <summary>
    /// A fresh browser context, so every test starts with empty local storage. The app has one
    /// webview, so the previous test's page is closed first.
    /// </summary>
    public async Task<IPage> NewPageAsync()
    {
        if (_context != null)
            await _context.CloseAsync();
        _context = await Browser.NewContextAsync(new BrowserNewContextOptions { ViewportSize = new ViewportSize { Width = 1400, Height = 1000 } });
        var page = await _context.NewPageAsync();
        // Sets 30 seconds for every locator action and wait on this page, unless a call passes its
        // own timeout.
        page.SetDefaultTimeout(30_000);
        return page;
    }

    public async Task<IPage> LoggedInPageAsync(string user)
    {
        var page = await NewPageAsync();
        await page.GotoAsync(AppUrl + "login");
        await page.Locator("input[autocomplete=username]").FillAsync(user);
        await page.Locator("input[type=password]").FillAsync(Password);
        await page.Locator("button[type=submit]").ClickAsync();
        // Sign-in counts as finished only when the nav shows this user's name.
        await page.Locator(".gw-user-name", new() { HasText = user }).WaitForAsync();
        return page;
    }

    private IBClient? _orderReader;

    /// <summary>The orders the gateway stand-in holds for a symbol, read through a client of the test's own.</summary>
    public async Task<List<LanbeVik.Shared.Model.OrderRecord>> GatewayOrdersAsync(string symbol)
    {
        // A client is created on first use, and again whenever the previous one is no longer
        // connected, such as after StopGateway.
        if (_orderReader?.IsConnected != true)
            _orderReader = await IBClientTests.ConnectedClientAsync();
        return await IBClientTests.OpenOrdersAsync(_orderReader, symbol);
    }

    /// <summary>Waits until the nav's gateway pill reads the given state.</summary>
    public static Task GatewayPillAsync(IPage page, string state) =>
        Assertions.Expect(page.Locator(".gw-pill-info")).ToContainTextAsync("IB Gateway: " + state, new() { Timeout = 30_000 });
}
