// Stand-in for Interactive Brokers' TWS API client library (namespace IBApi), which NuGet does not
// serve. Only the types and members that the app's IBClient uses are here, written for this
// project; requests travel to the IB Gateway stand-in (stubs/IbGateway) as one JSON message a line.
namespace IBApi;

public class Contract
{
    public int ConId { get; set; }
    public string? Symbol { get; set; }
    public string? SecType { get; set; }
    public string? Currency { get; set; }
    public string? Exchange { get; set; }
    public string? PrimaryExch { get; set; }
    public string? Multiplier { get; set; }
    public string? LocalSymbol { get; set; }
    public string? TradingClass { get; set; }
}

public class ContractDetails
{
    public string? LongName { get; set; }
    public Contract? Contract { get; set; }
}

/// <summary>A symbol search result; the app holds an array of them and reads no member.</summary>
public class ContractDescription
{
}

public class Bar
{
    public Bar(string time, double open, double high, double low, double close, decimal volume, int count, decimal wap)
    {
        Time = time;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
        Count = count;
        WAP = wap;
    }

    /// <summary>"yyyyMMdd" for daily and longer bars, Unix seconds as text for intraday bars.</summary>
    public string Time { get; }
    public double Open { get; }
    public double High { get; }
    public double Low { get; }
    public double Close { get; }
    public decimal Volume { get; }
    public int Count { get; }
    public decimal WAP { get; }
}

public class Order
{
    public int OrderId { get; set; }
    public int ClientId { get; set; }
    public long PermId { get; set; }
    public int ParentId { get; set; }
    public string? Account { get; set; }
    /// <summary>BUY or SELL.</summary>
    public string? Action { get; set; }
    /// <summary>LMT, MKT, ...</summary>
    public string? OrderType { get; set; }
    public decimal TotalQuantity { get; set; }
    public double LmtPrice { get; set; }
    public string? Tif { get; set; }
    public bool OutsideRth { get; set; }
}

public class OrderState
{
    public string? Status { get; set; }
}

public class Execution
{
    public string? ExecId { get; set; }
    public int OrderId { get; set; }
    public string? AcctNumber { get; set; }
    /// <summary>"yyyyMMdd-HH:mm:ss" in the gateway's local time.</summary>
    public string? Time { get; set; }
    public string? Exchange { get; set; }
    /// <summary>BOT or SLD.</summary>
    public string? Side { get; set; }
    public decimal Shares { get; set; }
    public double Price { get; set; }
}

/// <summary>Narrows reqExecutions; an empty filter asks for every execution.</summary>
public class ExecutionFilter
{
}
