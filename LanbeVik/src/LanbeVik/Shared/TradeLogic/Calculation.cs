/*
 * Computes each symbol's chart columns from its bars and the shared model state, meaning
 * positions, trade history and chart markers, plus the USD sizing helpers used by both position
 * paths. CalcColumns fills price and volume statistics first. When no position matches the symbol
 * it hands off to NewPositionOperationLogic. Otherwise it derives trade-based returns and amounts
 * before calling ExistingPositionOperationLogic. Amounts are converted to USD through
 * CalcAmountUsd, and the cash-level helpers average the four index HighLowD1 values held in
 * GlobalVar.
 */
using BelraRel.Protocols;
using IBApi;
using Contract = IBApi.Contract;
using LanbeVik.Shared.Helper;

namespace LanbeVik.Shared.TradeLogic {
    public static class Calculation {
        /// <summary>
        /// 依 K 棒與目前倉位計算圖上欄位。
        /// </summary>
        public static SymbolColumn CalcColumns(string symbol, List<Bar>? bars) {
            LogTool.LogMethodEntry();
            // A cached column from MyModel.SymbolColumns is mutated in place, so values such as
            // InitAmountUsd and Action carry over between calls. A new column is not added to the
            // dictionary here.
            SymbolColumn columns = LanbeVik.Shared.Model.MyModel.SymbolColumns.ContainsKey(symbol) ? LanbeVik.Shared.Model.MyModel.SymbolColumns[symbol] : new SymbolColumn();
            if (bars == null || bars.Count == 0) return columns;

            // This averages the three largest volumes across all bars, because Order sorts
            // ascending. For volumes 50,10,20,30 that gives (20+30+50)/3 = 33.33. Fewer than three
            // bars averages what exists.
            decimal averageVolume = bars.Select(item => item.Volume).Order().TakeLast(3).Average();
            double highest = bars.Max(item => item.High);
            double lowest = bars.Min(item => item.Low);
            Bar lastBar = bars.Last();
            columns.Symbol = symbol;
            columns.Close = lastBar.Close;
            // VolAvD3 averages the last three bars, and VolpD1 is that as a percent of the
            // top-three average. With 50,10,20,30, VolAvD3 = 20 and VolpD1 = 60.
            columns.VolAvD3 = (double)bars.TakeLast(3).Select(item => item.Volume).Average();
            columns.VolpD1 = averageVolume > 0 ? columns.VolAvD3 * 100 / (double)averageVolume : 0;
            // This is where the last close sits in the full high–low range, from 0 to 100. For
            // example, low 80, high 120 and close 110 give 75. A flat range gives 0.
            columns.HighLowD1 = highest > lowest ? (bars.Last().Close - lowest) * 100 / (highest - lowest) : 0;

            // This is the same match rule as FindPositionForBarSymbol.
            PositionListItem? positionItem = LanbeVik.Shared.Model.MyModel.PositionList.FirstOrDefault(item => symbol == item.Contract.GetKey() || symbol == item.Contract.Symbol + item.Contract.Currency);
            if (positionItem == null) {
                NewPositionOperationLogic.CheckInOutAction(ref columns);
                return columns;
            }

            List<TradeHistory> allTradeHistories = LanbeVik.Shared.Model.MyModel.TradeHistories.ToList();
            columns.Position = positionItem?.QtySum ?? 0;
            // Profit is the sum of -quantity × price over the symbol's trades, so buys count
            // negative and sells positive, with no FX conversion. Trades match on Symbol alone,
            // ignoring currency.
            columns.Profit = allTradeHistories.Where(t => t.Symbol == positionItem.Contract.Symbol).Sum(t => -t.Quantity * t.Price);

            List<TradeHistory> symbolMatchTrade = allTradeHistories.Where(item => item.Symbol == positionItem.Contract.Symbol).ToList();
            // LastOrDefault takes the last trade in list order as the most recent.
            TradeHistory? lastTrade = symbolMatchTrade.LastOrDefault();

            double fxRate = LanbeVik.Shared.Services.Utility.GetFxRate(positionItem.Contract.Currency);
            TradeHistory? firstTrade = null;
            double startPosition = columns.Position;
            // Walks backwards from the current quantity, undoing one trade at a time. The first
            // trade whose removal leaves under 100 USD starts the current holding. Example:
            // holding 30 and trades +10 then +20 at close 5 with fxRate 1; undoing +20 leaves 10 ×
            // 5 = 50, so the +20 trade is chosen.
            for (int index = symbolMatchTrade.Count - 1; index >= 0; index--) {
                TradeHistory trade = symbolMatchTrade.ElementAt(index);
                startPosition -= trade.Quantity;
                if (CalcAmountUsd(startPosition, columns.Close, fxRate, positionItem.Contract) < 100) {
                    firstTrade = trade;
                    break;
                }
            }

            if (firstTrade != null) {
                ChartMarker? startMarker = LanbeVik.Shared.Model.MyModel.SymbolMarkers.ContainsKey(symbol)
                    ? LanbeVik.Shared.Model.MyModel.SymbolMarkers[symbol].FirstOrDefault(item => item.time == LanbeVik.Shared.Services.Utility.DateTimeToUnix(firstTrade.Timestamp))
                    : null;
                // This recolours the shared chart marker whose time equals that trade's timestamp.
                if (startMarker != null) startMarker.color = "black";
                // The initial amount is set only once, while it is still 0, using the starting
                // trade's own quantity and price.
                if (columns.InitAmountUsd == 0) columns.InitAmountUsd = CalcAmountUsd(firstTrade.Quantity, firstTrade.Price, fxRate, positionItem.Contract);
                // This is the percent move of the last close from the starting trade's price; for
                // example 100 to 110 gives 10.
                columns.DiffFirst = (lastBar.Close - firstTrade.Price) * 100 / firstTrade.Price;
            }

            if (lastTrade != null) {
                columns.DiffLast = (lastBar.Close - lastTrade.Price) * 100 / lastTrade.Price;
            }
            columns.CurrentAmountUsd = CalcAmountUsd(positionItem.QtySum, columns.Close, fxRate, positionItem.Contract);
            double idealAmountUsd = CalcIdealAmountUsd(columns.InitAmountUsd, columns.DiffFirst);
            columns.SuggestedAmountUsd = CalcSuggestedAmountUsd(idealAmountUsd, columns.CurrentAmountUsd);

            // Because the column object is reused, an Action set on an earlier call stops this
            // check from running again.
            if (string.IsNullOrEmpty(columns.Action)) ExistingPositionOperationLogic.CheckInOutAction(ref columns);
            return columns;
        }

        public static double CalcGlobalHighLow() {
            LogTool.LogMethodEntry();
            return (GlobalVar.DOW.HighLowD1 +
                    GlobalVar.NQX.HighLowD1 +
                    GlobalVar.SPX.HighLowD1 +
                    GlobalVar.RUT.HighLowD1) / 4;
        }
        public static double CalcIdealCashLevel() {
            LogTool.LogMethodEntry();
            double globalHighLow = CalcGlobalHighLow();
            // Below 50 the result is 1. From 50 to under 99 it falls linearly, so 70 gives 0.8. At
            // 99 or more it is fixed at 0.5.
            if (globalHighLow >= 99) return 0.5;
            if (globalHighLow < 50) return 1;
            return 1 - (globalHighLow - 50) / 100;
        }

        public static double CalcIdealAmountUsd(double initAmountUsd, double diffFirst) {
            LogTool.LogMethodEntry();
            // For example, init 1000 with diffFirst 5 gives 500, -10 gives 2000 and 10 gives 0.
            // Above 10 the result turns negative.
            return initAmountUsd * (1 - diffFirst / 10);
        }

        public static double CalcAmountUsd(double quantity, double close, double fxRate, Contract contract) {
            LogTool.LogMethodEntry();
            // double.Parse uses the current culture and throws on a non-numeric multiplier.
            double multiplier = string.IsNullOrEmpty(contract.Multiplier) ? 1 : double.Parse(contract.Multiplier);
            // Dividing by fxRate treats it as units of the contract currency per USD.
            double amountUsd = (quantity * close / fxRate) * multiplier;
            // LSE prices are treated as pence, so the amount is divided by 100.
            if (contract.Exchange == "LSE") amountUsd /= 100;
            return amountUsd;
        }

        public static double CalcSuggestedAmountUsd(double idealAmountUsd, double currentAmountUsd) {
            LogTool.LogMethodEntry();
            // A positive result means add to the holding, and a negative result means reduce it.
            return idealAmountUsd - currentAmountUsd;
        }
    }
}
