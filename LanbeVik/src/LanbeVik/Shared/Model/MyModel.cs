/*
 * Holds the application's shared trading state as static members: watch lists and their tag names,
 * per-symbol contract details, bars, chart markers, order and execution records, and the current
 * selection. InitializeData loads the watch lists from the database table. If the table query
 * fails it seeds the table from the list directory, and otherwise it parses .txt list files from a
 * folder. Every path then runs InitSymbolDetails and InitBars, and both key their entries by
 * Contract.GetKey of each watch-list item. Contract details merge stored rows, existing live
 * entries and the watch-list contract, while bars are replaced from stored rows matching the
 * current BarSize. The lists are cleared and refilled in place, so readers such as SelectedList
 * see new contents without any field being reassigned.
 */
using BelraRel.Protocols;
using IBApi;
using LanbeVik.Shared.Data;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.Helper;
using LanbeVik.Shared.Contracts;
using MailKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanbeVik.Shared.Model
{
    /// <summary>
    /// Apart from the constructor every member is static, so one process-wide copy of this state is
    /// shared by all callers.
    /// </summary>
    public class MyModel
    {
        /// <summary>
        /// A non-empty database table wins, and both database paths return early. Only a thrown
        /// query leads to one seeding attempt and a recheck, and anything else falls back to the
        /// files in tvListDirectory. The trailing detail and bar calls still receive db, so stored
        /// details and bars are merged even when the lists came from files.
        /// </summary>
        public static void InitializeData(AppDbContext db, string tvListDirectory)
        {
            LogTool.LogMethodEntry(nameof(InitializeData));

            // Cleared first because ReadAllTvList appends to both lists instead of replacing them;
            // without this a second call would duplicate every tag and item.
            MyModel.WatchListTags.Clear();
            MyModel.WatchList.Clear();

            // The instance is discarded; it is built only so the constructor recreates the data
            // folders if they were removed after type initialization.
            new MyModel();

            if (db != null)
            {
                try
                {
                    // An exception here, such as from a missing table, is what sends control to
                    // the seeding attempt in the catch block.
                    if (db.WatchLists.AsNoTracking().Any())
                    {
                        // Details and bars must be loaded after the lists, because both take their
                        // keys from WatchList.
                        MyModel.LoadWatchListsFromDatabase(db);
                        MyModel.InitSymbolDetails(db);
                        MyModel.InitBars(db);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogTool.WriteEx(ex);
                    // Migrations may not have been applied yet; try seeding from the .tvList files.
                    try
                    {
                        // Seeds from the same directory the file fallback would read; the row
                        // check is then repeated once, with no further retry.
                        SystemWatchListSeeder.EnsureSeeded(db, tvListDirectory, null);
                        MyModel.WatchListTags.Clear();
                        MyModel.WatchList.Clear();

                        if (db.WatchLists.AsNoTracking().Any())
                        {
                            MyModel.LoadWatchListsFromDatabase(db);
                            MyModel.InitSymbolDetails(db);
                            MyModel.InitBars(db);
                            return;
                        }
                    }
                    catch (Exception seedEx)
                    {
                        LogTool.WriteEx(seedEx);
                    }
                }
            }

            // Reached when there is no context, the table is empty, or seeding failed or left no
            // rows. Exceptions from the seeding attempt are logged.
            MyModel.ReadAllTvList(tvListDirectory);

            // db here is either null or the context whose earlier query or seeding failed.
            MyModel.InitSymbolDetails(db);
            MyModel.InitBars(db);
        }

        /// <summary>
        /// Builds one entry per distinct key in WatchList, skipping null contracts and blank keys
        /// and keeping the first contract seen for a key. Each field prefers the stored row, then
        /// the existing SymbolDetails entry, then the list contract; Multiplier, LocalSymbol and
        /// TradingClass skip the stored row. Example: stored Exchange null, live SMART, list NYSE
        /// gives SMART. The entry is replaced by a new object holding only LongName and Contract,
        /// so other properties of the earlier entry are not kept.
        /// </summary>
        public static void InitSymbolDetails(AppDbContext db = null)
        {
            LogTool.LogMethodEntry(nameof(InitSymbolDetails));

            var uniqueContracts = MyModel.WatchList
                .Select(x => x.Contract)
                .Where(c => c != null)
                .Select(c => new KeyValuePair<string, Contract>(c.GetKey(), c))
                .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                .GroupBy(x => x.Key)
                .ToDictionary(g => g.Key, g => g.First().Value);

            // With no keys there is nothing to query or write, and SymbolDetails is left as it
            // was.
            if (uniqueContracts.Count == 0) return;

            Dictionary<string, EfContractDetail> storedRows = null;
            if (db != null)
            {
                var keys = uniqueContracts.Keys.ToList();
                // ToDictionary throws on a repeated ContractKey, so this relies on at most one
                // stored row per key; the keys filter runs inside the database query.
                storedRows = db.StoredContractDetails
                    .AsNoTracking()
                    .Where(x => keys.Contains(x.ContractKey))
                    .ToDictionary(x => x.ContractKey, x => x);
            }

            foreach (var kv in uniqueContracts)
            {
                string key = kv.Key;
                Contract c = kv.Value;

                EfContractDetail st = null;
                if (storedRows != null)
                    storedRows.TryGetValue(key, out st);
                MyModel.SymbolDetails.TryGetValue(key, out ContractDetails live);

                // LongName falls back to the list symbol when neither the stored row nor the live
                // entry has one.
                string longName = st?.LongName ?? live?.LongName ?? c.Symbol;

                Contract merged = new Contract
                {
                    Symbol = st?.Symbol ?? live?.Contract?.Symbol ?? c.Symbol,
                    SecType = st?.SecType ?? live?.Contract?.SecType ?? c.SecType,
                    Currency = st?.Currency ?? live?.Contract?.Currency ?? c.Currency,
                    Exchange = st?.Exchange ?? live?.Contract?.Exchange ?? c.Exchange,
                    PrimaryExch = st?.PrimaryExch ?? live?.Contract?.PrimaryExch ?? c.PrimaryExch,
                    ConId = st?.ConId ?? live?.Contract?.ConId ?? c.ConId,
                    Multiplier = live?.Contract?.Multiplier ?? c.Multiplier,
                    LocalSymbol = live?.Contract?.LocalSymbol ?? c.LocalSymbol,
                    TradingClass = live?.Contract?.TradingClass ?? c.TradingClass
                };

                MyModel.SymbolDetails[key] = new ContractDetails
                {
                    LongName = longName,
                    Contract = merged
                };
            }
        }

        /// <summary>
        /// Ensures every watch-list key has a bar list. With a database it then replaces each of
        /// those lists with stored bars for the current BarSize. Keys not in the watch list are
        /// never touched.
        /// </summary>
        public static void InitBars(AppDbContext db = null)
        {
            LogTool.LogMethodEntry(nameof(InitBars));

            var watchKeys = MyModel.WatchList
                .Select(x => x.Contract.GetKey())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct()
                .ToList();

            if (watchKeys.Count == 0) return;

            foreach (var key in watchKeys)
            {
                if (!MyModel.SymbolBars.ContainsKey(key))
                    MyModel.SymbolBars[key] = new List<Bar>();
            }

            // Returning here keeps any bars already in memory; past this point every watch key is
            // overwritten.
            if (db == null) return;

            // Rows match on the enum name, e.g. Day1, so bars stored under another size are
            // ignored; after changing BarSize this method must run again to reload.
            string barSize = MyModel.BarSize.ToString();
            // ToList moves grouping into memory. DistinctBy keeps the first row for each time
            // string, so duplicate rows for one timestamp become one bar.
            var merged = db.StoredBars
                .AsNoTracking()
                .Where(x => x.BarSize == barSize && watchKeys.Contains(x.ContractKey))
                .OrderBy(x => x.ContractKey)
                .ThenBy(x => x.TimeUnix)
                .ToList()
                .GroupBy(x => x.ContractKey)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(x => new Bar(
                        x.TimeUnix.ToString(),
                        x.Open,
                        x.High,
                        x.Low,
                        x.Close,
                        x.Volume,
                        x.Count,
                        x.Wap))
                    .DistinctBy(b => b.Time)
                    .OrderBy(b => b.Time)
                    .ToList());

            foreach (var key in watchKeys)
            {
                // Keys with no stored rows get a fresh empty list, so any bars held for them
                // before are dropped.
                MyModel.SymbolBars[key] = merged.GetValueOrDefault(key, new List<Bar>());
            }
        }

        /// <summary>
        /// Rows are materialized before mapping, so the DTO projection runs in memory rather than
        /// in the query.
        /// </summary>
        private static void LoadWatchListsFromDatabase(AppDbContext db)
        {
            LogTool.LogMethodEntry(nameof(LoadWatchListsFromDatabase));

            var rows = db.WatchLists
                .AsNoTracking()
                .OrderBy(e => e.ListName)
                .ThenBy(e => e.Id)
                .ToList()
                .Select(e => new WatchListRowDto
                {
                    Id = e.Id,
                    ListName = e.ListName,
                    SectionName = e.SectionName,
                    Symbol = e.Symbol,
                    SecType = e.SecType,
                    Currency = e.Currency,
                    Exchange = e.Exchange,
                    PrimaryExch = e.PrimaryExch,
                    ConId = e.ConId
                })
                .ToList();

            MyModel.LoadSystemWatchListsFromDtoRows(rows);
        }

        /// <summary>依 <see cref="WatchListRowDto"/> 載入系統分頁。</summary>
        public static void LoadSystemWatchListsFromDtoRows(IReadOnlyList<WatchListRowDto> rows)
        {
            // Rebuilds both lists from scratch. Tags are the distinct list names in sorted order,
            // with duplicates detected ordinally. Each row becomes one item in ListName then Id
            // order, whatever order the caller passed. An empty SecType becomes STK, and empty
            // input leaves both lists empty.
            LogTool.LogMethodEntry(nameof(LoadSystemWatchListsFromDtoRows));

            MyModel.WatchListTags.Clear();
            MyModel.WatchList.Clear();

            if (rows.Count == 0)
                return;

            var seenListNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in rows.OrderBy(r => r.ListName).ThenBy(r => r.Id))
            {
                if (seenListNames.Add(e.ListName))
                    MyModel.WatchListTags.Add(e.ListName);

                MyModel.WatchList.Add(new WatchListItem
                {
                    ListName = e.ListName,
                    SectionName = e.SectionName,
                    Contract = new Contract
                    {
                        Symbol = e.Symbol,
                        SecType = string.IsNullOrEmpty(e.SecType) ? "STK" : e.SecType,
                        Currency = e.Currency,
                        Exchange = e.Exchange,
                        PrimaryExch = e.PrimaryExch,
                        ConId = e.ConId
                    }
                });
            }
        }

        /// <summary>
        /// Tags come from the .txt file names in the folder, which defaults to Data/TvList under
        /// the base directory. Their order follows Directory.GetFiles, which does not promise
        /// sorting. A missing folder returns with both lists unchanged.
        /// </summary>
        public static void ReadAllTvList(string tvListFolder = null)
        {
            LogTool.LogMethodEntry(nameof(ReadAllTvList));

            string folder = tvListFolder
                ?? Path.Combine(AppContext.BaseDirectory, "Data", "TvList");

            if (!Directory.Exists(folder))
                return;

            var tagFiles = Directory.GetFiles(
                folder,
                "*.txt",
                SearchOption.TopDirectoryOnly);

            foreach (var file in tagFiles)
            {
                string tag = Path.GetFileNameWithoutExtension(file);
                WatchListTags.Add(tag);
            }

            // 依序用 tag + ".txt" 讀取檔案
            foreach (var tag in WatchListTags)
            {
                // The loop covers every tag in WatchListTags, including any present before this
                // call. Tags are appended without a duplicate check, so callers clear both lists
                // first, as InitializeData does.
                string fileName = tag + ".txt";

                var items = TvListParser.ParseFile(
                    Path.Combine(folder, fileName));

                MyModel.WatchList.AddRange(items);
            }
        }

        /// <summary>
        /// Regenerates SymbolMarkers from TradeHistories, one marker per trade; clearing first
        /// removes keys whose trades are gone. Keys join Symbol and Currency, e.g. ABC and USD give
        /// ABC_USD. A buy of 100 yields a green up arrow labelled Buy 100 at the trade price and
        /// time. AllMarkers is not updated here.
        /// </summary>
        public static void RebuildAllSymbolMarkers()
        {
            LogTool.LogMethodEntry(nameof(RebuildAllSymbolMarkers));

            SymbolMarkers.Clear();

            // 1. 用 LINQ 先將 TradeHistories 依 Symbol + Currency 分組
            var grouped = TradeHistories
                .GroupBy(item => item.Symbol + "_" + item.Currency)
                .ToDictionary(g => g.Key, g => g.ToList()); // 轉成字典：symbolKey → List<TradeHistory>

            // 2. 遍歷每個 symbolKey，轉換成 ChartMarker 清單並寫入 SymbolMarkers
            foreach (var symbolKey in grouped.Keys)
            {
                // Every side other than Buy is drawn as a red down arrow.
                SymbolMarkers[symbolKey] = grouped[symbolKey]
                    .Select(item => new ChartMarker
                    {
                        time = Utility.DateTimeToUnix(item.Timestamp),
                        position = "inBar",
                        price = item.Price,
                        color = (item.Type == TradeType.Buy) ? "green" : "red",
                        shape = (item.Type == TradeType.Buy) ? "arrowUp" : "arrowDown",
                        text = $"{item.Type} {item.Quantity}",
                        symbol = item.Symbol
                    })
                    .ToList();
            }
        }

        #region Propertys

        /// <summary>
        /// Seventeen fixed currency pairs, all CASH with IDEALPRO as PrimaryExch and Exchange left
        /// unset. The nested Contract = { ... } initializer sets properties on the Contract the
        /// CashListItem already holds rather than creating one, so that instance must be non-null.
        /// </summary>
        public static List<CashListItem> CashList = new List<CashListItem>
        {
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.TWD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.EUR.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.USD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.JPY.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.CHF.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.SGD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.SEK.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.HKD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.GBP.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.USD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.AUD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.USD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.CAD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.MXN.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.USD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.ZAR.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },

            new CashListItem { Contract = { Symbol = CurrencyType.GBP.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.JPY.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.AUD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.CHF.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.CAD.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.SGD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.MXN.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.SEK.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } },
            new CashListItem { Contract = { Symbol = CurrencyType.ZAR.ToString(), SecType = SecType.CASH.ToString(), Currency = CurrencyType.HKD.ToString(), PrimaryExch = ExchangeType.IDEALPRO.ToString() } }
        };

        public static Dictionary<string, ScriptGlobals> CustomGlobals = new Dictionary<string, ScriptGlobals>();

        //定義 Watch List Tags
        public static List<string> WatchListTags = new List<string>();
        /// <summary>
        /// Only cleared and appended to in this file, never reassigned, which keeps SelectedList's
        /// query pointed at the current contents.
        /// </summary>
        public static List<WatchListItem> WatchList = new List<WatchListItem>();
        public static List<PositionListItem> PositionList = new List<PositionListItem>();
        public static string SelectedListType = "WatchList";
        public static string SelectedListName = "MyPos";
        /// <summary>
        /// A deferred query: WatchList and SelectedListName are read each time it is enumerated, so
        /// changing the name changes the result without reassigning this field.
        /// </summary>
        public static IEnumerable<BaseListItem> SelectedList = WatchList.Where(item => item.ListName == SelectedListName);
        /// <summary>
        /// Evaluated during type initialization while WatchList is still empty, so this starts as
        /// null until something assigns it.
        /// </summary>
        public static BaseListItem Selected = WatchList.FirstOrDefault();
        public static ContractDescription[] SearchResults = null;
        /// <summary>
        /// Starts with a single entry, Custom1, whose script text is empty.
        /// </summary>
        public static Dictionary<string, string> CustomScripts = new Dictionary<string, string>(){
             {"Custom1","" }
        };

        /// <summary>
        /// Null when nothing is selected or when SymbolColumns has no entry for the selected
        /// contract's key.
        /// </summary>
        public static SymbolColumn SelectedColumns
        {
            get
            {
                if (Selected != null)
                    return SymbolColumns.GetValueOrDefault(Selected.Contract.GetKey());
                else
                    return null;
            }
        }

        /// <summary>
        /// Mirrors SelectedColumns but looks in SymbolDetails, which InitSymbolDetails fills.
        /// </summary>
        public static ContractDetails SelectedDetails()
        {
            if (Selected != null)
                return SymbolDetails.GetValueOrDefault(Selected.Contract.GetKey());
            else
                return null;
        }

        /// <summary>
        /// Of these three, only BarSize is read in this file, where it becomes the bar-size filter
        /// in InitBars.
        /// </summary>
        public static DurationUnit DurationUnit = DurationUnit.M;
        public static int DurationNum = 10;
        public static BarSizeType BarSize = BarSizeType.Day1;

        public static List<TradeHistory> TradeHistories = new List<TradeHistory>();
        public static List<ChartMarker> AllMarkers = new List<ChartMarker>();

        public static ConcurrentDictionary<int, OrderRecord> OrderRecords = new ConcurrentDictionary<int, OrderRecord>();
        public static ConcurrentDictionary<string, ExecutionRecord> ExecutionRecords = new ConcurrentDictionary<string, ExecutionRecord>();
        /// <summary>
        /// SymbolMarkers is keyed by Symbol and Currency joined with an underscore; SymbolDetails,
        /// SymbolColumns and SymbolBars use Contract.GetKey.
        /// </summary>
        public static ConcurrentDictionary<string, List<ChartMarker>> SymbolMarkers = new ConcurrentDictionary<string, List<ChartMarker>>();
        public static ConcurrentDictionary<string, ContractDetails> SymbolDetails = new ConcurrentDictionary<string, ContractDetails>();
        public static ConcurrentDictionary<string, SymbolColumn> SymbolColumns = new ConcurrentDictionary<string, SymbolColumn>();
        public static ConcurrentDictionary<string, List<Bar>> SymbolBars = new ConcurrentDictionary<string, List<Bar>>();

        #endregion

        #region Singleton

        /// <summary>
        /// These fields must stay above _Instance. Static initializers run in textual order, so the
        /// constructor finds the paths already set.
        /// </summary>
        public static string DataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        public static string TvListPath = Path.Combine(MyModel.DataPath, "TvList");
        public static string BarPath = Path.Combine(MyModel.DataPath, "Bar");
        public static string DetailPath = Path.Combine(MyModel.DataPath, "Detail");

        /// <summary>
        /// Never read; assigning it runs the constructor during type initialization, so the folders
        /// exist no later than the first access to a static field.
        /// </summary>
        private static object _Instance = new MyModel();

        /// <summary>
        /// The Exists checks let the constructor run repeatedly without error, and the four folders
        /// are created parent first.
        /// </summary>
        public MyModel()
        {
            LogTool.LogMethodEntry();

            if(!Directory.Exists(DataPath))
                Directory.CreateDirectory(DataPath);
            if (!Directory.Exists(TvListPath))
                Directory.CreateDirectory(TvListPath);
            if (!Directory.Exists(BarPath))
                Directory.CreateDirectory(BarPath);
            if (!Directory.Exists(DetailPath))
                Directory.CreateDirectory(DetailPath);
        }

        #endregion
    }
}
