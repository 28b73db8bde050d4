/*
 * Plain data models for a trading app: a starting USD amount, chart markers, trade history
 * entries, list items that wrap an IB API Contract, and a table of per-symbol statistics. The list
 * items share a base class that holds one Contract and derives Symbol from it. Subclasses change
 * either how the symbol string is formed or how a missing contract is built. In SymbolColumn every
 * property except InitAmountUsd carries Newtonsoft's JsonIgnore, so JSON output holds only that
 * value.
 */
using LanbeVik.Shared.Helper;
using Newtonsoft.Json;
using System;

namespace BelraRel.Protocols
{
    public class Constant
    {
        public const double INIT_AMOUNT_USD = 1400;
    }


    /// <summary>
    /// Property names are lowercase, so default serialization writes lowercase keys exactly as
    /// spelled here.
    /// </summary>
    public class ChartMarker
    {
        public long time { get; set; }
        public double price { get; set; }

        public string position { get; set; }

        public string color { get; set; }

        public string shape { get; set; }

        public string text { get; set; }

        public string symbol { get; set; }
    }


    public class TradeHistory
    {
        public DateTime Timestamp { get; set; }     // 成交時間
        public TradeType Type { get; set; }        // 買/賣/持有
        public string Symbol { get; set; }        // 股票代碼

        public double Price { get; set; }         // 成交價
        public double Quantity { get; set; }     // 數量

        public HistorySource Source { get; set; }      // 成交來源
        public string Currency { get; set; }      // 幣別

        /// <summary>
        /// Unlike the other constructor, this one leaves Symbol and Currency null and writes no
        /// entry log.
        /// </summary>
        public TradeHistory() { }   // ✅ 必須有無參數建構子！

        /// <summary>
        /// Null symbol and currency become empty strings. Price and quantity are stored as given,
        /// with no range or sign check.
        /// </summary>
        public TradeHistory(DateTime timestamp, TradeType type, string symbol,
                            double price, double qty, HistorySource source, string currency)
        {
            LogTool.LogMethodEntry();

            Timestamp = timestamp;
            Type = type;
            Symbol = symbol ?? "";
            Price = price;
            Quantity = qty;
            Source = source;
            Currency = currency ?? "";
        }
    }

    #region ListItem
    public class BaseListItem
    {
        /// <summary>
        /// Starts as a new empty Contract rather than null, so Symbol and the PositionListItem
        /// getter can read it before anything is assigned.
        /// </summary>
        protected IBApi.Contract _Contract = new IBApi.Contract();

        /// <summary>
        /// Recomputed on every read from whatever contract is current, so replacing Contract
        /// changes Symbol too.
        /// </summary>
        public virtual string Symbol => _Contract.GetKey();

        public virtual IBApi.Contract Contract
        {
            get => _Contract;
            set => _Contract = value;
        }
    }

    public class CashListItem : BaseListItem
    {
        // 外匯固定轉成 i.e. 'USDJPY'
        public override string Symbol => _Contract?.Symbol + _Contract?.Currency;
    }

    public class WatchListItem : BaseListItem
    {
        public string ListName { get; set; }    // 自選代號，i.e. 'Default'
        public string SectionName { get; set; } // 指數/ETF/Gold/Silver/Dax/Btc/Nasdaq...
    }

    public class PositionListItem : BaseListItem
    {
        public HistorySource Source { get; set; }
        public double QtySum { get; set; }

        /// <summary>
        /// Only the getter is overridden; setting Contract still goes through the base setter.
        /// </summary>
        public override IBApi.Contract Contract
        {
            get
            {
                // Built lazily: the first read with an empty Symbol replaces the stored contract
                // with a stock contract on the SMART exchange, and later reads return that same
                // object. Currency is USD only when Source is Ibkr and empty otherwise.
                if (string.IsNullOrEmpty(_Contract.Symbol))
                {
                    _Contract = new IBApi.Contract
                    {
                        Symbol = Symbol,
                        SecType = SecType.STK.ToString(),
                        Currency = Source == HistorySource.Ibkr ? CurrencyType.USD.ToString() : "",
                        Exchange = ExchangeType.SMART.ToString(),
                        PrimaryExch = null
                    };
                }
                return _Contract;
            }
        }
    }

    #endregion

    #region SymbolTable

    /// <summary>
    /// Static fields are shared across the whole process, start null, and have no locking around
    /// reads or writes.
    /// </summary>
    public class GlobalVar
    {
        public static SymbolColumn EURUSD; //歐元
        public static SymbolColumn GBPUSD; //英鎊
        public static SymbolColumn AUDUSD; //澳幣
        public static SymbolColumn USDJPY; //日幣
        public static SymbolColumn USDCHF; //瑞郎
        public static SymbolColumn USDCAD; //加幣
        public static SymbolColumn USDSEK; //瑞典幣
        public static SymbolColumn USDNOK; //挪威幣

        public static SymbolColumn DOW; //道瓊指數
        public static SymbolColumn NQX; //那斯達克指數
        public static SymbolColumn SPX; //S＆P 500指數
        public static SymbolColumn RUT; //羅素2000指數
    }

    public class SymbolColumn
    {
        [JsonIgnore] public string Symbol { get; set; } //代號
        [JsonIgnore] public string Type { get; set; } //類型
        [JsonIgnore] public double Close { get; set; }

        [JsonIgnore] public double ChangeD1 { get; set; }
        [JsonIgnore] public double ChangeW1 { get; set; }
        [JsonIgnore] public double ChangeMn1 { get; set; }

        [JsonIgnore] public double HighLowD1 { get; set; }
        [JsonIgnore] public double HighLowW1 { get; set; }
        [JsonIgnore] public double HighLowMn1 { get; set; }

        [JsonIgnore] public double DiffFirst { get; set; }
        [JsonIgnore] public double DiffLast { get; set; }

        [JsonIgnore] public double VolAvD3 { get; set; }

        [JsonIgnore] public double VolpM5 { get; set; }
        [JsonIgnore] public double VolpH1 { get; set; }
        [JsonIgnore] public double VolpD1 { get; set; }

        [JsonIgnore] public double Position { get; set; }
        [JsonIgnore] public double Profit { get; set; }

        /// <summary>
        /// The only property that survives a JSON round trip. After deserialization every other
        /// property holds its default (0, null or DateTime.MinValue).
        /// </summary>
        public double InitAmountUsd { get; set; }
        [JsonIgnore] public double CurrentAmountUsd { get; set; }
        [JsonIgnore] public double SuggestedAmountUsd { get; set; }
        [JsonIgnore] public double InScore { get; set; }
        [JsonIgnore] public double OutScore { get; set; }
        [JsonIgnore] public string Action { get; set; }
        [JsonIgnore] public string Custom1 { get; set; }
        [JsonIgnore] public DateTime LastUpdate { get; set; }


    }

    #endregion

}
