/*
 * Builds the figures behind a library's Welcome card and keeps a JSON copy of them beside the
 * index database. Compute runs the steps in a fixed order on one stats object. ApplyFiles counts
 * and buckets the enumerated files. ApplyIndex then reads the SQLite full-text table and divides
 * its row count by the FileCount that ApplyFiles set. The add-scan composition and top tags are
 * copied in last, and the time is stamped. TryLoadSnapshot and TrySaveSnapshot read and write that
 * object at a path derived from the index path, and they turn listed I/O, access or JSON failures
 * into null or a silent no-op.
 */
using System.IO;
using System.Text.Json;
using System.Data.Common;
using Microsoft.Data.Sqlite;

using System.Collections.Generic;
namespace GalroVik.Preview.Services;

/// <summary>
/// Computes Welcome-card stats and the background cache snapshot.
/// </summary>
internal static class LibraryWelcomeStatsService
{
    /// <summary>
    /// Comparisons ignore case, so ".DOCX" matches. Presentation formats are counted as documents
    /// too.
    /// </summary>
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".docm", ".dot", ".dotx", ".odt", ".rtf", ".txt", ".md", ".markdown",
        ".wpd", ".wp", ".wp5", ".wp6", ".sam", ".lwp", ".wps", ".ws",
        ".html", ".htm", ".xml", ".json", ".epub", ".pages",
        ".ppt", ".pptx", ".odp", ".key",
    };

    /// <summary>Spreadsheet extensions; checked before documents.</summary>
    private static readonly HashSet<string> SpreadsheetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xls", ".xlsx", ".xlsm", ".xlsb", ".csv", ".tsv", ".ods",
        ".wk1", ".wk3", ".wk4", ".123", ".wb1", ".wb2", ".wb3", ".qpw", ".wq1", ".wq2", ".numbers",
    };

    /// <summary>
    /// Checks run in a fixed order (PDF, image, spreadsheet, document), and the first hit wins. For
    /// example, "CSV" becomes ".CSV" and lands in Spreadsheets, while a null or blank extension is
    /// Other.
    /// </summary>
    public static LibraryFileKind Classify(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return LibraryFileKind.Other;
        // Adds a leading dot so "docx" and ".docx" hit the same set entry.
        string ext = extension.StartsWith('.') ? extension : "." + extension;
        if (string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase)) return LibraryFileKind.Pdfs;
        if (LibraryImageMetadata.IsImage(ext)) return LibraryFileKind.Photos;
        if (SpreadsheetExtensions.Contains(ext)) return LibraryFileKind.Spreadsheets;
        if (DocumentExtensions.Contains(ext)) return LibraryFileKind.Documents;
        return LibraryFileKind.Other;
    }

    /// <summary>Fills count/size/type/by-year fields from a file enumeration. Years count files by
    /// on-disk LastWriteUtc. Dates in the future (a camera clock set years ahead) are ignored.</summary>
    public static void ApplyFiles(LibraryWelcomeStats stats, IEnumerable<LibraryIndexDocument> files)
    {
        // Every total is reset first, so calling this again on the same stats object replaces the
        // earlier figures instead of adding to them.
        stats.FileCount = 0;
        stats.TotalBytes = 0;
        stats.KindCounts = [];
        stats.FilesByYear = new SortedDictionary<int, int>();
        stats.FilesByMonth = [];
        // Timestamps later than one day past now are left out of the year and month buckets. They
        // still count in FileCount, TotalBytes and KindCounts.
        DateTimeOffset tomorrow = DateTimeOffset.Now.AddDays(1);
        foreach (LibraryIndexDocument file in files)
        {
            stats.FileCount++;
            // A negative size counts as zero, so it cannot lower the total.
            stats.TotalBytes += Math.Max(0, file.SizeBytes);
            LibraryFileKind kind = Classify(file.Extension);
            stats.KindCounts[kind] = stats.KindCounts.GetValueOrDefault(kind) + 1;
            // Timestamps in 1970 or earlier are treated as unset and are not bucketed.
            if (file.LastWriteUtc.Year > 1970 && file.LastWriteUtc <= tomorrow)
            {
                // Buckets use the local year. A file written at 23:30 UTC on a year's last day
                // counts toward the next year for a UTC+1 user.
                DateTimeOffset local = file.LastWriteUtc.ToLocalTime();
                stats.FilesByYear[local.Year] = stats.FilesByYear.GetValueOrDefault(local.Year) + 1;
                // Year 2021, month 3 gives key 202103, so the keys sort chronologically as plain
                // integers.
                int monthKey = local.Year * 100 + local.Month;
                stats.FilesByMonth[monthKey] = stats.FilesByMonth.GetValueOrDefault(monthKey) + 1;
            }
        }
        // FilesByYear is a SortedDictionary, so its first and last keys are the oldest and newest
        // years. Both stay null when no file passed the date filter.
        stats.OldestYear = stats.FilesByYear.Count > 0 ? stats.FilesByYear.Keys.First() : null;
        stats.NewestYear = stats.FilesByYear.Count > 0 ? stats.FilesByYear.Keys.Last() : null;
    }

    /// <summary>The biggest tags: no internal namespaced tags (place:, rating:, etc.) and no
    /// unused ones. Ties break by name, so the order is stable.</summary>
    public static List<LibraryNamedCount> TopTags(LibraryTagIndex index, int take = 5)
    {
        // A null index yields an empty list. Tags containing a colon, blank names and tags with no
        // documents are dropped, and at most take entries are returned.
        if (index == null) return new List<LibraryNamedCount>();
        return index.TagsByName.Values
            .Where(tag =>
                !string.IsNullOrWhiteSpace(tag.Tag) &&
                !tag.Tag.Contains(':') &&
                tag.DocCount > 0)
            .OrderByDescending(tag => tag.DocCount)
            .ThenBy(tag => tag.Tag, StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .Select(tag => new LibraryNamedCount(tag.Tag, tag.DocCount))
            .ToList();
    }

    /// <summary>Needs the index to exist; reads photo metadata from the FTS content.</summary>
    public static void ApplyIndex(LibraryWelcomeStats stats, string libraryRoot,
        CancellationToken ct = default)
    {
        // These fields are reset before the early return, so a missing index leaves IndexedPercent
        // null rather than a stale value.
        stats.IndexedPercent = null;
        stats.GeotaggedPhotos = 0;
        stats.TopPlaces = new List<LibraryNamedCount>();
        string dbPath = LibraryIndexService.GetIndexDbPath(libraryRoot);
        if (!File.Exists(dbPath)) return;
        // A SqliteException leaves IndexedPercent null and TopPlaces empty, while GeotaggedPhotos
        // keeps whatever was counted before the failure. Cancellation is not caught and reaches
        // the caller.
        try
        {
            // The connection opens read-only and without pooling, so the database file is released
            // when the connection is disposed.
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
            };
            using SqliteConnection connection = new(builder.ToString());
            connection.Open();

            int indexed = 0;
            Dictionary<string, int> placeCounts = new(StringComparer.OrdinalIgnoreCase);
#pragma warning disable IDE0063 // Simple using is clearer
            using (SqliteCommand count = connection.CreateCommand())
            {
                // Every row counts as indexed, whatever its kind.
                count.CommandText = "SELECT extension, content FROM docs_fts";
                using SqliteDataReader reader = count.ExecuteReader();
                while (reader.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    indexed++;
                    // Only images count towards geotagged photos; content carries the GPS.
                    if (!LibraryImageMetadata.IsImage(reader.IsDBNull(0) ? "" : reader.GetString(0))
                        || reader.IsDBNull(1)) continue;
                    string content = reader.GetString(1);
                    // A photo counts as geotagged only when its content has a "place:" marker. A
                    // "place-name:" line alone does not match, and the city is tallied only when
                    // one is found.
                    if (!content.Contains("place:", StringComparison.OrdinalIgnoreCase)) continue;
                    stats.GeotaggedPhotos++;
                    // The leading component of the place-name value is the city or town.
                    string city = PlaceName(content);
                    if (city != null)
                        placeCounts[city] = placeCounts.GetValueOrDefault(city) + 1;
                }
            }
            // This depends on ApplyFiles having set FileCount. For example, 150 rows over 200
            // files gives 75. More rows than files clamps to 100, and with no files the result is
            // 100 if any row exists, else 0.
            stats.IndexedPercent = stats.FileCount > 0
                ? (int)Math.Clamp(Math.Round(indexed * 100.0 / stats.FileCount), 0, 100)
                : (indexed > 0 ? 100 : 0);
            // Keeps the three most frequent cities, with ties broken by name ignoring case.
            stats.TopPlaces = placeCounts
                .OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Take(3).Select(pair => new LibraryNamedCount(pair.Key, pair.Value)).ToList();
#pragma warning restore IDE0063
        }
        catch (SqliteException) { }
    }

    /// <summary>First "place-name:" line in indexed content, up to its first comma.</summary>
    private static string PlaceName(string content)
    {
        const string marker = "place-name:";
        // Only the first marker counts. Given "place-name: Springfield, County, Country", the
        // result is "Springfield".
        int at = content.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        int after = at + marker.Length;
        // A missing newline means this line is last.
        int end = content.IndexOfAny(['\r', '\n'], after);
        string value = (end < 0 ? content[after..] : content[after..end]).Trim();
        if (value.Length == 0) return null;
        // A comma at position 0 fails the check, so the whole trimmed value is returned.
        int comma = value.IndexOf(',');
        return comma > 0 ? value[..comma].Trim() : value;
    }

    /// <summary>Everything Welcome shows. Can take seconds on big libraries (Library enumeration +
    /// SQLite) - call from a background thread, not the UI thread.</summary>
    public static LibraryWelcomeStats Compute(string libraryRoot, CancellationToken ct = default)
    {
        LibraryWelcomeStats stats = new();
        // TakeWhile stops enumeration once cancelled, and the throw right after keeps partial
        // counts from being returned.
        ApplyFiles(stats, LibraryIndexService.EnumerateLibraryFiles(libraryRoot)
            .TakeWhile(_ => !ct.IsCancellationRequested));
        ct.ThrowIfCancellationRequested();
        // Must follow ApplyFiles, because the indexed percentage divides by FileCount.
        ApplyIndex(stats, libraryRoot, ct);
        ct.ThrowIfCancellationRequested();
        LibraryAddScanSnapshot composition = LibraryAddScan.Scan(libraryRoot, null, ct);
        stats.OldFormats = composition.OldFormats;
        stats.TopOldFormats = LibraryAddScan.TopWithOther(composition.OldFormatCounts, 3, "others");
        // TopTags accepts a null index and returns an empty list.
        stats.TopTags = TopTags(LibraryTagIndexStore.TryLoadAny(libraryRoot));
        stats.ComputedUtc = DateTimeOffset.UtcNow;
        return stats;
    }

    /// <summary>Welcome's own JSON snapshot, beside the index as <c>index.welcome.json</c>.</summary>
    public static string GetSnapshotPath(string libraryRoot)
    {
        // Swaps the database file's extension for ".welcome.json" in the same folder.
        string dbPath = LibraryIndexService.GetIndexDbPath(libraryRoot);
        return Path.Combine(Path.GetDirectoryName(dbPath),
            Path.GetFileNameWithoutExtension(dbPath) + ".welcome.json");
    }

    /// <summary>
    /// Returns null when the file is absent or cannot be read or parsed. Exception types other than
    /// the three listed still propagate.
    /// </summary>
    public static LibraryWelcomeStats TryLoadSnapshot(string libraryRoot)
    {
        try
        {
            string path = GetSnapshotPath(libraryRoot);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LibraryWelcomeStats>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites any earlier snapshot. I/O and access failures are ignored, so stats still work
    /// where the folder cannot be written.
    /// </summary>
    public static void TrySaveSnapshot(string libraryRoot, LibraryWelcomeStats stats)
    {
        try
        {
            File.WriteAllText(GetSnapshotPath(libraryRoot), JsonSerializer.Serialize(stats, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Compact output, shared by both load and save.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Trims the root, removes trailing separators and lowercases it, so "C:\Lib\" and "c:\lib"
    /// produce the same key. A null or blank root gives an empty key.
    /// </summary>
    private static string RootKey(string root) => string.IsNullOrWhiteSpace(root)
        ? ""
        : root.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();

    /// <summary>
    /// An empty key never matches, even against a blank root.
    /// </summary>
    private static bool SameRoot(string root, string key) =>
        key.Length > 0 && string.Equals(RootKey(root), key, StringComparison.Ordinal);
}
