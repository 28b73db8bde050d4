/*
 * Serializable bundle of one user's stored trading data, made of plain lists of item DTOs. Each
 * item carries the fields of the matching Ef entity rows, without their ids and user ids.
 * Enum-like fields travel as ints. Every list starts empty, so a category with no data serializes
 * as an empty list rather than null.
 */
namespace LanbeVik.Shared.Contracts
{
    /// <summary>
    /// Per-user trading-app ledger: trades, positions, account summaries and symbol initial amounts.
    /// </summary>
    public class UserDataBundleDto
    {
        public List<StoredTradeHistoryItemDto> Trades { get; set; } = new();
        public List<StoredPositionItemDto> Positions { get; set; } = new();
        public List<StoredAccountSummaryItemDto> Summaries { get; set; } = new();
        public List<StoredSymbolInitAmountItemDto> SymbolInitAmounts { get; set; } = new();
    }

    /// <summary>
    /// Mirrors EfTradeHistory without UserId; Type and Source are the enums' int values.
    /// </summary>
    public class StoredTradeHistoryItemDto
    {
        public DateTime TimestampUtc { get; set; }
        public int Type { get; set; }
        public string Symbol { get; set; } = "";
        public double Price { get; set; }
        public double Quantity { get; set; }
        public int Source { get; set; }
        public string Currency { get; set; } = "";
    }

    /// <summary>
    /// Mirrors EfPosition without UserId.
    /// </summary>
    public class StoredPositionItemDto
    {
        public string? Account { get; set; }
        public string Symbol { get; set; } = "";
        public string? SecType { get; set; }
        public string? Currency { get; set; }
        public string? Exchange { get; set; }
        public string? PrimaryExch { get; set; }
        public int ConId { get; set; }
        /// <summary>
        /// QtySum is a double, so fractional quantities pass through unchanged.
        /// </summary>
        public double QtySum { get; set; }
        public int Source { get; set; }
    }

    /// <summary>
    /// Account, Tag and Currency form the unique key of EfAccountSummary once the user is removed,
    /// so each combination appears once per user.
    /// </summary>
    public class StoredAccountSummaryItemDto
    {
        public string Account { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Currency { get; set; } = "";
        /// <summary>
        /// Value may be null, matching the nullable value column of the stored row.
        /// </summary>
        public string? Value { get; set; }
    }

    /// <summary>
    /// Storage keeps at most one row per user and SymbolKey through a unique index, so a bundle
    /// holds each key at most once per user.
    /// </summary>
    public class StoredSymbolInitAmountItemDto
    {
        public string SymbolKey { get; set; } = "";
        public double InitAmountUsd { get; set; }
    }
}
