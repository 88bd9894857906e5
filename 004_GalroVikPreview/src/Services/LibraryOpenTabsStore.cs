using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>The document tabs a library had open, by relative path, and which one was active.</summary>
internal sealed class LibraryOpenTabsState
{
    public List<string> Paths { get; set; } = new();
    public string ActiveRelativePath { get; set; } = "";
}

/// <summary>
/// Persists the open document tabs per library root under
/// <c>%LocalAppData%/&lt;storageBase&gt;/library-open-tabs.json</c>, so the next launch can restore them.
/// </summary>
internal static class LibraryOpenTabsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string GetStorePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, PreviewBootstrap.Options.StorageBaseName, "library-open-tabs.json");
    }

    private static Dictionary<string, LibraryOpenTabsState> LoadAll()
    {
        try
        {
            var path = GetStorePath();
            if (!File.Exists(path))
                return new Dictionary<string, LibraryOpenTabsState>(StringComparer.OrdinalIgnoreCase);
            var stored = JsonSerializer.Deserialize<Dictionary<string, LibraryOpenTabsState>>(File.ReadAllText(path), JsonOptions);
            return stored is null
                ? new Dictionary<string, LibraryOpenTabsState>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, LibraryOpenTabsState>(stored, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, LibraryOpenTabsState>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Never null: a library with nothing saved gets an empty state.</summary>
    public static LibraryOpenTabsState TryLoad(string libraryRoot) =>
        LoadAll().TryGetValue(LibraryBookmarkStore.NormalizeLibraryRoot(libraryRoot), out var state)
            ? state
            : new LibraryOpenTabsState();

    public static void Save(string libraryRoot, IReadOnlyList<string> relativePaths, string activeRelativePath)
    {
        try
        {
            var all = LoadAll();
            all[LibraryBookmarkStore.NormalizeLibraryRoot(libraryRoot)] = new LibraryOpenTabsState
            {
                Paths = relativePaths.ToList(),
                ActiveRelativePath = activeRelativePath ?? "",
            };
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
