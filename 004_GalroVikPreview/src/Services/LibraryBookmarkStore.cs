/*
 * Keeps the bookmark groups of every library in one JSON file, keyed by a normalized library root.
 * Each save reads the whole file, replaces one library's entry and writes everything back. Load
 * and save both swallow I/O and parse errors, so an unreadable file reads as having no bookmarks,
 * and a failed save leaves the file as it was.
 */
using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>A bookmarked file of a library, by its path relative to the library root.</summary>
internal sealed class LibraryBookmarkItem
{
    public string RelativePath { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>A named group of bookmarks, shown as one branch of the bookmarks tree.</summary>
internal sealed class LibraryBookmarkGroup
{
    public string Name { get; set; } = "";
    public List<LibraryBookmarkItem> Items { get; set; } = new();
}

/// <summary>Everything bookmarked in one library, in the order the user arranged it.</summary>
internal sealed class LibraryBookmarkLibraryState
{
    public List<LibraryBookmarkGroup> Groups { get; set; } = new();
}

/// <summary>
/// Persists bookmark groups per library root under
/// <c>%LocalAppData%/&lt;storageBase&gt;/library-bookmarks.json</c>.
/// </summary>
internal static class LibraryBookmarkStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string GetStorePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, PreviewBootstrap.Options.StorageBaseName, "library-bookmarks.json");
    }

    /// <summary>
    /// Roots are made absolute, stripped of trailing slashes and lowercased, so C:\Lib\ and c:\lib
    /// map to one entry.
    /// </summary>
    internal static string NormalizeLibraryRoot(string libraryRoot) =>
        Path.GetFullPath(libraryRoot).TrimEnd('\\', '/').ToLowerInvariant();

    private static Dictionary<string, LibraryBookmarkLibraryState> LoadAll()
    {
        try
        {
            var path = GetStorePath();
            if (!File.Exists(path))
                return new Dictionary<string, LibraryBookmarkLibraryState>(StringComparer.OrdinalIgnoreCase);
            // Stored entries are copied into a case-insensitive dictionary. Two stored keys
            // differing only in case would throw in that copy and fall through to the empty
            // result.
            var stored = JsonSerializer.Deserialize<Dictionary<string, LibraryBookmarkLibraryState>>(File.ReadAllText(path), JsonOptions);
            return stored is null
                ? new Dictionary<string, LibraryBookmarkLibraryState>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, LibraryBookmarkLibraryState>(stored, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, LibraryBookmarkLibraryState>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A library with no entry gets a fresh empty state, which is not written to the file until it
    /// is passed to SaveForLibrary.
    /// </summary>
    public static LibraryBookmarkLibraryState LoadForLibrary(string libraryRoot) =>
        LoadAll().TryGetValue(NormalizeLibraryRoot(libraryRoot), out var state)
            ? state
            : new LibraryBookmarkLibraryState();

    public static void SaveForLibrary(string libraryRoot, LibraryBookmarkLibraryState state)
    {
        try
        {
            // Loading every entry first keeps the other libraries' bookmarks when this one is
            // replaced.
            var all = LoadAll();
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
}
