/*
 * Internal choice between two trade history interfaces: TwsApi and ClientPortal.
 */
namespace LanbeVik.Shared
{
    internal enum TradeHistoryInterfaceType
    {
        TwsApi,
        ClientPortal
    }
}
