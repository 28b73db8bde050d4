/*
 * Tests the shared trade rules behind the watch list, chart and order dialog: trade markers, IB
 * time and bar-size conversions, marker snapping, per-symbol columns, order suggestions and FX
 * rates. Many of these rules read and write static state (MyModel.TradeHistories, PositionList,
 * SymbolMarkers, SymbolColumns and the GlobalVar rates), so each test first resets what it reads
 * and clears what it leaves behind. The xUnit collection stops these tests from running in
 * parallel with other tests in the same collection.
 */
using System.Globalization;
using BelraRel.Protocols;
using IBApi;
using LanbeVik.Shared.Helper;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.TradeLogic;
using Xunit;

namespace BelraRel.Tests;

/// <summary>The rules the watch list, chart and order dialog rest on.</summary>
[Collection(AppCollection.Name)]
public class TradeRulesTests
{
    /// <summary>
    /// 15:00 UTC keeps the calendar date the same whether it is read in UTC or as Unix seconds.
    /// </summary>
    private static readonly DateTime Day1 = new(2026, 12, 1, 15, 0, 0, DateTimeKind.Utc);

    private static Contract Stock(string symbol) =>
        new() { Symbol = symbol, SecType = "STK", Currency = "USD", Exchange = "SMART" };

    /// <summary>
    /// Row i gets date string 20261201 + i, so five rows cover 1 to 5 December. Open equals close,
    /// high is close + 1, count is 1 and WAP is 0.
    /// </summary>
    private static List<Bar> Bars(params (double Low, double Close, decimal Volume)[] rows) =>
        rows.Select((r, i) => new Bar((20261201 + i).ToString(), r.Close, r.Close + 1, r.Low, r.Close, r.Volume, 1, 0)).ToList();

    [Fact]
    public void Markers_BuyIsGreenUpArrow_SellIsRedDownArrow_KeyedLikeBars()
    {
        // The sell is stored with a negative quantity, -5.
        MyModel.TradeHistories =
        [
            new TradeHistory(Day1, TradeType.Buy, "AAPL", 190, 20, HistorySource.IbkrTwsApi, "USD"),
            new TradeHistory(Day1.AddDays(1), TradeType.Sell, "AAPL", 195, -5, HistorySource.Ibkr, "USD")
        ];

        MyModel.RebuildAllSymbolMarkers();

        // Markers are looked up by the same contract key that bar data uses, and marker times are
        // Unix seconds.
        var markers = MyModel.SymbolMarkers[Stock("AAPL").GetKey()];
        Assert.Equal(("green", "arrowUp", Utility.DateTimeToUnix(Day1)), (markers[0].color, markers[0].shape, markers[0].time));
        Assert.Equal(("red", "arrowDown", 195d), (markers[1].color, markers[1].shape, markers[1].price));

        // A cash pair with no markers of its own yet keeps those of the other pairs in its currency.
        var usdJpy = new CashListItem { Contract = { Symbol = "USD", SecType = "CASH", Currency = "JPY" } };
        // This trade is in another JPY pair. AddMoreCashMarker gives it to the USD/JPY item, and
        // the marker text takes the form side, symbol, quantity.
        MyModel.TradeHistories.Add(new TradeHistory(Day1, TradeType.Buy, "GBPJPY", 200, 1000, HistorySource.IbkrTwsApi, "JPY"));
        Utility.AddMoreCashMarker(usdJpy);
        Assert.Equal("Buy GBPJPY 1000", Assert.Single(MyModel.SymbolMarkers[usdJpy.Contract.GetKey()]).text);
    }

    [Fact]
    public void TimeParsing_TwsExecutionTimes_AndBarTimes()
    {
        var local = new DateTime(2026, 12, 11, 15, 30, 5, DateTimeKind.Unspecified);
        // The zone name in the TWS string is not applied: the wall time is read as this machine's
        // local time and then converted to UTC.
        Assert.Equal(TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.Local),
            Utility.ParseTwsExecutionTimeToUtc("20261211-15:30:05 US/Eastern"));
        // Blank or unparsable input gives DateTime.MinValue rather than an exception.
        Assert.Equal(DateTime.MinValue, Utility.ParseTwsExecutionTimeToUtc(" "));
        Assert.Equal(DateTime.MinValue, Utility.ParseTwsExecutionTimeToUtc("yesterday"));

        var dayStart = new DateTimeOffset(2026, 12, 11, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        // IbTimeToUnix reads three forms: yyyyMMdd as UTC midnight, raw Unix seconds, and
        // "yyyyMMdd  HH:mm:ss" with two spaces, also as UTC.
        Assert.Equal(dayStart, Utility.IbTimeToUnix("20261211"));
        Assert.Equal(dayStart + 3600, Utility.IbTimeToUnix((dayStart + 3600).ToString()));
        Assert.Equal(dayStart + 60, Utility.IbTimeToUnix("20261211  00:01:00"));

        // Daily charts take calendar days, intraday charts Unix seconds, from either form.
        Assert.Equal("2026-12-11", Utility.IbTimeToLightweightChartTime((dayStart + 3600).ToString(), BarSizeType.Day1));
        Assert.Equal(dayStart, Utility.IbTimeToLightweightChartTime("20261211", BarSizeType.Min5));
    }

    [Fact]
    public void MarkerSnapping_MovesMarkersToTheLastBarAtOrBeforeThem()
    {
        const long t0 = 1_765_000_000;
        // The bars are deliberately out of time order: t0+120, t0, t0+60.
        var bars = new List<Bar> { new((t0 + 120).ToString(), 1, 1, 1, 1, 1, 1, 1), new(t0.ToString(), 1, 1, 1, 1, 1, 1, 1), new((t0 + 60).ToString(), 1, 1, 1, 1, 1, 1, 1) };
        var onBar = new ChartMarker { time = t0 + 60, text = "on" };
        var markers = new List<ChartMarker> { onBar, new() { time = t0 + 119, text = "between" }, new() { time = t0 - 5, text = "before" }, new() { time = t0 + 999, text = "after" } };

        var snapped = Utility.SnapMarkersToBarTimes(markers, bars);

        Assert.Same(onBar, snapped[0]);
        // Marker t0+119 moves back to the t0+60 bar, and t0-5, which is before every bar, goes to
        // the earliest bar t0. Marker t0+999 goes to the last bar t0+120, and a marker already on
        // a bar is returned as the same object.
        Assert.Equal(new[] { t0 + 60, t0 + 60, t0, t0 + 120 }, snapped.Select(m => m.time));
        // The input list is left unchanged, so any marker that moves is a copy.
        Assert.Equal(t0 + 999, markers[3].time);

        var payload = Utility.ToLightweightMarkerPayloads(snapped, bars, BarSizeType.Day1);
        // On a daily chart the payload time is a date string, not seconds.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(t0).UtcDateTime.ToString("yyyy-MM-dd"), payload[2]["time"]);
    }

    [Fact]
    public void BarSizeAndDurationConversions()
    {
        Assert.Equal("1 day", Utility.ToBarSizeString(BarSizeType.Day1));
        Assert.Equal("5 mins", Utility.ToBarSizeString(BarSizeType.Min5));
        Assert.Equal("1W", Utility.ToBarSizeString(BarSizeType.Week1));
        Assert.Equal("10 M", Utility.ToDurationString(10, DurationUnit.M));
        Assert.Equal(3600, Utility.BarSizeToSeconds(BarSizeType.Hour1));

        // The values set here are overwritten by each call.
        int num = 0;
        var unit = DurationUnit.Y;
        Assert.True(Utility.BarSizeToDuration(100, BarSizeType.Min5, ref num, ref unit));
        // 100 five-minute bars are only 30000 seconds, yet the requested span comes out as 86400
        // seconds.
        Assert.Equal((86400, DurationUnit.S), (num, unit));
        Assert.True(Utility.BarSizeToDuration(100, BarSizeType.Hour1, ref num, ref unit));
        Assert.Equal((360000, DurationUnit.S), (num, unit));
        Assert.True(Utility.BarSizeToDuration(10, BarSizeType.Week1, ref num, ref unit));
        // 10 weekly bars are requested as 70 days.
        Assert.Equal((70, DurationUnit.D), (num, unit));
    }

    [Fact]
    public void Columns_WithAPosition_SuggestTrimmingAfterARise()
    {
        var key = Stock("AAPL").GetKey();
        // Drop the cached column and old markers so CalcColumns works only from the inputs set
        // here.
        MyModel.SymbolColumns.TryRemove(key, out _);
        MyModel.PositionList.Clear();
        MyModel.PositionList.Add(new PositionListItem { Contract = Stock("AAPL"), QtySum = 20, Source = HistorySource.IbkrTwsApi });
        MyModel.TradeHistories = [new TradeHistory(Day1, TradeType.Buy, "AAPL", 100, 20, HistorySource.IbkrTwsApi, "USD")];
        MyModel.SymbolMarkers.Clear();

        var c = Calculation.CalcColumns(key, Bars((99, 100, 10), (101, 102, 10), (103, 104, 10), (107, 108, 10), (109, 110, 10)));

        // A holding of 20 bought at 100 has an initial 2000 USD and a current 20 × 110 = 2200 USD,
        // 10 % above the buy. The suggested -2200 sells the whole holding, so Action is Out.
        Assert.Equal((110d, 20d), (c.Close, c.Position));
        Assert.Equal(10, c.DiffLast, 6);
        Assert.Equal(10, c.DiffFirst, 6);
        Assert.Equal(2000, c.InitAmountUsd, 6);
        Assert.Equal(2200, c.CurrentAmountUsd, 6);
        Assert.Equal(-2000, c.Profit, 6);
        Assert.Equal(-2200, c.SuggestedAmountUsd, 6);
        Assert.Equal(ActionStatus.Out.ToString(), c.Action);
        // The position list is shared state and must be empty for the other tests.
        MyModel.PositionList.Clear();
    }

    [Fact]
    public void Columns_WithoutAPosition_SignalInOnRisingVolumeNearTheLow()
    {
        var key = Stock("AMD").GetKey();
        MyModel.SymbolColumns.TryRemove(key, out _);
        MyModel.PositionList.Clear();
        // A position whose ticker only starts the symbol's is another instrument.
        MyModel.PositionList.Add(new PositionListItem { Contract = Stock("AM"), QtySum = 5 });

        var c = Calculation.CalcColumns(key, Bars((109, 110, 1), (107, 108, 1), (103, 104, 9), (101, 102, 9), (99, 100, 9)));
        MyModel.PositionList.Clear();

        Assert.Equal(100, c.VolpD1, 6);
        // The highs run up to 111 and the lows down to 99, a range of 12. The last close of 100 is
        // 1 above the low, giving 1/12 × 100.
        Assert.Equal(100.0 / 12, c.HighLowD1, 6);
        Assert.Equal(ActionStatus.In.ToString(), c.Action);
        Assert.Equal(0, c.SuggestedAmountUsd);
    }

    [Fact]
    public void OrderDialog_SuggestedQuantitySignPicksTheSide()
    {
        // Up 10 % from the first buy: the ideal amount drops to nothing, so the whole holding sells.
        var sell = NewPositionOperationLogic.ComputeSuggestedQuantityFromInputs(2000, 10, 2200, 1, 110);
        // The ideal amount of 0 minus the 2200 held is -2200, and -2200 × 1 / 110 = -20 shares.
        Assert.Equal(-20, sell, 6);
        Assert.Equal("Sell", NewPositionOperationLogic.SuggestedQuantityToAction(sell));

        // Down 10 %: the ideal amount doubles to 4000 while 1800 is held, priced in EUR at 0.8 per USD.
        var buy = NewPositionOperationLogic.ComputeSuggestedQuantityFromInputs(2000, -10, 1800, 0.8, 90);
        // 4000 - 1800 = 2200 USD, converted at 0.8 EUR per USD and divided by the price of 90.
        Assert.Equal(2200 * 0.8 / 90, buy, 6);
        Assert.Equal("Buy", NewPositionOperationLogic.SuggestedQuantityToAction(buy));
        // A zero quantity maps to Buy.
        Assert.Equal("Buy", NewPositionOperationLogic.SuggestedQuantityToAction(0));
    }

    [Fact]
    public void FxRates_InvertXxxUsdQuotes_AndDefaultToOne()
    {
        GlobalVar.EURUSD = new SymbolColumn { Close = 1.25 };
        GlobalVar.USDJPY = new SymbolColumn { Close = 150 };
        try
        {
            // EURUSD is quoted in USD per EUR, so the EUR rate is 1 / 1.25 = 0.8. USDJPY 150 is
            // used as given, and a currency with no quote gives 1.
            Assert.Equal(0.8, Utility.GetFxRate("EUR"), 6);
            Assert.Equal(150, Utility.GetFxRate("JPY"));
            Assert.Equal(1, Utility.GetFxRate("TWD"));
            Assert.Equal(100, Calculation.CalcAmountUsd(10, 8, 0.8, new Contract { Currency = "EUR" }), 6);
            // The first amount is 10 × 8 / 0.8 = 100. For an LSE contract the expected 20 is 10 ×
            // 200 divided by 100.
            Assert.Equal(20, Calculation.CalcAmountUsd(10, 200, 1, new Contract { Exchange = "LSE" }), 6);
        }
        finally
        {
            // The rates are static, so they are reset even if an assertion fails.
            GlobalVar.EURUSD = null!;
            GlobalVar.USDJPY = null!;
        }
    }
}
