/*
 * Persists named sets of archive folders as one indented JSON list under the user's local
 * application data folder. Reads go through LoadAll, which turns any failure into an empty list.
 * Writes run read-modify-write: Upsert and TryRemove load through TryLoadForUpdate, change the
 * list in memory, and hand it to SaveAll, which rewrites the whole file. Groups are matched by Id,
 * ignoring case.
 */
using System.IO;
using System.Text.Json;
using GalroVik.Preview;

namespace GalroVik.Preview.Services;

/// <summary>Saved archive folder lenses (named folder selections) on disk.</summary>
internal static class LibraryArchiveGroupStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The path is rebuilt on each call, under a folder named by
    /// PreviewBootstrap.Options.StorageBaseName.
    /// </summary>
    internal static string GetStorePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PreviewBootstrap.Options.StorageBaseName,
            "library-archive-groups.json");

    /// <summary>
    /// Missing, unreadable and unparsable files, and a JSON null, all yield an empty list, so
    /// callers cannot tell these cases apart.
    /// </summary>
    public static IReadOnlyList<ArchiveGroupEntry> LoadAll()
    {
        try
        {
            var path = GetStorePath();
            if (!File.Exists(path))
            {
                return Array.Empty<ArchiveGroupEntry>();
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<ArchiveGroupEntry>>(json, JsonOptions) ?? new List<ArchiveGroupEntry>();
        }
        catch
        {
            return Array.Empty<ArchiveGroupEntry>();
        }
    }

    /// <summary>
    /// Most recently used come first, with ties broken by name ignoring case; Upsert stamps
    /// LastUsedUtc, so a group that was just saved sorts first.
    /// </summary>
    public static IReadOnlyList<ArchiveGroupEntry> LoadSorted()
    {
        return LoadAll()
            .OrderByDescending(g => g.LastUsedUtc)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static ArchiveGroupEntry? TryGet(string id)
    {
        // A blank id returns null without touching the disk.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return LoadAll().FirstOrDefault(g =>
            string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static ArchiveGroupEntry Upsert(ArchiveGroupEntry group)
    {
        ArgumentNullException.ThrowIfNull(group);

        // A fresh copy is stored rather than the caller's object. A blank Id gets a new
        // 32-hex-digit Guid, the name is trimmed, and blank folder paths are dropped. The
        // remaining paths are normalized and deduplicated ignoring case. CreatedUtc is kept and
        // LastUsedUtc is set to now.
        var stored = new ArchiveGroupEntry
        {
            Id = string.IsNullOrWhiteSpace(group.Id) ? Guid.NewGuid().ToString("N") : group.Id,
            Name = group.Name.Trim(),
            FolderPaths = group.FolderPaths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(LibrarySavedLibraryStore.NormalizeFolderPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            CreatedUtc = group.CreatedUtc,
            LastUsedUtc = DateTimeOffset.UtcNow
        };

        var groups = TryLoadForUpdate();
        // When the file exists but cannot be read, nothing is written, so the existing file is
        // left alone; the normalized copy is still returned, so a non-null result does not prove
        // the group was saved.
        if (groups is null)
        {
            return stored;
        }
        // An entry with the same Id, ignoring case, is replaced in place and keeps its list
        // position; otherwise the group is appended.
        var index = groups.FindIndex(g => string.Equals(g.Id, stored.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            groups[index] = stored;
        }
        else
        {
            groups.Add(stored);
        }

        // SaveAll swallows failures, so the returned entry may not be on disk even after this
        // call.
        SaveAll(groups);
        return stored;
    }

    public static bool TryRemove(string id)
    {
        var groups = TryLoadForUpdate();
        if (groups is null)
        {
            return false;
        }
        // RemoveAll drops every entry with that Id; the file is only rewritten when something was
        // actually removed.
        var removed = groups.RemoveAll(g =>
            string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed)
        {
            SaveAll(groups);
        }

        return removed;
    }

    /// <summary>
    /// Loads the groups before a write; null when the file exists but cannot be read, so callers
    /// do not overwrite it. A file that cannot be parsed is treated as empty.
    /// </summary>
    private static List<ArchiveGroupEntry>? TryLoadForUpdate()
    {
        try
        {
            var path = GetStorePath();
            if (!File.Exists(path))
            {
                return new List<ArchiveGroupEntry>();
            }

            var json = File.ReadAllText(path);
            try
            {
                return JsonSerializer.Deserialize<List<ArchiveGroupEntry>>(json, JsonOptions) ?? new List<ArchiveGroupEntry>();
            }
            catch (JsonException)
            {
                // Going on with an empty list means the next save replaces the unparsable file
                // with the current group list.
                return new List<ArchiveGroupEntry>();
            }
        }
        catch
        {
            return null;
        }
    }

    private static void SaveAll(IEnumerable<ArchiveGroupEntry> groups)
    {
        try
        {
            var path = GetStorePath();
            var directory = Path.GetDirectoryName(path);
            // Creates the folder on first save; CreateDirectory does nothing when the folder
            // already exists.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The whole list is rewritten in one call, and any exception from folder creation,
            // serialization or writing is swallowed.
            File.WriteAllText(path, JsonSerializer.Serialize(groups.ToList(), JsonOptions));
        }
        catch
        {
            // Best-effort persistence only.
        }
    }
}
