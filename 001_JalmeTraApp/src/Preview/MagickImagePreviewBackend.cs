using GalroVik.Preview.Abstractions;

namespace JalmeTra.App.Preview;

/// <summary>
/// ImageMagick-backed implementation of <see cref="IImagePreviewBackend"/>.
/// Looks for <c>magick.exe</c> under <c>ImageMagick\x64</c> and <c>ImageMagick\x86</c>
/// next to the app, then walks up from the app directory checking
/// <c>ImageMagick\x64\magick.exe</c> and the
/// <c>HEIC\HEICConverter\Assets\ImageMagick-…\magick.exe</c> layout at each level,
/// then falls back to <c>PATH</c>.
/// </summary>
public sealed class MagickImagePreviewBackend : IImagePreviewBackend
{
    /// <summary>
    /// Compared case-insensitively against the extension including its leading dot.
    /// </summary>
    private static readonly string[] ImageExtensions =
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif"
    };

    private string? _cachedMagickPath;
    /// <summary>
    /// Separate flag so a null result, meaning not found, is also cached and the search is not
    /// repeated.
    /// </summary>
    private bool _resolved;

    public bool IsImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var ext = System.IO.Path.GetExtension(path);
        // Files with no extension are never treated as images.
        if (string.IsNullOrEmpty(ext)) return false;
        foreach (var known in ImageExtensions)
        {
            if (string.Equals(ext, known, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public string? FindMagickPath()
    {
        // Not synchronised: concurrent first calls may each run the search, with the same result.
        if (_resolved) return _cachedMagickPath;
        _cachedMagickPath = ResolveMagickPath();
        _resolved = true;
        return _cachedMagickPath;
    }

    /// <summary>
    /// First existing candidate wins, so the order of EnumerateMagickCandidates is the priority
    /// order.
    /// </summary>
    private static string? ResolveMagickPath()
    {
        foreach (var candidate in EnumerateMagickCandidates())
        {
            try
            {
                // Malformed PATH entries can make the file check or path normalisation throw; such
                // candidates are skipped.
                if (System.IO.File.Exists(candidate))
                    return System.IO.Path.GetFullPath(candidate);
            }
            catch
            {
                // Ignore unreadable candidate paths.
            }
        }
        return null;
    }

    private static IEnumerable<string> EnumerateMagickCandidates()
    {
        var baseDir = AppContext.BaseDirectory;

        // 1) Bundled copy under ImageMagick\<arch>\ next to the app.
        yield return System.IO.Path.Combine(baseDir, "ImageMagick", "x64", "magick.exe");
        yield return System.IO.Path.Combine(baseDir, "ImageMagick", "x86", "magick.exe");

        // 2) Walk up from the app directory looking for
        //    (…/HEIC/HEICConverter/Assets/ImageMagick-*/magick.exe) or
        //    (…/ImageMagick/x64/magick.exe).
        System.IO.DirectoryInfo? dir;
        // A bad base directory skips the walk-up stage but still allows the PATH search.
        try { dir = new System.IO.DirectoryInfo(baseDir); }
        catch { dir = null; }

        // At most 8 levels: the app directory and its 7 ancestors, stopping earlier at the root.
        for (int i = 0; i < 8 && dir is not null; i++)
        {
            yield return System.IO.Path.Combine(dir.FullName, "ImageMagick", "x64", "magick.exe");
            yield return System.IO.Path.Combine(
                dir.FullName,
                "HEIC", "HEICConverter", "Assets",
                "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64", "magick.exe");
            dir = dir.Parent;
        }

        // 3) Finally, every directory on PATH.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Lazy: PATH is read only if every earlier candidate was missing.
        foreach (var entry in path.Split(System.IO.Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            yield return System.IO.Path.Combine(entry, "magick.exe");
        }
    }
}
