/*
 * Keeps a per-user JSON list of library folders with their display names, pin flags, timestamps
 * and file counts. Every changing method loads the whole list, edits it in memory and writes the
 * whole list back, so no state outlives a call apart from the serializer options. Folders are
 * matched through a lowercased normalized key, while stored paths keep their casing. Read errors
 * produce an empty list and write errors are swallowed, so an unreadable file looks empty and the
 * next successful save replaces it.
 */
using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>
/// Registry of recently opened library roots. Backed by <c>library-saved-libraries.json</c>
/// in the app's per-user data folder.
/// </summary>
internal static class LibrarySavedLibraryStore
{
    /// <summary>
    /// Indentation only affects writing; LoadAll passes the same options when parsing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string GetStorePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, PreviewBootstrap.Options.StorageBaseName, "library-saved-libraries.json");
    }

    internal static string NormalizeFolderPath(string? folderPath)
    {
        // Throws on null, empty or invalid input. Trailing separators are trimmed so "C:\Lib\" and
        // "C:\Lib" match. A root such as "C:\" keeps its separator.
        var full = Path.GetFullPath(folderPath!);
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var trimmed = full.TrimEnd('\\', '/');
        // Worked cases: "C:\" trims to "C:" (2 characters), which is shorter than its root "C:\"
        // (3), so the root is returned; "C:\Lib\" trims to "C:\Lib" (6), which is kept.
        return trimmed.Length < root.Length ? root : trimmed;
    }

    private static string NormalizeKey(string? folderPath)
    {
        // Lowercasing is only for comparison; under StringComparison.Ordinal, "C:\Lib" and
        // "c:\lib" then yield the same key.
        return NormalizeFolderPath(folderPath).ToLowerInvariant();
    }

    public static IReadOnlyList<SavedLibraryEntry> LoadAll()
    {
        try
        {
            var path = GetStorePath();
            if (!File.Exists(path))
                return [];

            var stored = JsonSerializer.Deserialize<List<SavedLibraryEntry>>(File.ReadAllText(path), JsonOptions);
            // A file holding the JSON literal null deserializes to null, which becomes an empty
            // list.
            return stored ?? [];
        }
        catch
        {
            return [];
        }
    }

    public static void SaveAll(IEnumerable<SavedLibraryEntry> entries)
    {
        try
        {
            var path = GetStorePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Failures here are not reported, so callers such as Upsert still return as if the
            // write succeeded.
            File.WriteAllText(path, JsonSerializer.Serialize(entries.ToList(), JsonOptions));
        }
        catch
        {
            /* ignore — best-effort persistence */
        }
    }

    public static SavedLibraryEntry Upsert(
        string folderPath,
        DateTimeOffset? lastOpenedUtc = null,
        DateTimeOffset? lastIndexedUtc = null,
        int? fileCount = null,
        string? displayName = null)
    {
        // An invalid folderPath throws here, before the store is read, and the exception reaches
        // the caller.
        var normalized = NormalizeFolderPath(folderPath);
        var pathKey = NormalizeKey(normalized);
        var entries = LoadAll().ToList();
        var existing = entries.FirstOrDefault(e => string.Equals(
            NormalizeKey(e.FolderPath),
            pathKey,
            StringComparison.Ordinal));

        if (existing is null)
        {
            // "C:\Lib" gives "Lib"; a drive root such as "C:\" gives an empty name, so the
            // normalized path itself becomes the display name unless one is passed.
            var defaultName = Path.GetFileName(normalized.TrimEnd('\\', '/'));
            // A new row's last-opened time defaults to now when the caller passes none.
            existing = new SavedLibraryEntry
            {
                FolderPath = normalized,
                DisplayName = !string.IsNullOrWhiteSpace(displayName)
                    ? displayName!.Trim()
                    : defaultName is { Length: > 0 }
                        ? defaultName
                        : normalized,
                LastOpenedUtc = lastOpenedUtc ?? DateTimeOffset.UtcNow,
            };
            entries.Add(existing);
        }
        else
        {
            // Overwriting with the normalized form adopts the caller's casing for a row that
            // matched case-insensitively.
            existing.FolderPath = normalized;
            // For an existing row, an omitted timestamp or a blank name leaves the stored value
            // unchanged.
            if (lastOpenedUtc is { } open)
                existing.LastOpenedUtc = open;
            if (!string.IsNullOrWhiteSpace(displayName))
                existing.DisplayName = displayName.Trim();
        }

        // These two updates apply to both new and existing rows.
        if (lastIndexedUtc is { } idx)
            existing.LastIndexedUtc = idx;
        if (fileCount is { } count)
            existing.FileCount = count;

        // The list is written even when nothing changed; the returned object is the in-memory row,
        // so later edits to it are not saved without another call.
        SaveAll(entries);
        return existing;
    }

    public static bool TryRename(string id, string newDisplayName)
    {
        if (string.IsNullOrWhiteSpace(newDisplayName))
            return false;

        var entries = LoadAll().ToList();
        // Ids are compared with ordinal string equality.
        var entry = entries.FirstOrDefault(e => e.Id == id);
        if (entry is null)
            return false;

        entry.DisplayName = newDisplayName.Trim();
        SaveAll(entries);
        return true;
    }

    public static bool TrySetPinned(string id, bool pinned)
    {
        var entries = LoadAll().ToList();
        var entry = entries.FirstOrDefault(e => e.Id == id);
        if (entry is null)
            return false;

        entry.IsPinned = pinned;
        SaveAll(entries);
        return true;
    }

    public static bool TryRemove(string id)
    {
        var entries = LoadAll().ToList();
        // Every row with the id is removed, and the file is rewritten only when at least one was.
        var removed = entries.RemoveAll(e => e.Id == id) > 0;
        if (removed)
            SaveAll(entries);
        return removed;
    }

    /// <summary>Removes a registry row by normalized folder path (e.g. after the folder was deleted).</summary>
    public static bool TryRemoveByFolderPath(string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return false;

        string key;
        try
        {
            // Unlike Upsert, an unparsable path yields false instead of throwing.
            key = NormalizeKey(folderPath.Trim());
        }
        catch
        {
            return false;
        }

        var entries = LoadAll().ToList();
        // Rows with a blank FolderPath are skipped first, since normalizing them would throw.
        var removed = entries.RemoveAll(e => !string.IsNullOrWhiteSpace(e.FolderPath)
                                             && string.Equals(NormalizeKey(e.FolderPath), key, StringComparison.Ordinal)) > 0;
        if (removed)
            SaveAll(entries);
        return removed;
    }

    public static bool TryClearAll()
    {
        var entries = LoadAll().ToList();
        // Nothing is written when the list is already empty.
        if (entries.Count == 0)
            return false;

        // Clearing writes an empty JSON array rather than deleting the file.
        SaveAll([]);
        return true;
    }

    public static IReadOnlyList<SavedLibraryEntry> LoadSorted()
    {
        // Pinned rows come first, then the newest LastOpenedUtc, then the name ignoring case; two
        // unpinned rows opened at the same moment sort "alpha" before "Beta".
        return LoadAll()
            .OrderByDescending(e => e.IsPinned)
            .ThenByDescending(e => e.LastOpenedUtc)
            .ThenBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
