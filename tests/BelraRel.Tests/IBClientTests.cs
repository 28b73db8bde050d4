/*
 * Runs IBClient against the gateway process whose sample bar files sit under
 * stubs/IbGateway/data/bars, and takes expected closes straight from those files. Results arrive
 * asynchronously in the static MyModel, so tests poll with Until, which checks a condition every
 * 50 ms up to a deadline. NewClient builds a client on a fresh ClientServicesTests.Services
 * provider, and ConnectedClientAsync connects it and waits. OpenOrdersAsync re-reads open orders
 * into MyModel.OrderRecords. Config flags and system watch lists are static and shared across the
 * collection, so tests restore them in finally blocks.
 */
using System.Globalization;
using BelraRel.Maui.Services;
using BelraRel.Protocols;
using IBApi;
using LanbeVik.Shared;
using LanbeVik.Shared.Helper;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Options;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.Services.AppData;
using LanbeVik.Shared.Services.Ib;
using LanbeVik.Shared.Services.Null;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace BelraRel.Tests;

/// <summary>IBClient's rules against the IB Gateway stand-in and its sample data.</summary>
[Collection(AppCollection.Name)]
public class IBClientTests
{
    private readonly AppFixture _app;

    public IBClientTests(AppFixture app) => _app = app;

    /// <summary>
    /// Each call builds a new service provider, so clients never share scoped services.
    /// </summary>
    public static IBClient NewClient() =>
        new(ClientServicesTests.Services().GetRequiredService<IServiceScopeFactory>(), new LocalIbRuntimeMode(), new NullIbBridgeInvoker());

    public static async Task<IBClient> ConnectedClientAsync()
    {
        var ib = NewClient();
        var changed = 0;
        ib.ConnectionStatusChanged += () => changed++;
        // Connect is called twice in a row; the second call must not stop the connection from
        // completing.
        ib.Connect();
        ib.Connect();
        await Until(() => ib.IsConnected);
        // At least two status changes are expected on the way to connected, not an exact count.
        Assert.True(changed >= 2);
        return ib;
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // The deadline is fixed once; with the 15-second default and 50 ms delays that is roughly
        // 300 checks.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Checked before each delay, so a condition that is already true returns at once, and
            // a late one fails the test with this message.
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition.");
            await Task.Delay(50);
        }
    }

    private static Contract Stock(string symbol) =>
        new() { Symbol = symbol, SecType = "STK", Currency = "USD", Exchange = "SMART" };

    /// <summary>
    /// Takes the fifth comma-separated field (index 4) of a bar file's last row as the close,
    /// parsed invariantly so a comma-decimal culture reads it the same way.
    /// </summary>
    private static double LastClose(string file) =>
        double.Parse(File.ReadLines(Path.Combine(AppFixture.Root, "stubs", "IbGateway", "data", "bars", file)).Last().Split(',')[4], CultureInfo.InvariantCulture);

    public static async Task<List<OrderRecord>> OpenOrdersAsync(IBClient ib, string symbol)
    {
        // Cleared first so only orders reported after this request are counted.
        MyModel.OrderRecords.Clear();
        ib.RequestOpenOrders();
        // A fixed wait; nothing signals when the open-order replies are complete.
        await Task.Delay(700);
        return MyModel.OrderRecords.Values.Where(o => o.Symbol == symbol).ToList();
    }

    [Fact]
    public async Task Connect_RefreshesTheGlobalSeries_AndHistoryFillsBarsAndColumns()
    {
        var ib = await ConnectedClientAsync();
        // Polls until the global variables can be initialized, which needs the global series
        // refreshed by Connect.
        await Until(Utility.TryInitGlobalVar);
        Assert.Equal(LastClose("EUR_USD.1day.csv"), MyModel.SymbolColumns["EUR_USD"].Close);

        var completed = new List<string>();
        ib.HistoricalDataCompleted += completed.Add;
        var item = new WatchListItem { Contract = Stock("AAPL") };
        ib.RequestHistoricalData(item);
        await Until(() => completed.Contains("AAPL_USD"));
        // The default bar size and duration give 30 daily bars for this symbol.
        Assert.Equal(30, MyModel.SymbolBars["AAPL_USD"].Count);
        Assert.Equal(LastClose("AAPL_USD.1day.csv"), MyModel.SymbolColumns["AAPL_USD"].Close);

        // The chart's selectors set the bar size and duration first: the series is cut to them.
        (MyModel.BarSize, MyModel.DurationNum, MyModel.DurationUnit) = (BarSizeType.Min5, 3600, DurationUnit.S);
        // The finally block puts the static bar size and duration back to their defaults for later
        // tests.
        try
        {
            completed.Clear();
            // This request uses MyModel's bar size and duration: 3600 seconds of 5-minute bars is
            // 12 steps, and 13 bars are expected.
            ib.RequestHistoricalData(item, fromQuoteTable: true);
            await Until(() => completed.Contains("AAPL_USD"));
            Assert.Equal(13, MyModel.SymbolBars["AAPL_USD"].Count);
        }
        finally
        {
            (MyModel.BarSize, MyModel.DurationNum, MyModel.DurationUnit) = (BarSizeType.Day1, 10, DurationUnit.M);
        }
    }

    [Fact]
    public async Task BarsAndDetails_AreStoredThroughTheHub_AndLoadOfflineFromTheServer()
    {
        var user = await _app.NewUserAsync("hub");
        var ib = await ConnectedClientAsync();
        // The bridge service is built from the connected client and the server URL, then set on
        // the client before it connects, so the client's BridgeStatusSnapshot reflects it.
        await using var bridge = new IbBridgeConnectionService(ib,
            Options.Create(new AppDataApiOptions { BaseUrl = AppFixture.ServerUrl }), Options.Create(new CloudIbHostOptions()));
        ib.SetBridgeHostConnector(bridge);
        await bridge.EnsureIbBridgeConnectedAsync(user);
        Assert.True(ib.BridgeStatusSnapshot?.IsConnected);

        ib.RequestContractDetails(Stock("MSFT"), true);
        // A symbol with no contract still gets a details entry, but with a null LongName.
        ib.RequestContractDetails(Stock("ZZZZ"), true);
        var completed = new List<string>();
        ib.HistoricalDataCompleted += completed.Add;
        ib.RequestHistoricalData(new WatchListItem { Contract = Stock("MSFT") }, true);
        // Waits for both the history of one symbol and the empty details of the other.
        await Until(() => completed.Contains("MSFT_USD") && MyModel.SymbolDetails.ContainsKey("ZZZZ_USD"));
        Assert.Equal("MICROSOFT CORP", MyModel.SymbolDetails["MSFT_USD"].LongName);
        Assert.Null(MyModel.SymbolDetails["ZZZZ_USD"].LongName);

        // Offline: a client that never connected reads the stored rows back from the server.
        MyModel.LoadSystemWatchListsFromDtoRows([new() { ListName = "T", Symbol = "MSFT", Currency = "USD", SecType = "STK" }]);
        try
        {
            var offline = NewClient();
            // Retried because the rows reach the server asynchronously; each attempt first clears
            // the local copies, so a pass proves the data came from the server.
            await Until(() =>
            {
                MyModel.SymbolBars.TryRemove("MSFT_USD", out _);
                MyModel.SymbolDetails.Clear();
                offline.LoadStoredKlineDataForWatchlistAndPositionList();
                // Blocks on the async load because Until takes a synchronous condition.
                offline.LoadStoredContractDetailsForWatchlistAndPositionListAsync().GetAwaiter().GetResult();
                return MyModel.SymbolBars.TryGetValue("MSFT_USD", out var bars) && bars.Count == 30 && MyModel.SymbolDetails.ContainsKey("MSFT_USD");
            });
            Assert.False(offline.IsConnected);
            Assert.Equal("MICROSOFT CORP", MyModel.SymbolDetails["MSFT_USD"].LongName);
            Assert.Equal(LastClose("MSFT_USD.1day.csv"), MyModel.SymbolColumns["MSFT_USD"].Close);

            // The global series are read from the API too, on a client that is still offline.
            offline.LoadGlobalStoredBarsFromApi();
            Assert.True(MyModel.SymbolBars["RUT_USD"].Count > 0);
        }
        finally
        {
            // Empty rows clear the system watch lists for the other tests.
            MyModel.LoadSystemWatchListsFromDtoRows([]);
        }
    }

    [Fact]
    public async Task PositionsSummaryAndExecutions_LandInTheModel_WithoutDuplicateTrades()
    {
        var ib = await ConnectedClientAsync();
        // A stale position that the refresh must replace; the wait below expects exactly two
        // positions afterwards.
        MyModel.PositionList.Add(new PositionListItem { Contract = Stock("OLD"), QtySum = 1 });
        MyModel.TradeHistories = [];
        var saved = 0;
        ib.TwsTradeHistorySavedFromApi += () => saved++;

        ib.RefreshPositionsFromGateway();
        ib.RequestCashBalanceUsd();
        // Executions are requested twice, so the save event fires twice, yet only one trade may
        // end up in the history.
        ib.RequestTwsApiExecutionsOnly();
        ib.RequestTwsApiExecutionsOnly();
        // Waits for both saves, the refreshed positions and a filled summary together.
        await Until(() => saved == 2 && MyModel.PositionList.Count == 2 && ib.Summary.Count > 0);

        Assert.Equal(new[] { ("AAPL", 20d), ("NVDA", 15d) }, MyModel.PositionList.Select(p => (p.Contract.Symbol!, p.QtySum)));
        Assert.All(MyModel.PositionList, p => Assert.Equal(HistorySource.IbkrTwsApi, p.Source));
        // Summary entries are keyed by account, tag and currency.
        Assert.Equal("22652.44", ib.Summary[("U1234567", "NetLiquidation", "USD")]);
        Assert.Contains(ib.Summary.Keys, k => k.Currency == "EUR");

        var trade = Assert.Single(MyModel.TradeHistories);
        Assert.Equal((TradeType.Buy, 20d, 276.84, HistorySource.IbkrTwsApi), (trade.Type, trade.Quantity, trade.Price, trade.Source));
        // The trade time equals the utility's UTC reading of the gateway's execution time string.
        Assert.Equal(Utility.ParseTwsExecutionTimeToUtc("20261118-10:42:15"), trade.Timestamp);
        // ExecutionRecords is keyed by execution id.
        Assert.Equal("NASDAQ", MyModel.ExecutionRecords["0000e0d5.6735a4e1.01.01"].Exchange);
        Assert.Single(MyModel.SymbolMarkers["AAPL_USD"]);
        MyModel.PositionList.Clear();
        MyModel.TradeHistories = [];
    }

    [Fact]
    public async Task Orders_ReachTheGatewayOnlyWhileAllowOrderPlace()
    {
        var ib = await ConnectedClientAsync();
        var item = new WatchListItem { Contract = Stock("QQQ") };
        try
        {
            // The side and type are passed in mixed case; the gateway reports the action
            // upper-cased as "BUY".
            ib.PlaceLimitOrder(item, 7, 512.5, "Buy", "LMT");
            var order = Assert.Single(await OpenOrdersAsync(ib, "QQQ"), o => o.TotalQuantity == 7);
            Assert.Equal(("BUY", "LMT", 512.5, "Submitted"), (order.Action, order.OrderType, order.LimitPrice, order.Status));

            // With the flag off, both the limit and the market path must stop before reaching the
            // gateway.
            Config.AllowOrderPlace = false;
            ib.PlaceLimitOrder(item, 8, 500, "Sell", "LMT");
            ib.PlaceMarketOrder("QQQ", 9, "Sell");
            // Neither quantity 8 nor quantity 9 may appear among the open orders.
            Assert.DoesNotContain(await OpenOrdersAsync(ib, "QQQ"), o => o.TotalQuantity is 8 or 9);

            Config.AllowOrderPlace = true;
            ib.PlaceMarketOrder("QQQ", 9, "Sell");
            Assert.Contains(await OpenOrdersAsync(ib, "QQQ"), o => o.TotalQuantity == 9 && o.OrderType == "MKT" && o.Action == "SELL");
        }
        finally
        {
            // Config is static, so the flag is restored even when an assertion fails.
            Config.AllowOrderPlace = true;
        }
    }

    [Fact]
    public async Task AutoTrade_OrdersInAndOut_OnlyWhileAutoTradeAndOrderPlaceAreOn_ThenClears()
    {
        var ib = await ConnectedClientAsync();
        // Two system watch-list rows give auto-trade symbols to act on.
        MyModel.LoadSystemWatchListsFromDtoRows(
        [
            new() { Id = 1, ListName = "Auto", Symbol = "SPY", Currency = "USD", SecType = "STK" },
            new() { Id = 2, ListName = "Auto", Symbol = "AMD", Currency = "USD", SecType = "STK" }
        ]);
        // Recreates both columns each round because every run clears their Action.
        void SetActions()
        {
            MyModel.SymbolColumns["SPY_USD"] = new SymbolColumn { Action = "In", SuggestedAmountUsd = 1250, Close = 500 };
            MyModel.SymbolColumns["AMD_USD"] = new SymbolColumn { Action = "Out", SuggestedAmountUsd = -1000, Close = 200 };
        }
        try
        {
            // Auto-trade on with order placing off, and off with it on: both rounds must still
            // clear the actions.
            foreach (var (auto, allow) in new[] { (false, true), (true, false) })
            {
                (Config.AutoTradeEnabled, Config.AllowOrderPlace) = (auto, allow);
                SetActions();
                ib.RunAutoTradeForInOutThenClear();
                Assert.Null(MyModel.SymbolColumns["SPY_USD"].Action);
                Assert.Null(MyModel.SymbolColumns["AMD_USD"].Action);
            }
            Config.AllowOrderPlace = true;
            // Quantity 2.5 is what the later enabled run places (1250 / 500), so its absence shows
            // the blocked rounds sent nothing.
            Assert.DoesNotContain(await OpenOrdersAsync(ib, "SPY"), o => o.TotalQuantity == 2.5m);

            (Config.AutoTradeEnabled, Config.AllowOrderPlace) = (true, true);
            SetActions();
            ib.RunAutoTradeForInOutThenClear();
            Assert.Null(MyModel.SymbolColumns["SPY_USD"].Action);
            // The In row places a buy of 1250 / 500 = 2.5 at the close of 500; the Out row's -1000
            // / 200 gives a sell of 5 at 200.
            Assert.Contains(await OpenOrdersAsync(ib, "SPY"), o => (o.Action, o.TotalQuantity, o.LimitPrice) == ("BUY", 2.5m, 500));
            Assert.Contains(await OpenOrdersAsync(ib, "AMD"), o => (o.Action, o.TotalQuantity, o.LimitPrice) == ("SELL", 5m, 200));
        }
        finally
        {
            (Config.AutoTradeEnabled, Config.AllowOrderPlace) = (false, true);
            MyModel.LoadSystemWatchListsFromDtoRows([]);
        }
    }
}
