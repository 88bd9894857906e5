/*
 * Decides whether a file can be previewed. An existing file with an extension WPF decodes
 * qualifies; otherwise the host's optional image backend decides.
 */
using System.IO;

namespace GalroVik.Preview.Preview;

public static class ImagePreviewService
{
    /// <summary>Formats WPF decodes itself; the host's image backend may accept more.</summary>
    private static readonly HashSet<string> NativeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".ico"
    };

    public static bool IsPreviewable(string path)
    {
        if (!File.Exists(path))
            return false;

        if (NativeExtensions.Contains(Path.GetExtension(path)))
            return true;

        // Returns false when no backend is configured. Reading Options throws if the host hasn't
        // configured the library yet.
        return PreviewBootstrap.Options.ImageBackend?.IsImage(path) == true;
    }
}
