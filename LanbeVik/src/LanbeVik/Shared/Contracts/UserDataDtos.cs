/*
 * Wire payloads exchanged with the IB bridge. They cover the snapshot sections (account summary
 * rows, net position rows, and orders and trade histories kept as nested JSON strings) and the
 * request payloads for the Bars, ContractDetails, PlaceLimitOrder and PlaceMarketOrder operations.
 * The payload classes repeat the contract fields (symbol, security type, exchange, currency and
 * primary exchange), so each is a self-contained body for the payloadJson argument of a bridge
 * request.
 */
using BelraRel.Protocols;

namespace LanbeVik.Shared.Contracts
{
    #region IBridgeHostDataDto
    /// <summary>Account summary snapshot.</summary>
    public sealed class IbBridgeAccountSummaryWireDto
    {
        public List<IbBridgeAccountSummaryRowDto> Rows { get; set; } = new();
    }

    public sealed class IbBridgeAccountSummaryRowDto
    {
        public string Account { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Currency { get; set; } = "";
        /// <summary>
        /// Unlike StoredAccountSummaryItemDto, Value here is non-nullable and defaults to an empty
        /// string.
        /// </summary>
        public string Value { get; set; } = "";
    }

    /// <summary>One net-position row from IB.</summary>
    public sealed class IbBridgePositionRowDto
    {
        public string Symbol { get; set; } = "";
        public string SecType { get; set; } = "";
        public string? Exchange { get; set; }
        public string? Currency { get; set; }
        public string? PrimaryExch { get; set; }
        public int ConId { get; set; }
        public double QtySum { get; set; }
        /// <summary>
        /// Source is a plain int, carried the same way in the stored position DTO and the position
        /// entity.
        /// </summary>
        public int Source { get; set; }
    }

    /// <summary>Payload for one full snapshot: accounts, positions, orders and trade histories.</summary>
    public sealed class IbBridgeFullSnapshotDto
    {
        /// <summary>
        /// Every section is nullable, so a snapshot may carry any subset of the four parts.
        /// </summary>
        public IbBridgeAccountSummaryWireDto? Account { get; set; }
        public List<IbBridgePositionRowDto>? Positions { get; set; }

        /// <summary>
        /// Orders and trade histories stay as raw JSON strings, so they have to be parsed in a
        /// second step by whoever consumes the snapshot.
        /// </summary>
        public string? OrdersJson { get; set; }

        public string? TradeHistoriesJson { get; set; }
    }
    #endregion IBridgeHostDataDto

    #region IbBridgeRequestPayloadDto
    /// <summary>Payload of the Bars operation: the contract, its key and the series wanted.</summary>
    public sealed class IbBridgeBarsPayloadDto
    {
        /// <summary>
        /// ContractKey names the stored series, matching EfBar.ContractKey, where it is unique
        /// together with BarSize and TimeUnix.
        /// </summary>
        public string ContractKey { get; set; } = "";
        public string Symbol { get; set; } = "";
        public string? SecType { get; set; }
        public string? Exchange { get; set; }
        public string? Currency { get; set; }
        public string? PrimaryExch { get; set; }
        /// <summary>A BarSizeType name, such as Day1.</summary>
        public string? BarSize { get; set; }
        /// <summary>
        /// DurationNum is the count of DurationUnit units of history requested.
        /// </summary>
        public int DurationNum { get; set; }
        /// <summary>A DurationUnit name, such as M.</summary>
        public string? DurationUnit { get; set; }
    }

    /// <summary>Payload of the ContractDetails operation.</summary>
    public sealed class IbBridgeContractDetailsPayloadDto
    {
        /// <summary>
        /// ContractKey is the unique key of the ContractDetails table, so it decides which stored
        /// row the result belongs to.
        /// </summary>
        public string ContractKey { get; set; } = "";
        public string Symbol { get; set; } = "";
        public string? SecType { get; set; }
        public string? Exchange { get; set; }
        public string? Currency { get; set; }
        public string? PrimaryExch { get; set; }
    }

    /// <summary>Payload of the PlaceLimitOrder operation.</summary>
    public sealed class IbBridgePlaceLimitOrderPayloadDto
    {
        public string Symbol { get; set; } = "";
        public string? SecType { get; set; }
        public string? Exchange { get; set; }
        public string? Currency { get; set; }
        public string? PrimaryExch { get; set; }
        /// <summary>
        /// Quantity is a double, so fractional sizes are passed as given.
        /// </summary>
        public double Quantity { get; set; }
        public double LimitPrice { get; set; }
        /// <summary>Buy or Sell.</summary>
        public string Action { get; set; } = "";
        /// <summary>
        /// OrderType defaults to LMT, the order type named by this payload's operation.
        /// </summary>
        public string OrderType { get; set; } = "LMT";
    }

    /// <summary>Payload of the PlaceMarketOrder operation.</summary>
    public sealed class IbBridgePlaceMarketOrderPayloadDto
    {
        /// <summary>
        /// Carries only symbol, quantity and action; unlike the limit payload, it has no security
        /// type, exchange or currency fields.
        /// </summary>
        public string Symbol { get; set; } = "";
        public double Quantity { get; set; }
        /// <summary>Buy or Sell.</summary>
        public string Action { get; set; } = "";
    }
    #endregion IbBridgeRequestPayloadDto
}
