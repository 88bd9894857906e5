using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>
/// The tag index cached beside the library's full-text index, with the fingerprint of the file set
/// it was built for.
/// </summary>
internal static class LibraryTagIndexStore
{
    public static string GetSidecarPath(string libraryRoot) =>
        Path.ChangeExtension(LibraryIndexService.GetIndexDbPath(libraryRoot), ".tags.json");

    /// <summary>The cached index only when it was saved for this fingerprint.</summary>
    public static LibraryTagIndex? TryLoad(string libraryRoot, string fingerprint)
    {
        var sidecar = Read(libraryRoot);
        return sidecar != null && string.Equals(sidecar.Fingerprint, fingerprint, StringComparison.Ordinal)
            ? sidecar.Index
            : null;
    }

    /// <summary>The cached index whatever file set it was saved for.</summary>
    public static LibraryTagIndex? TryLoadAny(string libraryRoot) => Read(libraryRoot)?.Index;

    public static void Save(string libraryRoot, string? fingerprint, LibraryTagIndex index)
    {
        var path = GetSidecarPath(libraryRoot);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Sidecar { Fingerprint = fingerprint, Index = index }));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Stamps the cached index with the fingerprint of the library's current files, once the
    /// background indexer has brought it up to date with them.
    /// </summary>
    public static void FinalizeFingerprint(string libraryRoot, IReadOnlyList<LibraryIndexDocument> docs, CancellationToken cancellationToken)
    {
        var index = TryLoadAny(libraryRoot);
        cancellationToken.ThrowIfCancellationRequested();
        if (index != null)
            Save(libraryRoot, LibraryIndexService.ComputeFingerprint(docs), index);
    }

    private static Sidecar? Read(string libraryRoot)
    {
        try
        {
            var path = GetSidecarPath(libraryRoot);
            return File.Exists(path) ? JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private sealed class Sidecar
    {
        public string? Fingerprint { get; set; }

        public LibraryTagIndex? Index { get; set; }
    }
}
