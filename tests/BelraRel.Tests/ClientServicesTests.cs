/*
 * Builds a dependency-injection container of the HTTP-backed AppData services, aimed at
 * AppFixture.ServerUrl, with the browser's localStorage replaced by an in-memory dictionary. The
 * tests drive three things through it: the login session, the bar and contract-detail queries, and
 * the user data bundle. IBClientTests builds its clients from the same Services helper. Each test
 * builds its own provider, so stored keys never carry over between tests. The static MyModel
 * collections and the server's rows are shared, so tests create fresh users through
 * AppFixture.NewUserAsync and reset MyModel when they finish.
 */
using System.Text.Json;
using Blazored.LocalStorage;
using BelraRel.Protocols;
using IBApi;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Interfaces.Data;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Options;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.Services.AppData;
using LanbeVik.Shared.Services.Ib;
using LanbeVik.Shared.Services.Null;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Xunit;

namespace BelraRel.Tests;

/// <summary>The client services and the session and bundle rules, against the AppData stand-in.</summary>
[Collection(AppCollection.Name)]
public class ClientServicesTests
{
    /// <summary>
    /// Shared by every test in the collection; it creates new server-side users on demand.
    /// </summary>
    private readonly AppFixture _app;

    public ClientServicesTests(AppFixture app) => _app = app;

    /// <summary>The browser's localStorage, as Blazored.LocalStorage calls it through JS interop.</summary>
    private sealed class LocalStorageJs : IJSRuntime
    {
        /// <summary>
        /// Backs the fake storage, and the auth test reads it directly to see what the session
        /// wrote and that logout empties it.
        /// </summary>
        public readonly Dictionary<string, string> Items = new();

        /// <summary>
        /// Forwards to the token overload so both interop entry points share one dispatch.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        {
            // Every localStorage call the storage library makes passes the key first; setItem also
            // passes the serialized value second.
            var key = (string)args![0]!;
            // A missing key yields null, which is how a fresh container's session finds no stored
            // login.
            if (identifier == "localStorage.getItem")
                return ValueTask.FromResult((TValue)(object)Items.GetValueOrDefault(key)!);
            // setItem and removeItem fall through to the default result below; any other
            // identifier is ignored and also returns default.
            if (identifier == "localStorage.setItem")
                Items[key] = (string)args[1]!;
            else if (identifier == "localStorage.removeItem")
                Items.Remove(key);
            return ValueTask.FromResult(default(TValue)!);
        }
    }

    /// <summary>Records the body of every request the AppData client sends.</summary>
    public sealed class Recorder : DelegatingHandler
    {
        /// <summary>
        /// One entry per request that has content, in send order; the data-services test reads
        /// index 0 and 1 to tell the two calls apart.
        /// </summary>
        public readonly List<string> Bodies = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests without a body are not recorded, so an empty list shows that no
            // body-carrying request was sent.
            if (request.Content != null)
                Bodies.Add(await request.Content.ReadAsStringAsync(cancellationToken));
            // Passes the request on, so the real server still answers.
            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>The app's AppData services as MauiProgram registers them, on the AppData stand-in.</summary>
    public static ServiceProvider Services(Recorder? recorder = null)
    {
        var services = new ServiceCollection();
        // The data services read the base URL from these options and take the named "AppData"
        // client from the factory, so both are aimed at the same server.
        services.Configure<AppDataApiOptions>(o => o.BaseUrl = AppFixture.ServerUrl);
        var http = services.AddHttpClient("AppData", c => c.BaseAddress = new Uri(AppFixture.ServerUrl));
        // The recorder joins the handler chain of the named client only when one is given.
        if (recorder != null)
            http.AddHttpMessageHandler(() => recorder);
        services.AddBlazoredLocalStorage();
        // Registered after AddBlazoredLocalStorage so that this fake is the IJSRuntime the storage
        // library resolves, the last registration being the one returned.
        services.AddSingleton<IJSRuntime, LocalStorageJs>();
        services.AddSingleton<IWebAuthCookieService, NullWebAuthCookieService>();
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        services.AddMemoryCache();
        // Scoped, so each CreateScope yields a separate session object; the auth test relies on
        // that to show a second session restoring from storage.
        services.AddScoped<IAccountService, HttpAccountService>();
        services.AddScoped<AuthSessionService>();
        services.AddScoped<IStoredBarsDataService, HttpStoredBarsDataService>();
        services.AddScoped<IContractDetailsDataService, HttpContractDetailsDataService>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task AuthSession_LogsInAndOut_AndRestoresTheSessionFromLocalStorage()
    {
        // A unique user per test keeps its server rows apart from other tests.
        var user = await _app.NewUserAsync("auth");
        await using var services = Services();
        var storage = (LocalStorageJs)services.GetRequiredService<IJSRuntime>();
        // Taken from a child scope because AuthSessionService is registered as scoped.
        var session = services.CreateScope().ServiceProvider.GetRequiredService<AuthSessionService>();
        var changes = 0;
        session.AuthStateChanged += () => changes++;

        // Storage is still empty here, so initialization finds no user.
        await session.InitializeAsync();
        Assert.False(session.IsAuthenticated);
        // A wrong password returns the failure tuple with the error resource key and no third
        // value, and the session stays unauthenticated.
        Assert.Equal((false, "Login.ErrorInvalid", null), await session.TryLoginAsync(user, "wrong"));
        Assert.False(session.IsAuthenticated);

        // The name is sent upper-cased with a mail domain appended, yet Username comes back as the
        // name the user was created with.
        Assert.Equal((true, null, null), await session.TryLoginAsync(user.ToUpperInvariant() + "@EXAMPLE.COM", AppFixture.Password));
        Assert.Equal(user, session.Username);
        // This stored username is what a later scope restores from.
        Assert.Equal(user, storage.Items[AuthSessionService.AuthUsernameStorageKey]);

        // A fresh instance has no in-memory login, so its Username can only come from storage.
        var restored = services.CreateScope().ServiceProvider.GetRequiredService<AuthSessionService>();
        await restored.InitializeAsync();
        Assert.Equal(user, restored.Username);

        await session.LogoutAsync();
        Assert.False(session.IsAuthenticated);
        // Logout also clears IsInitialized, so InitializeAsync must run again before the session
        // is reused.
        Assert.False(session.IsInitialized);
        // Every key the session wrote is removed, not just the username.
        Assert.Empty(storage.Items);
        // Counts only events raised on the first instance, across its init, two login attempts and
        // logout.
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task DataServices_SendNoBlankOrRepeatedKeys_AndAMissingRowIsNull()
    {
        var recorder = new Recorder();
        await using var services = Services(recorder);
        var options = services.GetRequiredService<IOptions<AppDataApiOptions>>();
        var factory = services.GetRequiredService<IHttpClientFactory>();

        // Keys that are blank or whitespace are dropped; with none left the call returns empty
        // without sending anything, which the next line checks.
        Assert.Empty(await new HttpStoredBarsDataService(factory, options).GetBarsByContractKeysAsync([" ", ""], BarSizeType.Day1));
        Assert.Empty(recorder.Bodies);
        // With duplicate and blank keys mixed in, the body must list each real key once, in
        // first-seen order.
        await new HttpStoredBarsDataService(factory, options).GetBarsByContractKeysAsync(["AAPL_USD", "AAPL_USD", " ", "SPY_USD"], BarSizeType.Day1);
        await new HttpContractDetailsDataService(factory, options).GetByContractKeysAsync(["SPY_USD", "", "SPY_USD"]);
        // Bodies[0] comes from the bars call and Bodies[1] from the details call; both carry their
        // keys in a "contractKeys" array.
        Assert.Equal(new[] { "AAPL_USD", "SPY_USD" }, JsonDocument.Parse(recorder.Bodies[0]).RootElement.GetProperty("contractKeys").EnumerateArray().Select(k => k.GetString()));
        Assert.Equal(new[] { "SPY_USD" }, JsonDocument.Parse(recorder.Bodies[1]).RootElement.GetProperty("contractKeys").EnumerateArray().Select(k => k.GetString()));

        // An id with no row returns null rather than throwing.
        Assert.Null(await new HttpWatchListsDataService(factory, options).GetByIdAsync(987_654_321));
        // Options with no BaseUrl set make the service throw InvalidOperationException when it is
        // asked for data.
        var unset = Options.Create(new AppDataApiOptions());
        await Assert.ThrowsAsync<InvalidOperationException>(() => new HttpWatchListsDataService(factory, unset).GetAllAsync());
    }

    [Fact]
    public async Task UserDataBundle_RoundTripsThroughTheServer()
    {
        var user = await _app.NewUserAsync("bundle");
        // The account Summary that the bundle saves and restores lives on the IBClient, not on
        // MyModel.
        var ib = IBClientTests.NewClient();
        await using var services = Services();
        var persistence = new HttpUserDataPersistence(services.GetRequiredService<IHttpClientFactory>(), services.GetRequiredService<IOptions<AppDataApiOptions>>());
        // A Local-kind time, so the round trip can show the conversion to UTC.
        var local = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Local);
        MyModel.TradeHistories = [new TradeHistory(local, TradeType.Sell, "NVDA", 180.5, -3, HistorySource.IbkrFlex, "USD")];
        MyModel.PositionList.Clear();
        MyModel.PositionList.Add(new PositionListItem { Contract = new Contract { Symbol = "NVDA", SecType = "STK", Currency = "USD", Exchange = "SMART", ConId = 4815747 }, QtySum = 12, Source = HistorySource.Ibkr });
        ib.Summary[("U1", "NetLiquidation", "USD")] = "1000";
        MyModel.SymbolColumns["NVDA_USD"] = new SymbolColumn { InitAmountUsd = 1500 };
        // A column with a zero initial amount is expected not to come back after the load.
        MyModel.SymbolColumns["ZERO_USD"] = new SymbolColumn { InitAmountUsd = 0 };

        // Save first, then clear every local copy so that the load below can only repopulate from
        // the server.
        await persistence.SaveForUserAsync(user, ib);
        MyModel.TradeHistories.Clear();
        MyModel.PositionList.Clear();
        ib.Summary.Clear();
        MyModel.SymbolColumns.Clear();
        await persistence.LoadForUserAsync(user, ib);

        var trade = Assert.Single(MyModel.TradeHistories);
        // The same instant comes back, converted to UTC and marked with Kind Utc.
        Assert.Equal((local.ToUniversalTime(), DateTimeKind.Utc, TradeType.Sell, -3d, HistorySource.IbkrFlex), (trade.Timestamp, trade.Timestamp.Kind, trade.Type, trade.Quantity, trade.Source));
        // Loading the trades also rebuilds one chart marker for that symbol key.
        Assert.Single(MyModel.SymbolMarkers["NVDA_USD"]);
        var position = Assert.Single(MyModel.PositionList);
        Assert.Equal(("NVDA", 4815747, 12d, HistorySource.Ibkr), (position.Contract.Symbol, position.Contract.ConId, position.QtySum, position.Source));
        Assert.Equal("1000", ib.Summary[("U1", "NetLiquidation", "USD")]);
        Assert.Equal(1500, MyModel.SymbolColumns["NVDA_USD"].InitAmountUsd);
        // The zero-amount column was not restored.
        Assert.False(MyModel.SymbolColumns.ContainsKey("ZERO_USD"));
        // Resets the static model so other tests in the collection start clean.
        MyModel.PositionList.Clear();
        MyModel.TradeHistories = [];
    }
}
