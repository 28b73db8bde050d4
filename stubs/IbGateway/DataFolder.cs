// Stand-in for IB Gateway (Interactive Brokers' host program): reads the data folder whose CSV
// files stand in for the market and account data IB's servers would supply (see README.md).
// A missing file reads as no rows; a malformed row is skipped.
using System.Globalization;
using IBApi;

namespace IbGateway;

public sealed class DataFolder(string root)
{
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>Bars of bars/{Symbol}_{Currency}.{BarSize without spaces}.csv, oldest first, cut to the duration.</summary>
    public List<Bar> Bars(Contract? contract, string? barSize, string? duration)
    {
        var name = $"{contract?.Symbol}_{contract?.Currency}.{barSize?.Replace(" ", "")}.csv";
        if (name.Contains('/') || name.Contains('\\') || name.Contains(".."))
            return [];
        var bars = Parse("bars/" + name, r => (Seconds: BarSeconds(r["time"]), Bar: new Bar(r["time"],
                r.Double("open"), r.Double("high"), r.Double("low"), r.Double("close"),
                r.Decimal("volume"), r.Int("count"), r.Decimal("wap"))))
            .OrderBy(b => b.Seconds).ToList();
        if (bars.Count > 0 && DurationSeconds(duration) is { } span)
        {
            var from = bars[^1].Seconds - span;
            bars = bars.Where(b => b.Seconds >= from).ToList();
        }
        return bars.Select(b => b.Bar).ToList();
    }

    /// <summary>Rows of contract-details.csv matching the symbol, and secType / currency when given.</summary>
    public List<ContractDetails> ContractDetails(Contract? wanted) =>
        Parse("contract-details.csv", r => new ContractDetails { LongName = r["longName"], Contract = ContractOf(r) })
            .Where(d => Same(d.Contract!.Symbol, wanted?.Symbol)
                        && (string.IsNullOrEmpty(wanted?.SecType) || Same(d.Contract.SecType, wanted.SecType))
                        && (string.IsNullOrEmpty(wanted?.Currency) || Same(d.Contract.Currency, wanted.Currency)))
            .ToList();

    public List<(string Account, Contract Contract, decimal Pos, double AvgCost)> Positions() =>
        Parse("positions.csv", r => (r["account"], ContractOf(r), r.Decimal("position"), r.Double("avgCost")));

    /// <summary>Rows of account-summary.csv whose tag is in the comma list; a $LEDGER entry takes every row.</summary>
    public List<(string Account, string Tag, string Value, string Currency)> AccountSummary(string? tags)
    {
        var list = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var all = list.Any(t => t.StartsWith("$LEDGER", StringComparison.OrdinalIgnoreCase));
        return Parse("account-summary.csv", r => (r["account"], r["tag"], r["value"], r["currency"]))
            .Where(row => all || list.Any(t => Same(t, row.Item2)))
            .ToList();
    }

    public List<(Contract Contract, Order Order, OrderState State)> CompletedOrders() =>
        Parse("completed-orders.csv", r => (ContractOf(r), new Order
        {
            OrderId = r.Int("orderId"), Account = r["account"], Action = r["action"], OrderType = r["orderType"],
            TotalQuantity = r.Decimal("totalQuantity"), LmtPrice = r.Double("lmtPrice")
        }, new OrderState { Status = r["status"] }));

    public List<(Contract Contract, Execution Execution)> Executions() =>
        Parse("executions.csv", r => (ContractOf(r), new Execution
        {
            ExecId = r["execId"], OrderId = r.Int("orderId"), AcctNumber = r["account"], Exchange = r["exchange"],
            Side = r["side"] is "BOT" or "SLD" ? r["side"] : throw new FormatException("side"),
            Shares = r.Decimal("shares"), Price = r.Double("price"),
            Time = DateTime.TryParseExact(r["time"], "yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _) ? r["time"] : throw new FormatException("time")
        }));

    /// <summary>"N U" with U in S, D, W, M, Y; null (keep every bar) when unparsable.</summary>
    private static long? DurationSeconds(string? duration)
    {
        var parts = (duration ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            return null;
        long? unit = parts[1].ToUpperInvariant() switch
        {
            "S" => 1, "D" => 86400, "W" => 7 * 86400, "M" => 30 * 86400, "Y" => 365 * 86400, _ => null
        };
        return n * unit;
    }

    /// <summary>"yyyyMMdd" (daily and longer bars) or Unix seconds (intraday bars).</summary>
    private static long BarSeconds(string time) =>
        DateTime.TryParseExact(time, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var day)
            ? new DateTimeOffset(day, TimeSpan.Zero).ToUnixTimeSeconds()
            : long.Parse(time, NumberStyles.None, CultureInfo.InvariantCulture);

    private static Contract ContractOf(Row r) => new()
    {
        Symbol = r["symbol"], SecType = r["secType"], Currency = r["currency"], Exchange = r["exchange"],
        PrimaryExch = r.Get("primaryExch"), ConId = r.Get("conId") is { Length: > 0 } ? r.Int("conId") : 0
    };

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Each data row of the file turned into T; rows that do not fit the header or fail to parse are skipped.</summary>
    private List<T> Parse<T>(string file, Func<Row, T> make)
    {
        var result = new List<T>();
        string[] lines;
        try
        {
            lines = File.ReadAllLines(Path.Combine(Root, file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return result; // missing folder or file: no rows
        }
        if (lines.Length == 0)
            return result;
        var header = lines[0].Split(',', StringSplitOptions.TrimEntries);
        foreach (var line in lines.Skip(1))
        {
            var fields = line.Split(',', StringSplitOptions.TrimEntries);
            if (fields.Length != header.Length)
                continue;
            try
            {
                result.Add(make(new Row(header, fields)));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or KeyNotFoundException)
            {
                // malformed row: skipped
            }
        }
        return result;
    }

    private sealed class Row(string[] header, string[] fields)
    {
        public string this[string column] => Get(column) ?? throw new KeyNotFoundException(column);
        public string? Get(string column)
        {
            var i = Array.FindIndex(header, h => Same(h, column));
            return i < 0 ? null : fields[i];
        }
        public int Int(string column) => int.Parse(this[column], NumberStyles.Integer, CultureInfo.InvariantCulture);
        public double Double(string column) => double.Parse(this[column], NumberStyles.Float, CultureInfo.InvariantCulture);
        public decimal Decimal(string column) => decimal.Parse(this[column], NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
