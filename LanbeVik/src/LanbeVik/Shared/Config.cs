/*
 * Central settings for the app: test mode, order placement and auto-trade switches, the
 * trade-history source, IB Gateway socket and startup details, Flex credentials, and timing
 * intervals. Const values are fixed at compile time. The static properties and the IbGatewayPath
 * field can be reassigned at runtime, and every reader in the process sees the change.
 */
namespace LanbeVik.Shared
{
    internal class Config
    {
        // 正式模式
        public const bool IsTesting = false;

        public const string StaticFileBase = "_content/LanbeVik.Shared";

        public static bool AllowOrderPlace { get; set; } = true;

        public const TradeHistoryInterfaceType TradeHistoryInterface = TradeHistoryInterfaceType.TwsApi;
        public static bool AutoTradeEnabled { get; set; } = false;

        // UserScript 真正下單（BUY/SELL）功能開關
        public const bool Features_UserScript = false;

        /// <summary>IB Gateway API（API -> Settings Socket port）</summary>
        public const string IbGatewayHost = "127.0.0.1";
        public const int IbGatewayPort = 4001;
        /// <summary>
        /// Time limit, in seconds, for the gateway to start.
        /// </summary>
        public const int IbGatewayStartTimeoutSeconds = 90;
        /// <summary>
        /// A plain static field, not readonly, so any code can overwrite the executable path.
        /// </summary>
        public static string IbGatewayPath = @"C:/Jts/ibgateway/1036/ibgateway.exe";

        public static string FlexToken { get; set; } = "YOUR_FLEX_TOKEN";
        public static string FlexQueryId { get; set; } = "YOUR_FLEX_QUERY_ID";

        // Kline 重新整理間隔（秒）
        public const int KLineRefreshSeconds = 120;

        public const int AutoTradeIdleSeconds = 10;
    }
}
