/*
 * Locates the TV list folder and fills the watch list table from its .txt files, but only while
 * the table has no rows. ResolveTvListDirectory returns the first existing candidate folder or
 * null, and EnsureSeeded takes that result directly, logging a warning and returning when it is
 * null or missing. Each file is parsed by TvListParser, every item is mapped to an EfWatchList
 * row, and all rows are written in one SaveChanges call.
 */
using System;
using System.IO;
using System.Linq;
using LanbeVik.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LanbeVik.Shared.Services;

/// <summary>
/// Seeds the watch list table from Data/TvList/*.txt.
/// Only seeds when the table is empty.
/// </summary>
public static class SystemWatchListSeeder
{
    public static string ResolveTvListDirectory(string webContentRootPath)
    {
        LogTool.LogMethodEntry();
        // webContentRootPath is .../wwwroot/ - TvList lives one level up in Data/TvList
        var candidate = Path.GetFullPath(Path.Combine(webContentRootPath, "..", "Data", "TvList"));
        // The web-root-relative folder wins over the application base folder when both exist.
        if (Directory.Exists(candidate))
            return candidate;

        // Fallback: Data/TvList under the application base directory
        var appBase = Path.Combine(AppContext.BaseDirectory, "Data", "TvList");
        if (Directory.Exists(appBase))
            return appBase;

        // Null means neither candidate exists, and EnsureSeeded treats it as a skip with a
        // warning.
        return null;
    }

    public static void EnsureSeeded(AppDbContext db, string tvListDirectory, ILogger logger)
    {
        LogTool.LogMethodEntry();
        if (string.IsNullOrEmpty(tvListDirectory) || !Directory.Exists(tvListDirectory))
        {
            logger?.LogWarning("System watchlist seed skipped: TvList directory not found.");
            return;
        }

        // Any existing row blocks seeding, so entries added to the TvList files later never reach
        // a populated table.
        if (db.WatchLists.AsNoTracking().Any())
            return;

        var entries = new System.Collections.Generic.List<EfWatchList>();
        // Subfolders are not searched, and every top-level .txt file contributes its items to one
        // combined list.
        var files = Directory.GetFiles(tvListDirectory, "*.txt", SearchOption.TopDirectoryOnly);

        foreach (var file in files)
        {
            foreach (var item in TvListParser.ParseFile(file))
                entries.Add(ToEntry(item));
        }

        // Reached when there are no .txt files or none of them yields an item, so nothing is
        // written.
        if (entries.Count == 0)
        {
            logger?.LogWarning("System watchlist seed skipped: no entries parsed from {Path}.", tvListDirectory);
            return;
        }

        // All rows are added first and then saved in one call.
        db.WatchLists.AddRange(entries);
        db.SaveChanges();
        logger?.LogInformation("Seeded {Count} system watch list rows from {Path}.", entries.Count, tvListDirectory);
    }

    private static EfWatchList ToEntry(BelraRel.Protocols.WatchListItem item)
    {
        LogTool.LogMethodEntry();
        var c = item.Contract;
        // A null symbol becomes an empty string, and the other contract fields are copied
        // unchanged.
        return new EfWatchList
        {
            ListName = item.ListName,
            SectionName = item.SectionName,
            Symbol = c.Symbol ?? "",
            SecType = c.SecType,
            Currency = c.Currency,
            Exchange = c.Exchange,
            PrimaryExch = c.PrimaryExch,
            ConId = c.ConId
        };
    }
}
