/*
 * Runs ImageMagick to convert image files and embedded graphics. FindMagick searches once under a
 * lock and caches the result, including a failed search, so later calls in the process reuse it.
 * ConvertAsync and TryConvertToPng both run magick through RunAsync with a five-minute limit. Both
 * judge success by a non-empty output file rather than the exit code. TryConvertToPng works in its
 * own temporary folder and blocks until the run ends.
 */
namespace JalmeTra.Core.Conversion;

/// <summary>
/// Runs ImageMagick's <c>magick</c>: the copy bundled under ImageMagick\ next to the app, else the
/// first one on PATH.
/// </summary>
public static class ImageMagickCli
{
    private static readonly object SearchLock = new();
    private static string? _cachedPath;
    /// <summary>
    /// Separates "not searched yet" from "searched and found nothing", which a null _cachedPath
    /// alone cannot.
    /// </summary>
    private static bool _searched;

    private static string? FindMagick()
    {
        lock (SearchLock)
        {
            if (_searched)
                return _cachedPath;
            // Set before the search so a null result is remembered too and the search is not
            // repeated.
            _searched = true;

            var baseDir = AppContext.BaseDirectory;
            var candidates = new List<string>
            {
                Path.Combine(baseDir, "ImageMagick", "x64", "magick.exe"),
                Path.Combine(baseDir, "ImageMagick", "x86", "magick.exe"),
                Path.Combine(baseDir, "ImageMagick", "magick.exe"),
            };
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir))
                    continue;
                candidates.Add(Path.Combine(dir, "magick.exe"));
                candidates.Add(Path.Combine(dir, "magick"));
            }

            _cachedPath = candidates.FirstOrDefault(File.Exists);
            return _cachedPath;
        }
    }

    /// <summary>
    /// Converts an image to <paramref name="format"/> (JPG, PNG, GIF, BMP, TIFF, WEBP, PDF); the first
    /// frame only for single-image targets.
    /// </summary>
    public static async Task<(bool Success, string? Error)> ConvertAsync(
        string inputPath, string outputPath, OutputFormat format, CancellationToken cancellationToken)
    {
        var magick = FindMagick();
        if (magick is null)
            return (false, "ImageMagick (magick.exe) was not found.");

        // PDF, TIFF and GIF keep every frame; other targets read only frame [0], so scan.tif to
        // PNG passes scan.tif[0].
        var multiFrame = format is OutputFormat.Pdf or OutputFormat.Tiff or OutputFormat.Gif;
        var outDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outDir))
            Directory.CreateDirectory(outDir);
        // An old output would look like success to the size check below, so it is removed first.
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        // The target extension without its dot becomes an explicit format prefix (.png gives
        // png:path), so the requested format is used whatever the output name says.
        var (exitCode, stderr) = await RunAsync(magick,
            [multiFrame ? inputPath : inputPath + "[0]", format.GetExtension().TrimStart('.') + ":" + outputPath],
            cancellationToken).ConfigureAwait(false);
        // The exit code does not decide the result; it only goes into the error text.
        if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
            return (true, null);
        return (false, $"ImageMagick exit {exitCode}: {stderr.Trim()}");
    }

    /// <summary>Converts an embedded graphic (named by its extension, e.g. ".wpg", ".bmp") to PNG bytes.</summary>
    public static bool TryConvertToPng(byte[] bytes, string extension, out byte[] png)
    {
        png = Array.Empty<byte>();
        var magick = FindMagick();
        if (magick is null || bytes.Length == 0)
            return false;

        // Each call gets its own temporary folder, so parallel calls cannot overwrite each other's
        // files; the folder is removed in finally.
        var work = Path.Combine(Path.GetTempPath(), "lfc-magick-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // The extension tells magick how to read the bytes; with none, .bin is used.
            var input = Path.Combine(work, "graphic" + (string.IsNullOrEmpty(extension) ? ".bin" : extension));
            var output = Path.Combine(work, "graphic.png");
            File.WriteAllBytes(input, bytes);
            // Waits synchronously with no cancellation, and ignores the exit code; the output file
            // alone decides.
            RunAsync(magick, [input + "[0]", "png:" + output], CancellationToken.None).GetAwaiter().GetResult();
            if (!File.Exists(output) || new FileInfo(output).Length == 0)
                return false;
            png = File.ReadAllBytes(output);
            return true;
        }
        catch
        {
            // Any failure while writing, running or reading gives false and leaves png empty.
            return false;
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { /* best effort */ }
        }
    }

    private static async Task<(int ExitCode, string StdErr)> RunAsync(
        string magick, string[] arguments, CancellationToken cancellationToken)
    {
        var run = await ToolProcess.RunAsync(magick, arguments, TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false);
        // A null run result is reported as exit code -1 with a timeout message.
        return run is { } done ? (done.ExitCode, done.StdErr) : (-1, "ImageMagick timed out.");
    }
}
