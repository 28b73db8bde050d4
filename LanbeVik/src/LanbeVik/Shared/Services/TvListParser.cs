/*
 * Turns a comma-separated watch list text file into WatchListItem entries, each holding a stock
 * contract. Parse resolves a bare file name under Data/TvList beside the application, ParseFile
 * reads that file, and ParseContent walks the tokens in order. A token starting with ### sets the
 * section name that later entries inherit. An EXCHANGE:SYMBOL token becomes an item whose currency
 * and exchange are mapped from its prefix, and every item gets the file name without extension as
 * its list name.
 */
using BelraRel.Protocols;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanbeVik.Shared.Services
{
    internal class TvListParser
    {
        public static List<WatchListItem> Parse(string fileName)
        {
            LogTool.LogMethodEntry();
            var filePath = Path.Combine(AppContext.BaseDirectory, "Data", "TvList", fileName);
            return ParseFile(filePath);
        }

        public static List<WatchListItem> ParseFile(string filePath)
        {
            LogTool.LogMethodEntry();
            // A null, empty or nonexistent path gives an empty list instead of an exception.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return new List<WatchListItem>();

            var content = File.ReadAllText(filePath);
            return ParseContent(Path.GetFileName(filePath), content);
        }

        static List<WatchListItem> ParseContent(string fileNameForListName, string content)
        {
            LogTool.LogMethodEntry();

            // Entries are split only on commas, so entries separated just by line breaks end up in
            // one token; empty tokens such as those from ",," are dropped.
            var items = content.Split(',', StringSplitOptions.RemoveEmptyEntries);

            var watchListItems = new List<WatchListItem>();

            var listName = Path.GetFileNameWithoutExtension(fileNameForListName);
            var currentSectionName = "";

            foreach (var item in items)
            {
                var trimmed = item.Trim();

                // The header check runs first, so a header token that also contains a colon still
                // counts as a section name.
                if (trimmed.StartsWith("###"))
                {
                    currentSectionName = NormalizeSectionName(trimmed);
                }
                else if(trimmed.Contains(":"))
                {
                    // Only the first two colon parts are used: "nasdaq:aapl" gives prefix NASDAQ
                    // and symbol AAPL. Tokens with neither ### nor a colon are skipped.
                    var parts = trimmed.Split(':');
                    var tvExchange = parts[0].ToUpper();
                    var symbol = parts[1].ToUpper();

                    var watchListItem = new WatchListItem
                    {
                        ListName = listName,
                        SectionName = currentSectionName,
                        Contract = new IBApi.Contract
                        {
                            Symbol = symbol,
                            SecType = "STK",
                            Currency = MapCurrency(tvExchange),
                            Exchange = MapExchange(tvExchange)
                        }
                    };

                    watchListItems.Add(watchListItem);
                }
            }

            return watchListItems;
        }

        /// <summary>
        /// 去掉行首的 <c>###</c>（蓝色备忘等可带前导空格）；整行仅 <c>###</c> 或 <c>### </c> 则视为批注结束，返回 <c></c>。
        /// </summary>
        static string NormalizeSectionName(string raw)
        {
            LogTool.LogMethodEntry();
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            var t = raw.Trim();
            if (!t.StartsWith("###", StringComparison.Ordinal))
                return t;

            // "###" alone gives "", which ends the current section; "### Tech" gives "Tech".
            if (t.Length <= 3)
                return "";

            return t[3..].Trim();
        }

        static string MapCurrency(string tvExchange) // this is a very general conversion. Actually the product category determines currency
        {
            LogTool.LogMethodEntry();
            // Any prefix not listed, such as NASDAQ, falls back to USD.
            return tvExchange switch
            {
                "ASX" => "AUD",
                "TSE" => "JPY",
                "MIL" => "EUR",
                "EURONEXT" => "EUR",
                "XETR" => "EUR",
                "LSE" => "GBP",
                "SIX" => "CHF",
                "TSX" => "CAD",
                "OSL" => "NOK",
                _ => "USD"
            };
        }

        static string MapExchange(string tvExchange)
        {
            LogTool.LogMethodEntry();
            // Unlisted prefixes get SMART, so "LSE:VOD" ends up with GBP currency and SMART
            // exchange.
            return tvExchange switch
            {
                "NASDAQ" => "ISLAND",
                "NYSE" => "NYSE",
                "AMEX" => "AMEX",
                "CBOE" => "CBOE",
                "OTC" => "PINK",
                _ => "SMART"
            };
        }
    }
}
