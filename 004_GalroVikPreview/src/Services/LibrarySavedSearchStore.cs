/*
 * Stores saved searches per library as one JSON object whose keys are normalized library roots and
 * whose values hold each library's search list. Every change loads the whole map, replaces one
 * library's state and writes the whole map back, so entries for other libraries survive the write.
 * Lookups ignore case twice over: keys are lowercased and the in-memory dictionary uses a
 * case-insensitive comparer. Read failures yield an empty map, and write failures are swallowed.
 */
using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>
/// Persists named search chips per library root under
/// <c>%LocalAppData%/&lt;storageBase&gt;/library-saved-searches.json</c>.
/// </summary>
internal static class LibrarySavedSearchStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string GetStorePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, PreviewBootstrap.Options.StorageBaseName, "library-saved-searches.json");
    }

    private static string NormalizeLibraryRoot(string libraryRoot)
    {
        // Trailing separators are trimmed even from a root, so "C:\" becomes the key "c:"; an
        // invalid root throws.
        return Path.GetFullPath(libraryRoot).TrimEnd('\\', '/').ToLowerInvariant();
    }

    private static Dictionary<string, LibrarySavedSearchLibraryState> LoadAll()
    {
        try
        {
            var path = GetStorePath();
            if (!File.Exists(path))
                return new Dictionary<string, LibrarySavedSearchLibraryState>(StringComparer.OrdinalIgnoreCase);

            var json = File.ReadAllText(path);
            var stored = JsonSerializer.Deserialize<Dictionary<string, LibrarySavedSearchLibraryState>>(json, JsonOptions);
            // The deserialized dictionary is copied under a case-insensitive comparer; keys in the
            // file that differ only by case make that copy throw, and the catch then returns an
            // empty map.
            return stored is null
                ? new Dictionary<string, LibrarySavedSearchLibraryState>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, LibrarySavedSearchLibraryState>(stored, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, LibrarySavedSearchLibraryState>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static LibrarySavedSearchLibraryState LoadForLibrary(string libraryRoot)
    {
        var all = LoadAll();
        var key = NormalizeLibraryRoot(libraryRoot);
        // An unknown library gets a fresh state that is not stored until something saves it.
        return all.TryGetValue(key, out var state)
            ? state
            : new LibrarySavedSearchLibraryState();
    }

    public static void SaveForLibrary(string libraryRoot, LibrarySavedSearchLibraryState state)
    {
        try
        {
            var all = LoadAll();
            // The library's whole state is replaced, not merged.
            all[NormalizeLibraryRoot(libraryRoot)] = state;
            var path = GetStorePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(all, JsonOptions));
        }
        catch
        {
            /* ignore — best-effort persistence */
        }
    }

    /// <summary>
    /// There is no check for duplicate names or queries; each call appends a new entry.
    /// </summary>
    public static SavedSearchEntry Add(
        string libraryRoot,
        string name,
        string query,
        IEnumerable<string>? tagNames = null,
        string? extension = null,
        string? pathPrefix = null,
        LibraryFtsMatchMode matchMode = LibraryFtsMatchMode.And,
        bool titleOnly = false)
    {
        // An invalid libraryRoot throws here, because LoadForLibrary does not catch normalization
        // errors.
        var state = LoadForLibrary(libraryRoot);
        // Tags are trimmed, blanks dropped and duplicates removed ignoring case while keeping the
        // first spelling, so [" a", "A", "", "b"] becomes ["a", "b"]; the match mode is stored as
        // text, with anything other than Or written as "And".
        var entry = new SavedSearchEntry
        {
            Name = name.Trim(),
            Query = query?.Trim() ?? "",
            TagNames = (tagNames ?? Array.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Extension = string.IsNullOrWhiteSpace(extension) ? null : extension.Trim(),
            PathPrefix = string.IsNullOrWhiteSpace(pathPrefix) ? null : pathPrefix.Trim(),
            MatchMode = matchMode == LibraryFtsMatchMode.Or ? "Or" : "And",
            TitleOnly = titleOnly,
        };

        state.Searches.Add(entry);
        SaveForLibrary(libraryRoot, state);
        return entry;
    }

    public static bool TryRename(string libraryRoot, string id, string newName)
    {
        // A blank name is rejected before the store is read.
        if (string.IsNullOrWhiteSpace(newName))
            return false;

        var state = LoadForLibrary(libraryRoot);
        // Ids are compared with ordinal string equality.
        var entry = state.Searches.FirstOrDefault(s => s.Id == id);
        if (entry is null)
            return false;

        entry.Name = newName.Trim();
        SaveForLibrary(libraryRoot, state);
        return true;
    }

    public static bool TryRemove(string libraryRoot, string id)
    {
        var state = LoadForLibrary(libraryRoot);
        // All entries with the id are removed, and the file is written only if one was.
        var removed = state.Searches.RemoveAll(s => s.Id == id) > 0;
        if (removed)
            SaveForLibrary(libraryRoot, state);
        return removed;
    }

    public static bool TryTouchLastUsed(string libraryRoot, string id)
    {
        var state = LoadForLibrary(libraryRoot);
        var entry = state.Searches.FirstOrDefault(s => s.Id == id);
        if (entry is null)
            return false;

        // The time is taken in UTC at the moment of the call and saved immediately.
        entry.LastUsedUtc = DateTimeOffset.UtcNow;
        SaveForLibrary(libraryRoot, state);
        return true;
    }
}
