namespace LanbeVik.Shared.Contracts;

/// <summary>Operation names for IB bridge requests.</summary>
public static class IbBridgeOperations
{
    /// <summary>
    /// These strings go over the wire as operation names, so changing one breaks the other side.
    /// </summary>
    public const string AccountSummary = "AccountSummary";
    public const string Positions = "Positions";
    public const string Orders = "Orders";
    public const string TradeHistory = "TradeHistory";
    public const string Bars = "Bars";
    public const string ContractDetails = "ContractDetails";

    /// <summary>Place a LMT order.</summary>
    public const string PlaceLimitOrder = "PlaceLimitOrder";

    /// <summary>Place a MKT order.</summary>
    public const string PlaceMarketOrder = "PlaceMarketOrder";
}
