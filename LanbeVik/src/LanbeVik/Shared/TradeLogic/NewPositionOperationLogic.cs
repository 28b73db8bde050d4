/*
 * Holds the sizing helpers and the entry rule for symbols not yet held. The Compute methods
 * delegate to Calculation so both position paths share one formula for ideal and suggested
 * amounts. CheckInOutAction marks In when volume strength outweighs the position in the high–low
 * range by more than 30 points.
 */
using BelraRel.Protocols;

namespace LanbeVik.Shared.TradeLogic {
    /// <summary>
    /// 尚未持有倉位時的進場邏輯與建議數量計算。
    /// </summary>
    public static class NewPositionOperationLogic {
        public static double ComputeIdealAmountUsd(double initAmountUsd, double diffFirst) =>
            Calculation.CalcIdealAmountUsd(initAmountUsd, diffFirst);

        public static double ComputeSuggestedAmountUsd(double idealAmountUsd, double currentAmountUsd) =>
            Calculation.CalcSuggestedAmountUsd(idealAmountUsd, currentAmountUsd);

        public static double ComputeSuggestedQuantity(double suggestedAmountInInstrumentCurrency, double price) =>
            price > 0 ? suggestedAmountInInstrumentCurrency / price : 0;

        public static double ComputeSuggestedQuantityFromInputs(double initAmountUsd, double diffFirst, double currentAmountUsd, double fxRate, double price) {
            LogTool.LogMethodEntry();
            double idealAmountUsd = ComputeIdealAmountUsd(initAmountUsd, diffFirst);
            double suggestedAmountUsd = ComputeSuggestedAmountUsd(idealAmountUsd, currentAmountUsd);
            // Multiplying by fxRate turns USD back into instrument currency, with no multiplier or
            // LSE adjustment. Example: init 1000, diffFirst 0, current 400, fxRate 1 and price 20
            // give 1000, then 600, then 30.
            return ComputeSuggestedQuantity(suggestedAmountUsd * fxRate, price);
        }

        public static string SuggestedQuantityToAction(double suggestedQuantity) =>
            suggestedQuantity >= 0 ? "Buy" : "Sell";

        public static void CheckInOutAction(ref SymbolColumn columns) {
            LogTool.LogMethodEntry();
            if (!string.IsNullOrEmpty(columns.Action)) return;

            // Example: VolpD1 120 and HighLowD1 60 give an InScore of 60, which exceeds 30, so In.
            columns.InScore = columns.VolpD1 - columns.HighLowD1;
            if (columns.InScore > 30) columns.Action = ActionStatus.In.ToString();
        }
    }
}
