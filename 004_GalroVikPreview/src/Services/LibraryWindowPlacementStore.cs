using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>Where the library window was last shown, in device-independent units.</summary>
internal sealed record LibraryWindowPlacementRecord(double Left, double Top, double Width, double Height, bool IsMaximized);

/// <summary>
/// Keeps the library window's last placement in
/// <c>%LocalAppData%/&lt;storageBase&gt;/library-window.json</c>.
/// </summary>
internal static class LibraryWindowPlacementStore
{
    private static string GetStorePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PreviewBootstrap.Options.StorageBaseName,
            "library-window.json");

    /// <summary>
    /// Returns null when the file is missing or unreadable, when its JSON is invalid, or when it
    /// holds a JSON null. The caller then has no placement to restore.
    /// </summary>
    public static LibraryWindowPlacementRecord? Load()
    {
        try
        {
            var path = GetStorePath();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LibraryWindowPlacementRecord>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder first, since it may not exist before the first save. Any failure is
    /// ignored and leaves the previous file as it was.
    /// </summary>
    public static void Save(LibraryWindowPlacementRecord record)
    {
        try
        {
            var path = GetStorePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(record));
        }
        catch
        {
            /* ignore — best-effort persistence */
        }
    }
}
