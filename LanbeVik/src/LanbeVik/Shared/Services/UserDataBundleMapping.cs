/*
 * Copies a persisted UserDataBundleDto into the in-memory MyModel collections and the IBClient
 * account summary, and builds the same DTO back from them. ApplyBundleToModel replaces trades,
 * positions and summaries outright but merges symbol initial amounts into the existing columns.
 * BuildBundleFromModel is its reverse: it casts enums to ints and writes only positive initial
 * amounts. Both work on the static MyModel state and on ibClient.Summary, which is keyed by the
 * (account, tag, currency) tuple.
 */
using System;
using System.Linq;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Model;
using BelraRel.Protocols;
using IBApi;

namespace LanbeVik.Shared.Services
{
    /// <summary>在 UI 线程将 <see cref="UserDataBundleDto"/> 填入内存模型（认证完成、路由已就位后调用）。</summary>
    public static class UserDataBundleMapping
    {
        /// <summary>
        /// 将磁盘/数据库 bundle 填入内存模型。须在 <b>UI 线程</b> 调用：先清空现有集合，再逐条填入。
        /// </summary>
        public static void ApplyBundleToModel(UserDataBundleDto bundle, IBClient ibClient)
        {
            LogTool.LogMethodEntry();
            // Trades are loaded in full before RebuildAllSymbolMarkers, so the markers are rebuilt
            // from the new history rather than the old one.
            MyModel.TradeHistories.Clear();
            foreach (var t in bundle.Trades)
            {
                // The int-to-enum casts here mirror the enum-to-int casts in BuildBundleFromModel,
                // so stored values must keep the same enum numbering.
                MyModel.TradeHistories.Add(new TradeHistory(
                    Utility.NormalizeTradeTimestampUtc(t.TimestampUtc),
                    (TradeType)t.Type,
                    t.Symbol,
                    t.Price,
                    t.Quantity,
                    (HistorySource)t.Source,
                    t.Currency));
            }

            MyModel.RebuildAllSymbolMarkers();

            MyModel.PositionList.Clear();
            foreach (var p in bundle.Positions)
            {
                // A missing SecType or Currency falls back to STK and USD, and a missing Exchange
                // falls back to an empty string.
                var contract = new Contract
                {
                    Symbol = p.Symbol,
                    SecType = p.SecType ?? "STK",
                    Currency = p.Currency ?? "USD",
                    Exchange = p.Exchange ?? "",
                    PrimaryExch = p.PrimaryExch,
                    ConId = p.ConId
                };
                MyModel.PositionList.Add(new PositionListItem
                {
                    Contract = contract,
                    QtySum = p.QtySum,
                    Source = (HistorySource)p.Source
                });
            }

            ibClient.Summary.Clear();
            foreach (var s in bundle.Summaries)
                ibClient.Summary[(s.Account, s.Tag, s.Currency)] = s.Value ?? "";

            // SymbolColumns is not cleared, so columns absent from the bundle keep their previous
            // InitAmountUsd; a key with no column gets a new one.
            foreach (var it in bundle.SymbolInitAmounts)
            {
                if (!MyModel.SymbolColumns.TryGetValue(it.SymbolKey, out var col))
                {
                    col = new SymbolColumn { Symbol = it.SymbolKey };
                    MyModel.SymbolColumns[it.SymbolKey] = col;
                }

                col.InitAmountUsd = it.InitAmountUsd;
            }
        }

        public static UserDataBundleDto BuildBundleFromModel(IBClient ibClient)
        {
            LogTool.LogMethodEntry();
            var trades = MyModel.TradeHistories.Select(t => new StoredTradeHistoryItemDto
            {
                TimestampUtc = Utility.NormalizeTradeTimestampUtc(t.Timestamp),
                Type = (int)t.Type,
                Symbol = t.Symbol ?? "",
                Price = t.Price,
                Quantity = t.Quantity,
                Source = (int)t.Source,
                Currency = t.Currency ?? ""
            }).ToList();

            var positions = MyModel.PositionList.Select(p => new StoredPositionItemDto
            {
                Account = null,
                Symbol = p.Contract?.Symbol ?? p.Symbol ?? "",
                SecType = p.Contract?.SecType,
                Currency = p.Contract?.Currency,
                Exchange = p.Contract?.Exchange,
                PrimaryExch = p.Contract?.PrimaryExch,
                ConId = p.Contract?.ConId ?? 0,
                QtySum = p.QtySum,
                Source = (int)p.Source
            }).ToList();

            var summaries = ibClient.Summary.Select(kv => new StoredAccountSummaryItemDto
            {
                Account = kv.Key.Item1,
                Tag = kv.Key.Item2,
                Currency = kv.Key.Item3,
                Value = kv.Value
            }).ToList();

            var initRows = MyModel.SymbolColumns
                .Where(kv => kv.Value.InitAmountUsd > 0)
                .Select(kv => new StoredSymbolInitAmountItemDto { SymbolKey = kv.Key, InitAmountUsd = kv.Value.InitAmountUsd })
                .ToList();

            return new UserDataBundleDto
            {
                Trades = trades,
                Positions = positions,
                Summaries = summaries,
                SymbolInitAmounts = initRows
            };
        }
    }
}
