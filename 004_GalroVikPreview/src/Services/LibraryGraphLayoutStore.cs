using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>The graph's node positions per library, saved beside the library's index.</summary>
internal static class LibraryGraphLayoutStore
{
    public static Dictionary<string, GraphNodeLayout>? TryLoad(string libraryRoot)
    {
        try
        {
            var path = GetPath(libraryRoot);
            if (!File.Exists(path))
                return null;
            var stored = JsonSerializer.Deserialize<Dictionary<string, GraphNodeLayout>>(File.ReadAllText(path));
            return stored == null ? null : new Dictionary<string, GraphNodeLayout>(stored, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void Save(string libraryRoot, Dictionary<string, GraphNodeLayout> layouts) =>
        File.WriteAllText(GetPath(libraryRoot), JsonSerializer.Serialize(layouts));

    private static string GetPath(string libraryRoot) =>
        Path.ChangeExtension(LibraryIndexService.GetIndexDbPath(libraryRoot), ".graph-layout.json");
}
