using System.Globalization;
using LanbeVik.Shared.Helper;
using LanbeVik.Shared.Model;
using BelraRel.Protocols;

namespace LanbeVik.Shared.Services;

public class Utility
{
    /// <summary>
    /// Checks every key before any assignment, so InitGlobalVar's indexers cannot throw
    /// KeyNotFoundException. On false, none of the GlobalVar references are changed.
    /// </summary>
    public static bool TryInitGlobalVar()
    {
        LogTool.LogMethodEntry();
        
        string[] DicKeyGlobalVar= [ "EUR_USD","GBP_USD","AUD_USD","USD_JPY","USD_CHF","USD_CAD","USD_SEK","USD_NOK",
            "DOW_USD","NQX_USD","SPX_USD","RUT_USD"
        ];
        
        foreach (string dicKey in DicKeyGlobalVar)
        {
            if (!MyModel.SymbolColumns.ContainsKey(dicKey))
            {
                return false;
            }
        }

        InitGlobalVar();
        return true;
    }
    
    /// <summary>
    /// Throws KeyNotFoundException if any key is absent. TryInitGlobalVar is the guarded entry
    /// point.
    /// </summary>
    public static void InitGlobalVar()
    {
        LogTool.LogMethodEntry();
        
        BelraRel.Protocols.GlobalVar.EURUSD = MyModel.SymbolColumns["EUR_USD"];
        BelraRel.Protocols.GlobalVar.GBPUSD = MyModel.SymbolColumns["GBP_USD"];
        BelraRel.Protocols.GlobalVar.AUDUSD = MyModel.SymbolColumns["AUD_USD"];

        BelraRel.Protocols.GlobalVar.USDJPY = MyModel.SymbolColumns["USD_JPY"];
        BelraRel.Protocols.GlobalVar.USDCHF = MyModel.SymbolColumns["USD_CHF"];
        BelraRel.Protocols.GlobalVar.USDCAD = MyModel.SymbolColumns["USD_CAD"];
        
        BelraRel.Protocols.GlobalVar.USDSEK = MyModel.SymbolColumns["USD_SEK"];
        BelraRel.Protocols.GlobalVar.USDNOK = MyModel.SymbolColumns["USD_NOK"];

        BelraRel.Protocols.GlobalVar.DOW = MyModel.SymbolColumns["DOW_USD"];
        BelraRel.Protocols.GlobalVar.NQX = MyModel.SymbolColumns["NQX_USD"];
        BelraRel.Protocols.GlobalVar.SPX = MyModel.SymbolColumns["SPX_USD"];
        BelraRel.Protocols.GlobalVar.RUT = MyModel.SymbolColumns["RUT_USD"];
    }

    /// <summary>
    /// Returns units of the given currency per one US dollar, so dividing an amount by it gives
    /// dollars. EUR, GBP and AUD are quoted as XXX/USD and get inverted: an EURUSD close of 1.25
    /// gives 1 / 1.25 = 0.8. JPY, CHF, CAD, SEK and NOK are quoted as USD/XXX and their close is
    /// used as is. A missing quote, a null close or an unknown currency gives 1, which leaves the
    /// amount unchanged.
    /// </summary>
    public static double GetFxRate(string currency) =>
        currency switch
        {
            "EUR" => (BelraRel.Protocols.GlobalVar.EURUSD?.Close) != null
                    ? 1 / BelraRel.Protocols.GlobalVar.EURUSD?.Close ?? 1
                    : 1,
            "GBP" => (BelraRel.Protocols.GlobalVar.GBPUSD?.Close) != null
                ? 1 / BelraRel.Protocols.GlobalVar.GBPUSD?.Close ?? 1
                : 1,
            "AUD" => (BelraRel.Protocols.GlobalVar.AUDUSD?.Close) != null
                ? 1 / BelraRel.Protocols.GlobalVar.AUDUSD?.Close ?? 1
                : 1,
            "JPY" => BelraRel.Protocols.GlobalVar.USDJPY?.Close ?? 1,
            "CHF" => BelraRel.Protocols.GlobalVar.USDCHF?.Close ?? 1,
            "CAD" => BelraRel.Protocols.GlobalVar.USDCAD?.Close ?? 1,
            "SEK" => BelraRel.Protocols.GlobalVar.USDSEK?.Close ?? 1,
            "NOK" => BelraRel.Protocols.GlobalVar.USDNOK?.Close ?? 1,
            _ => 1
        };
    
    // =========================================================================
    // TRADE HISTORY TIMESTAMPS (LOCAL vs TWS vs HISTORICAL BARS)
    // =========================================================================
    // .NET: Local = PC/server TimeZoneInfo.Local. DateTime.Kind: Local (aware local),
    // Utc (aware UTC), Unspecified (no zone in CLR — assumed UTC here).
    //
    // TWS execution.Time / commissionReport.Time: wall clock in the TWS API
    // (Trader Workstation) TimeZoneInfo.Local. DB DateTime usually Kind=Unspecified;
    // convert TWS→UTC with ParseTwsExecutionTimeToUtc. Store UTC or server-local
    // consistently; UTC recommended across machines.
    //
    // Historical IB *bars*: XML/JSON `time` with UTC=1 is Unix seconds — IbTimeToUnix
    // handles numeric epochs first. Legacy non-epoch strings use invariant UTC.
    // Chart plotting: IbTimeToUnix + marker lookup; TV business-day rows use IbTimeToLightweightChartTime.
    // =========================================================================

    /// <summary>
    /// Normalizes a trade timestamp to UTC for consistent chart marker placement.
    /// Convert<see cref="DateTimeKind.Local"/> values with <see cref="DateTime.ToUniversalTime"/>;
    /// <see cref="DateTimeKind.Local"/> = server/PC wall clock (see header).
    /// <see cref="DateTimeKind.Unspecified"/> (e.g. DB EF rows): assume already UTC — do not shift.
    /// </summary>
    public static DateTime NormalizeTradeTimestampUtc(DateTime dt)
    {
        // Unspecified is relabelled as UTC without shifting the clock value. Only Local values are
        // actually converted.
        return dt.Kind switch
        {
            DateTimeKind.Utc => dt,
            DateTimeKind.Local => dt.ToUniversalTime(),
            DateTimeKind.Unspecified => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
            _ => dt
        };
    }

    /// <summary>
    /// Parses a TWS API execution or commission calendar clock — wall clock in
    /// <see cref="TimeZoneInfo.Local"/>.
    /// </summary>
    public static DateTime ParseTwsExecutionTimeToUtc(string timeStr)
    {
        // DateTime.MinValue marks both blank and unparseable input, so callers cannot tell the two
        // apart.
        if (string.IsNullOrWhiteSpace(timeStr))
            return DateTime.MinValue;

        // Two spaces between date and time become one, then only the first 17 characters, the
        // length of "yyyyMMdd-HH:mm:ss", are kept, so any trailing zone text is dropped. The dash
        // is then replaced so the value matches the space-separated format below.
        timeStr = timeStr.Replace("  ", " ", StringComparison.Ordinal);
        string compact = (timeStr.Length >= 17 ? timeStr[..17] : timeStr)
            .Replace("-", " ", StringComparison.Ordinal)
            .Trim();

        if (!DateTime.TryParseExact(
                compact,
                "yyyyMMdd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime parsed))
            return DateTime.MinValue;

        // The parsed value must be Unspecified for ConvertTimeToUtc with an explicit source zone.
        // It is read as this machine's local wall clock, so the result is only right when this
        // process runs in the same zone as the workstation.
        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified),
            TimeZoneInfo.Local);
    }

    /// <summary>
    /// IB Client Portal trade times in <c>yyyyMMdd-HH:mm:ss</c> — gateway/portal wall clock
    /// in local timezone (<see cref="TimeZoneInfo.Local"/>).
    /// </summary>
    public static DateTime ParseIbPortalTradeTimeToUtc(string timeStr)
    {
        if (string.IsNullOrWhiteSpace(timeStr))
            return DateTime.MinValue;

        if (!DateTime.TryParseExact(
                timeStr.Trim(),
                "yyyyMMdd-HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime parsed))
            return DateTime.MinValue;

        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified),
            TimeZoneInfo.Local);
    }

    /// <summary>
    /// Converts a DateTime to Unix timestamp (seconds), UTC-based.
    /// <see cref="DateTimeKind.Unspecified"/> is treated as UTC (project convention for DB rows).
    /// </summary>
    public static long DateTimeToUnix(DateTime datetime)
    {
        // For Local values DateTimeOffset applies the machine's offset, and for Utc values the
        // offset is zero. Unspecified values would otherwise be taken as Local, so they are
        // relabelled as UTC first.
        if (datetime.Kind != DateTimeKind.Unspecified)
            return new DateTimeOffset(datetime).ToUnixTimeSeconds();
        return new DateTimeOffset(DateTime.SpecifyKind(datetime, DateTimeKind.Utc))
            .ToUnixTimeSeconds();
    }

    /// <summary>
    /// Snaps each marker to the same Unix bucket as the chart bars, so
    /// <c>chart.markers(seriesMarkers)</c> matches the candlestick series (Lightweight Charts
    /// ignores markers whose <c>time</c> is not exactly one of the candles).
    /// </summary>
    public static List<ChartMarker> SnapMarkersToBarTimes(
        IReadOnlyList<ChartMarker> markers,
        IReadOnlyList<IBApi.Bar> bars)
    {
        if (bars.Count == 0 || markers.Count == 0)
            return markers.ToList();

        HashSet<long> exactSet = [];
        List<long> allUnix = new(bars.Count);
        foreach (IBApi.Bar b in bars)
        {
            long u = IbTimeToUnix(b.Time);
            // Duplicate bar times are kept once, so the sorted list holds distinct values only.
            if (!exactSet.Add(u))
                continue;
            allUnix.Add(u);
        }

        // The binary search in SnapMarkerUnixToLastBarLessOrEqual requires ascending order.
        // allUnix is non-empty here because bars.Count > 0 was checked and every bar adds at least
        // its first distinct time.
        allUnix.Sort();
        long firstBarUnix = allUnix[0];

        List<ChartMarker> snapped = new(markers.Count);
        foreach (ChartMarker m in markers)
        {
            // Markers already on a bar time are kept as the same instance. All others get a copy
            // with the snapped time, and the input markers are not modified.
            if (exactSet.Contains(m.time))
            {
                snapped.Add(m);
                continue;
            }


            // A marker between two bars moves back to the earlier bar. Example: bars at 60 and 120
            // with a marker at 119 gives 60. A marker before the first bar moves forward to it.
            long barUnix =
                SnapMarkerUnixToLastBarLessOrEqual(allUnix, m.time, firstBarUnix);
            snapped.Add(new ChartMarker
            {
                time = barUnix,
                position = m.position,
                price = m.price,
                color = m.color,
                shape = m.shape,
                text = m.text,
                symbol = m.symbol
            });
        }

        return snapped;
    }

    /// <summary>
    /// Largest bar timestamp ≤ marker time; if the marker is before the first bar, uses the first bar.
    /// </summary>
    private static long SnapMarkerUnixToLastBarLessOrEqual(
        IReadOnlyList<long> sortedBarUnixAsc,
        long markerUnix,
        long fallbackFirst)
    {
        // The empty-list guard returns the marker unchanged. The only caller in this class never
        // passes an empty list.
        if (sortedBarUnixAsc.Count == 0)
            return markerUnix;

        int lo = 0;
        int hi = sortedBarUnixAsc.Count - 1;
        int best = -1;
        while (lo <= hi)
        {
            // Finds the last index whose value is ≤ markerUnix. best stays -1 only when every bar
            // is later than the marker.
            int mid = (lo + hi) >> 1;
            if (sortedBarUnixAsc[mid] <= markerUnix)
            {
                best = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return best >= 0 ? sortedBarUnixAsc[best] : fallbackFirst;
    }

    /// <summary>
    /// Maps an IB date/time string used for chart candles to Unix UTC seconds.
    /// When <c>bar.Time</c> is a decimal UTC epoch (XML/JSON with UTC=1), parses the number first.
    /// Otherwise falls back to calendar strings parsed with <see cref="DateTimeStyles.AssumeUniversal"/>.
    /// </summary>
    public static long IbTimeToUnix(string ibTime)
    {
        // Blank input maps to 0, the Unix epoch, rather than throwing.
        if (string.IsNullOrWhiteSpace(ibTime))
            return 0;

        string trimmed = ibTime.Trim();
        if (TryParseIbUtcEpochSecondsString(trimmed, out long fromNumeric))
            return fromNumeric;

        return IbTimeToUnixLegacyStringAssumeUtc(trimmed);
    }

    /// <summary>
    /// IB <c>HistoricalData.Time</c> may be a Unix epoch in seconds (XML/JSON with UTC=1).
    /// </summary>
    private static bool TryParseIbUtcEpochSecondsString(string trimmed, out long unix)
    {
        unix = 0;
        int len = trimmed.Length;
        // A 9 to 12 character window with a value of at least 100,000,000 keeps 8-digit yyyyMMdd
        // dates such as "20240105" out of this path. Those fall through to the calendar parsers
        // instead of being read as seconds.
        if (len is < 9 or > 12)
            return false;
        if (!long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out long epoch))
            return false;
        // Upper bound of 9,999,999,999 is the largest 10-digit epoch. Longer digit strings are
        // rejected here even though the length check allows 11 or 12 characters.
        if (epoch is < 100_000_000 or > 9_999_999_999)
            return false;
        unix = epoch;
        return true;
    }

    /// <summary>
    /// Legacy path: strings like <c>yyyyMMdd HH:mm:ss</c> or <c>yyyyMMdd</c> when <c>UTC=1</c> but
    /// <c>bar.Time</c> is not an epoch number.
    /// </summary>
    private static long IbTimeToUnixLegacyStringAssumeUtc(string trimmedIbTime)
    {
        // Some payloads use double spaces (yyyyMMdd  HH:mm:ss).
        // DateTimeStyles.AssumeUniversal: unspecified wall strings are UTC.
        string[] formats =
        [
            "yyyyMMdd  HH:mm:ss",
            "yyyyMMdd HH:mm:ss",
            "yyyyMMdd"
        ];
        // ParseExact throws FormatException when none of the formats match. The only empty-input
        // guard is the whitespace check in IbTimeToUnix.
        return DateTimeOffset.ParseExact(
                trimmedIbTime,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal)
            .ToUnixTimeSeconds();
    }
    
    /// <summary>
    /// lightweight-charts: EOD daily/weekly/monthly bars use <c>time</c> as calendar day ("YYYY-MM-DD");
    /// intraday uses UNIX seconds (<c>number</c>).
    /// </summary>
    public static object IbTimeToLightweightChartTime(string ibTime, BarSizeType barSize)
    {
        if (!ShouldUseBusinessDay(barSize))
            return IbTimeToUnix(ibTime);

        // On business-day sizes an epoch is turned into its UTC calendar day. If neither an epoch
        // nor a yyyyMMdd prefix parses, the Unix number is returned as a fallback.
        if (TryParseIbUtcCalendarYmd(ibTime, out int ly, out int lm, out int ld))
            return $"{ly:D4}-{lm:D2}-{ld:D2}";

        return IbTimeToUnix(ibTime);
    }

    /// <summary>
    /// Builds lightweight-charts marker objects so <c>time</c> matches <see cref="IbTimeToLightweightChartTime"/> for each bar.
    /// Keys: <c>time</c>, <c>position</c>, <c>price</c>, <c>color</c>, <c>shape</c>, <c>text</c>, <c>symbol</c>.
    /// </summary>
    public static List<Dictionary<string, object?>> ToLightweightMarkerPayloads(
        IReadOnlyList<ChartMarker> markers,
        IReadOnlyList<IBApi.Bar> bars,
        BarSizeType barSize)
    {
        // TryAdd keeps the first bar for a repeated Unix time. Lookup is exact, so markers should
        // be snapped with SnapMarkersToBarTimes first.
        Dictionary<long, IBApi.Bar> lookup = new(bars.Count);
        foreach (IBApi.Bar b in bars)
        {
            long u = IbTimeToUnix(b.Time);
            lookup.TryAdd(u, b);
        }

        List<Dictionary<string, object?>> list = new(markers.Count);
        foreach (ChartMarker m in markers)
        {
            // A marker with no matching bar keeps its raw Unix number even on daily, weekly or
            // monthly charts, where the candles use "YYYY-MM-DD" strings.
            object? t = lookup.TryGetValue(m.time, out IBApi.Bar? bar)
                ? IbTimeToLightweightChartTime(bar.Time, barSize)
                : m.time;

            list.Add(new Dictionary<string, object?>
            {
                ["time"] = t,
                ["position"] = m.position,
                ["price"] = m.price,
                ["color"] = m.color,
                ["shape"] = m.shape,
                ["text"] = m.text,
                ["symbol"] = m.symbol
            });
        }

        return list;
    }

    private static bool ShouldUseBusinessDay(BarSizeType barSize) =>
        barSize is BarSizeType.Day1 or BarSizeType.Week1 or BarSizeType.Month1;

    /// <summary>
    /// Trading day in UTC from IB historical <c>time</c>: numeric Unix epoch (UTC=1), else <c>yyyyMMdd</c> prefix.
    /// </summary>
    private static bool TryParseIbUtcCalendarYmd(string ibTime, out int y, out int month, out int day)
    {
        y = month = day = 0;
        if (string.IsNullOrWhiteSpace(ibTime))
            return false;

        string trimmed = ibTime.Trim();
        if (TryParseIbUtcEpochSecondsString(trimmed, out long unix))
        {
            DateTime dt = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            y = dt.Year;
            month = dt.Month;
            day = dt.Day;
            return true;
        }

        return TryParseIbDateYyyymmdd(trimmed, out y, out month, out day);
    }

    /// <summary>Parses leading <c>yyyyMMdd</c> from IB strings (date-only or longer timestamp).</summary>
    private static bool TryParseIbDateYyyymmdd(string ibTime, out int y, out int month, out int day)
    {
        y = month = day = 0;
        if (string.IsNullOrWhiteSpace(ibTime))
            return false;

        string t = ibTime.Trim();
        if (t.Length < 8)
            return false;

        // NumberStyles.None rejects signs and spaces inside the digits. Month and day are not
        // range-checked, so "20241399" yields month 13 and day 99.
        if (!int.TryParse(t.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out y))
            return false;
        if (!int.TryParse(t.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out month))
            return false;
        if (!int.TryParse(t.AsSpan(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out day))
            return false;

        return true;
    }

    public static string ToDurationString(int durationNum, DurationUnit durationUnit)
    {
        LogTool.LogMethodEntry();
        return $"{durationNum} {durationUnit}";
    }

    public static long DurationUnitToSeconds(DurationUnit durationUnit)
    {
        LogTool.LogMethodEntry();
        return durationUnit switch
        {
            DurationUnit.S => 1,
            DurationUnit.D => 86400,
            DurationUnit.W => 7 * 86400,
            DurationUnit.M => 30 * 86400,
            DurationUnit.Y => 365 * 86400,
            _ => 0
        };
    }

    public static long BarSizeToSeconds(BarSizeType barSize)
    {
        LogTool.LogMethodEntry();
        return barSize switch
        {
            BarSizeType.Sec1 => 1,
            BarSizeType.Sec5 => 5,
            BarSizeType.Sec10 => 10,
            BarSizeType.Sec15 => 15,
            BarSizeType.Sec30 => 30,
            BarSizeType.Min1 => 60,
            BarSizeType.Min2 => 2 * 60,
            BarSizeType.Min3 => 3 * 60,
            BarSizeType.Min5 => 5 * 60,
            BarSizeType.Min10 => 10 * 60,
            BarSizeType.Min15 => 15 * 60,
            BarSizeType.Min20 => 20 * 60,
            BarSizeType.Min30 => 30 * 60,
            BarSizeType.Hour1 => 60 * 60,
            BarSizeType.Hour2 => 2 * 60 * 60,
            BarSizeType.Hour3 => 3 * 60 * 60,
            BarSizeType.Hour4 => 4 * 60 * 60,
            BarSizeType.Hour8 => 8 * 60 * 60,
            BarSizeType.Day1 => 60 * 60 * 24,
            BarSizeType.Week1 => 60 * 60 * 24 * 7,
            BarSizeType.Month1 => 60 * 60 * 24 * 30,
            _ => 0
        };
    }
    
    /// <summary>
    /// Week and month use the compact "1W" and "1M" forms. An unmapped size throws, unlike
    /// BarSizeToSeconds, which returns 0.
    /// </summary>
    public static string ToBarSizeString(BarSizeType barSize)
    {
        LogTool.LogMethodEntry();
        return barSize switch
        {
            BarSizeType.Sec1 => "1 secs",
            BarSizeType.Sec5 => "5 secs",
            BarSizeType.Sec10 => "10 secs",
            BarSizeType.Sec15 => "15 secs",
            BarSizeType.Sec30 => "30 secs",
            BarSizeType.Min1 => "1 min",
            BarSizeType.Min2 => "2 mins",
            BarSizeType.Min3 => "3 mins",
            BarSizeType.Min5 => "5 mins",
            BarSizeType.Min10 => "10 mins",
            BarSizeType.Min15 => "15 mins",
            BarSizeType.Min20 => "20 mins",
            BarSizeType.Min30 => "30 mins",
            BarSizeType.Hour1 => "1 hour",
            BarSizeType.Hour2 => "2 hours",
            BarSizeType.Hour3 => "3 hours",
            BarSizeType.Hour4 => "4 hours",
            BarSizeType.Hour8 => "8 hours",
            BarSizeType.Day1 => "1 day",
            BarSizeType.Week1 => "1W",
            BarSizeType.Month1 => "1M",
            _ => throw new ArgumentOutOfRangeException(nameof(barSize), barSize, null)
        };
    }
    
    /// <summary>
    /// Derives a request duration from a bar count and size; intraday sizes give seconds (at least one day).
    /// </summary>
    public static bool BarSizeToDuration(int barSizeNum, BarSizeType barSizeType, ref int durationNum,
        ref DurationUnit durationUnit)
    {
        LogTool.LogMethodEntry();

        // Sec
        if (barSizeType is >= BarSizeType.Sec1 and <= BarSizeType.Sec30)
        {
            int num = barSizeType switch
            {
                BarSizeType.Sec1 => 1,
                BarSizeType.Sec5 => 5,
                BarSizeType.Sec10 => 10,
                BarSizeType.Sec15 => 15,
                BarSizeType.Sec30 => 30,
                _ => 0
            };

            // The int product can overflow for very large bar counts, since it is not checked.
            durationNum = barSizeNum * num;
            durationUnit = DurationUnit.S;
            // Every intraday size is requested in seconds, with a floor of one day (86,400 s).
            // Example: 100 bars of 5 minutes gives 100 * 300 = 30,000 s, which is raised to
            // 86,400.
            if (durationNum < 60*60*24)
            {
                durationNum = 60*60*24;
            }

            return true;
        }

        // Min
        if(barSizeType is >= BarSizeType.Min1 and <= BarSizeType.Min30)
        {
            int num = barSizeType switch
            {
                BarSizeType.Min1 => 1,
                BarSizeType.Min2 => 2,
                BarSizeType.Min3 => 3,
                BarSizeType.Min5 => 5,
                BarSizeType.Min10 => 10,
                BarSizeType.Min15 => 15,
                BarSizeType.Min20 => 20,
                BarSizeType.Min30 => 30,
                _ => 0
            };

            durationNum = barSizeNum * (num*60);
            durationUnit = DurationUnit.S;
            if (durationNum < 60*60*24)
            {
                durationNum = 60*60*24;
            }
            
            return true;
        }

        // Hour
        if(barSizeType is >= BarSizeType.Hour1 and <= BarSizeType.Hour8)
        {
            int num = barSizeType switch
            {
                BarSizeType.Hour1 => 1,
                BarSizeType.Hour2 => 2,
                BarSizeType.Hour3 => 3,
                BarSizeType.Hour4 => 4,
                BarSizeType.Hour8 => 8,
                _ => 0
            };

            durationNum = barSizeNum * (num*60*60);
            durationUnit = DurationUnit.S;
            if (durationNum < 60*60*24)
            {
                durationNum = 60*60*24;
            }
            
            return true;
        }
        
        // day
        if (barSizeType == BarSizeType.Day1)
        {
            durationNum = barSizeNum;
            durationUnit = DurationUnit.D;
            return true;
        }

        // week
        if(barSizeType == BarSizeType.Week1)
        {
            // Weeks and months are expressed in days, with a month counted as 30 days. Example: 10
            // weekly bars gives 70 D.
            durationNum = barSizeNum * 7;
            durationUnit = DurationUnit.D;
            return true;
        }
        
        // month
        if(barSizeType == BarSizeType.Month1)
        {
            durationNum = barSizeNum * 30;
            durationUnit = DurationUnit.D;
            return true;
        }
        
        // For unmapped sizes the ref arguments are left untouched and false is returned.
        return false;
    }

    /// <summary>
    /// Adds markers for trades in other USD pairs that share this pair's non-USD currency. Crosses
    /// without USD, and non-CASH contracts, are skipped.
    /// </summary>
    public static void AddMoreCashMarker(BaseListItem baseItem)
    {
        LogTool.LogMethodEntry();

        if (baseItem.Contract.SecType != SecType.CASH.ToString())
            return;

        string key = baseItem.Contract.GetKey();
        
        // Markers are appended to the list stored in SymbolMarkers; a key with none yet gets a new
        // stored list.
        List<ChartMarker> lstMarker = MyModel.SymbolMarkers.GetOrAdd(key, _ => []);

        string currency1 = baseItem.Contract.Symbol;
        string currency2 = baseItem.Contract.Currency;
        string currencyMine;
        // currencyMine is the non-USD side. Example: USD.JPY or JPY.USD both give JPY.
        if (currency1 == "USD")
            currencyMine = currency2;
        else if (currency2 == "USD")
            currencyMine = currency1;
        else
            return;
        
        string lightRed =   "rgba(180, 0, 0, 0.5)";       // #B40000  lightred
        string lightGreen = "rgba(0, 180, 0, 0.5)";       // #00B400  lightgreen

        // all aboutXXX but not this
        IEnumerable<ChartMarker>? aboutUsdComm = MyModel.TradeHistories?
            .Where(item => item.Symbol != baseItem.Symbol) // all about XXX, except this
            .Where(item => item.Symbol.StartsWith(currencyMine)) // all about XXX
            .Select(item => new ChartMarker
            {
                time = DateTimeToUnix(item.Timestamp),
                position = item.Type == TradeType.Sell ? "belowBar" : "aboveBar",
                color = item.Type == TradeType.Sell ? lightGreen : lightRed,
                shape = item.Type == TradeType.Sell ? "arrowUp" : "arrowDown",
                text = $"{item.Type} {item.Symbol} {item.Quantity}",
                symbol = baseItem.Symbol
            });

        IEnumerable<ChartMarker>? usdComm = MyModel.TradeHistories?
            .Where(item => item.Symbol != baseItem.Symbol) // all about XXX, except this
            .Where(item => item.Symbol.EndsWith(currencyMine)) // all about XXX
            .Select(item => new ChartMarker
            {
                time = DateTimeToUnix(item.Timestamp),
                position = item.Type == TradeType.Sell ? "belowBar" : "aboveBar",
                color = item.Type == TradeType.Sell ? lightGreen : lightRed,
                shape = item.Type == TradeType.Sell ? "arrowUp" : "arrowDown",
                text = $"{item.Type} {item.Symbol} {item.Quantity}",
                symbol = baseItem.Symbol
            });

        // The queries are lazy, so TradeHistories is enumerated here at AddRange time. Both
        // queries are null when TradeHistories is null.
        if (aboutUsdComm != null)
            lstMarker.AddRange(aboutUsdComm);

        if (usdComm != null)
            lstMarker.AddRange(usdComm);
    }
}
