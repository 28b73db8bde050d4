/*
 * Turns broker trade exports into Trade values and merges them into the shared trade history held
 * by MyModel. A subclass supplies Name, a file-name Pattern and ParseText. ParseFiles reads each
 * matching file in the application base directory, and WriteJson swaps this parser's history
 * entries for the new ones. IbkrParser reads tab-separated lines, taking the currency for trade
 * rows from the most recent single-column currency heading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LanbeVik.Shared.Model;
using BelraRel.Protocols;

namespace LanbeVik.Shared.Services;

public record struct Trade(DateTime Timestamp, TradeType Type, string Symbol, double Price, double Quantity, string Currency);

public abstract class TradeParser
{
    public abstract string Name { get; }
    public abstract string Pattern { get; }

    public abstract List<Trade> ParseText(string text);

    public List<Trade> ParseFiles()
    {
        LogTool.LogMethodEntry();
        // For IbkrParser the pattern is "trades_ibkr*", and only the top level of the base
        // directory is searched.
        var files = Directory.EnumerateFiles(AppContext.BaseDirectory, Pattern);
        var trades = new List<Trade>();

        foreach (var f in files)
        {
            trades.AddRange(ParseFile(f));
        }
        return trades;
    }

    public List<Trade> ParseFile(string filePath)
    {
        LogTool.LogMethodEntry();
        var txt = File.ReadAllText(filePath);
        return ParseText(txt);
    }

    public void WriteJson(IEnumerable<Trade> trades)
    {
        LogTool.LogMethodEntry();
        // "ibkrflex" and "ibkrtwsapi" map to their own sources, and any other name, including
        // "ibkr", maps to Ibkr.
        var histTrades = trades.Select(t => new TradeHistory(t.Timestamp, t.Type, t.Symbol, t.Price, t.Quantity, Name.ToLowerInvariant() switch
        {
            "ibkrflex" => HistorySource.IbkrFlex,
            "ibkrtwsapi" => HistorySource.IbkrTwsApi,
            _ => HistorySource.Ibkr,
        }, t.Currency)).ToList();
        var source = Name.ToLowerInvariant() switch
        {
            "ibkrflex" => HistorySource.IbkrFlex,
            "ibkrtwsapi" => HistorySource.IbkrTwsApi,
            _ => HistorySource.Ibkr,
        };
        // Only entries from this parser's source are dropped, so trades from other sources survive
        // and re-running with the same trades leaves one copy of each.
        MyModel.TradeHistories = [.. MyModel.TradeHistories.Where(t => t.Source != source).Concat(histTrades).OrderBy(t => t.Timestamp)];
        // Rebuild the per-symbol buy/sell markers from the merged trade history.
        MyModel.RebuildAllSymbolMarkers();
    }

    /// <summary>
    /// The base version keeps symbols unchanged.
    /// </summary>
    protected virtual string NormalizeSymbol(string symbol)
    {
        return symbol;
    }
}

public sealed class IbkrParser : TradeParser
{
    public override string Name => "ibkr";
    public override string Pattern => $"trades_{Name}*";

    public override List<Trade> ParseText(string text)
    {
        LogTool.LogMethodEntry();
        var trades = new List<Trade>();
        
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.None).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        var currency = "";
        foreach (var line in lines)
        {
            var cols = line.Split('\t');
            // Split always yields at least one element, so cols[0] exists. A single known currency
            // code sets the currency for the rows that follow it.
            if (cols.Length < 2 && IsCurrency(cols[0]))
            {
                currency = cols[0];
            }
            // Columns 0 to 3 hold symbol, time, quantity and price. Any line that fails to parse,
            // such as a header row, is silently skipped.
            if (cols.Length >= 6)
            try
            {
                var time = DateTime.ParseExact(cols[1], "yyyy-MM-dd, HH:mm:ss", CultureInfo.InvariantCulture);
                // Parsed with the invariant culture, like the timestamp. The sign sets the
                // direction, and a quantity of zero counts as a sell.
                var quantity = double.Parse(cols[2], CultureInfo.InvariantCulture);
                var tt = quantity > 0 ? TradeType.Buy : TradeType.Sell;
                var symbol = NormalizeSymbol(cols[0]);
                var price = double.Parse(cols[3], CultureInfo.InvariantCulture);

                trades.Add(new Trade(time, tt, symbol, price, quantity, currency));
            }
            catch
            {}
        }

        // The key leaves out quantity, so two fills with the same time, direction, symbol and
        // price collapse into the first.
        trades = [.. trades.DistinctBy(t => (t.Timestamp, t.Type, t.Symbol, t.Price)).OrderBy(t => t.Timestamp)];

        return trades;
    }

    bool IsCurrency(string str)
    {
        LogTool.LogMethodEntry();
        // Codes not in this list leave the current currency as it is.
        return str switch
        {
            "USD" => true,
            "EUR" => true,
            "AUD" => true,
            "GBP" => true,
            "JPY" => true,
            "CHF" => true,
            "CAD" => true,
            "SEK" => true,
            "NOK" => true,
            "SGD" => true,
            "MXN" => true,
            _ => false,
        };
    }

    protected override string NormalizeSymbol(string symbol)
    {
        LogTool.LogMethodEntry();
        // Strips a futures month letter and year digit, for example "ESZ4" gives "ES" and "MESH5"
        // gives "MES".
        var monthCodeMatch = Regex.Match(symbol, @"^(\w{2,4})[FGHJKMNQUVXZ]\d$");
        if (monthCodeMatch.Success)
            return monthCodeMatch.Groups[1].Value;

        // For example "BTC.USD-PAXOS" becomes "BTC.USD", and the rule at 238 then turns that into
        // "BTCUSD".
        symbol = Regex.Replace(symbol, @"^(BTC\.USD)-PAXOS.*$", "$1");
        symbol = Regex.Replace(symbol, @"\.T$", "");
        // Removes one trailing lowercase letter, for example "ABCd" becomes "ABC".
        symbol = Regex.Replace(symbol, @"[a-z]$", "");
        symbol = Regex.Replace(symbol, @"(\w{3,})\.(\w{3,})", "$1$2");
        // Replaces the symbol "2FE" with "RACE".
        symbol = symbol switch
        {
            "2FE" => "RACE",
            _ => symbol
        };
        return symbol;
    }
};
