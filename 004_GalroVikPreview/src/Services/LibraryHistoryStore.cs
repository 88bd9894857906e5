/*
 * Keeps a per-user activity log as an indented JSON array in a local application data file, with
 * event types stored by enum name. Every write is a full load, modify and save: Append reads the
 * whole file, adds the entry, and SaveAll sorts newest first and keeps at most MaxEntries.
 * Failures are swallowed, so a missing or unreadable file reads as empty and a failed save is
 * silently dropped. LoadRecent reloads the file and filters by folder path in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalroVik.Preview.Services;

/// <summary>Recent library activity (JSON array in %LocalAppData%/.../library-history.json).</summary>
internal static class LibraryHistoryStore
{
    /// <summary>
    /// Applied only when saving; older entries beyond this count are discarded by timestamp.
    /// </summary>
    public const int MaxEntries = 500;

    internal static string GetStorePath()
    {
        string root = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        // The subfolder comes from PreviewBootstrap.Options.StorageBaseName, so the file location
        // follows that setting.
        return Path.Combine(root, PreviewBootstrap.Options.StorageBaseName, "library-history.json");
    }

    public static IReadOnlyList<LibraryHistoryEntry> LoadAll()
    {
        try
        {
            string path = GetStorePath();
            if (!File.Exists(path))
                return Array.Empty<LibraryHistoryEntry>();

            string json = File.ReadAllText(path);
            // A file holding JSON null gives an empty list; malformed JSON throws and is caught
            // below as empty.
            var list = JsonSerializer.Deserialize<List<LibraryHistoryEntry>>(json, JsonOptions);
            return list ?? new List<LibraryHistoryEntry>();
        }
        catch
        {
            return Array.Empty<LibraryHistoryEntry>();
        }
    }

    public static void SaveAll(IEnumerable<LibraryHistoryEntry> entries)
    {
        try
        {
            // Entries are kept by TimestampUtc, not by list position; with 501 entries the one
            // with the oldest timestamp is dropped.
            var keep = entries.OrderByDescending(e => e.TimestampUtc).Take(MaxEntries).ToList();
            string path = GetStorePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(keep, JsonOptions));
        }
        catch
        {
            // best-effort
        }
    }

    public static LibraryHistoryEntry Append(LibraryHistoryEntry entry)
    {
        // If the existing file fails to load, it counts as empty, and the save replaces it with
        // just the new entry.
        var merged = LoadAll().ToList();
        merged.Insert(0, entry);
        SaveAll(merged);
        return entry;
    }

    public static LibraryHistoryEntry Append(
        LibraryHistoryEventType eventType,
        string folderPath,
        string? libraryId = null,
        string? displayMessage = null,
        int? fileCount = null,
        int? successCount = null,
        int? failureCount = null,
        int? skippedCount = null)
    {
        return Append(new LibraryHistoryEntry
        {
            EventType = eventType,
            FolderPath = string.IsNullOrWhiteSpace(folderPath) ? "" : LibrarySavedLibraryStore.NormalizeFolderPath(folderPath),
            LibraryId = libraryId,
            DisplayMessage = displayMessage,
            FileCount = fileCount,
            SuccessCount = successCount,
            FailureCount = failureCount,
            SkippedCount = skippedCount,
            TimestampUtc = DateTimeOffset.UtcNow
        });
    }

    public static IReadOnlyList<LibraryHistoryEntry> LoadRecent(int limit = 100, string? folderPathFilter = null)
    {
        IEnumerable<LibraryHistoryEntry> q = LoadAll().OrderByDescending(e => e.TimestampUtc);
        if (!string.IsNullOrWhiteSpace(folderPathFilter))
        {
            // Both sides are compared in lowercase with trailing slashes trimmed, so "C:\Docs\"
            // and "c:\docs" match, and so do "C:\" and "c:".
            string key = LibrarySavedLibraryStore.NormalizeFolderPath(folderPathFilter).TrimEnd('\\', '/').ToLowerInvariant();
            q = q.Where(e => string.Equals(e.FolderPath.TrimEnd('\\', '/').ToLowerInvariant(), key, StringComparison.Ordinal));
        }

        // A limit of zero or less still returns one entry; for example, limit -5 becomes Take(1).
        return q.Take(Math.Max(1, limit)).ToList();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Event types without a case here fall back to ToString, which gives the enum name or, for an
    /// undefined value, its number.
    /// </summary>
    public static string FormatEventLabel(LibraryHistoryEventType type) =>
        type switch
        {
            LibraryHistoryEventType.OpenedLibrary => Localization.LibraryStrings.History_EventOpenedLibrary,
            LibraryHistoryEventType.Indexed => Localization.LibraryStrings.History_EventIndexed,
            LibraryHistoryEventType.ConversionBatchReceived => Localization.LibraryStrings.History_EventConversionBatch,
            LibraryHistoryEventType.ExportedReviewPack => Localization.LibraryStrings.History_EventExportedReviewPack,
            LibraryHistoryEventType.SavedSearchRun => Localization.LibraryStrings.History_EventSavedSearch,
            _ => type.ToString()
        };
}
