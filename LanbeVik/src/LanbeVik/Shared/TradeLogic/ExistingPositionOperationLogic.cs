/*
 * Holds the entry and exit rule for symbols already held, plus helpers that locate a position in
 * MyModel.PositionList. The string constants only record the matching rules in text.
 * CheckInOutAction compares the last close against the last trade price in DiffLast. It marks Out
 * above +5% and In below -5%, and otherwise leaves Action unchanged.
 */
using BelraRel.Protocols;
using Contract = IBApi.Contract;
using LanbeVik.Shared.Helper;

namespace LanbeVik.Shared.TradeLogic {
    /// <summary>
    /// 已持有倉位時的進出場邏輯。
    /// </summary>
    public static class ExistingPositionOperationLogic {
        public const string MatchRuleChartColumns =
            "Calculation.CalcColumns: symbol == position.Contract.GetKey() || symbol == position.Contract.Symbol + position.Contract.Currency";

        public const string MatchRuleOrderDialog =
            "Chart.OpenOrderDialog: Selected.Contract.Symbol == position.Contract.Symbol";

        public const string IbRefreshEntryPoint =
            "IBClient.ReqPositionsWithInMemoryReplace → 呼叫 reqPositions 前 Clear PositionList，position 回呼逐筆 Add";

        /// <summary>
        /// The in threshold is negative, so it is compared as -GridInPercent, which is 5.
        /// </summary>
        public const int GridInPercent = -5;
        public const int GridOutPercent = 5;

        public static double GetCurrentQuantityForSelectedContract(Contract contract) {
            LogTool.LogMethodEntry();
            // This matches on Symbol alone, so when one symbol is held in two currencies the first
            // listed position wins.
            return LanbeVik.Shared.Model.MyModel.PositionList.FirstOrDefault(p => p.Contract.Symbol == contract.Symbol)?.QtySum ?? 0;
        }

        public static PositionListItem? FindPositionForBarSymbol(string barSymbolKey) {
            LogTool.LogMethodEntry();
            return LanbeVik.Shared.Model.MyModel.PositionList.FirstOrDefault(p =>
                barSymbolKey == p.Contract.GetKey() || barSymbolKey == p.Contract.Symbol + p.Contract.Currency);
        }

        public static void CheckInOutAction(ref BelraRel.Protocols.SymbolColumn columns) {
            LogTool.LogMethodEntry();

            // Example: DiffLast 6 gives OutScore 6, which is above 5, so Out. DiffLast -7 gives
            // InScore 7, so In. Exactly ±5 sets nothing.
            columns.OutScore = columns.DiffLast;
            columns.InScore = -columns.DiffLast;
            if (columns.OutScore > GridOutPercent) {
                columns.Action = ActionStatus.Out.ToString();
                return;
            }
            if (columns.InScore > -GridInPercent) {
                columns.Action = ActionStatus.In.ToString();
            }
        }
    }
}
