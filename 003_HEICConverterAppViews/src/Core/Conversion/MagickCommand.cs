/*
 * Locates an ImageMagick executable and runs it as a child process, returning its exit code, raw
 * standard output and error text. Find's result is what callers pass to RunAsync as the program to
 * start.
 */
using System.IO;
using System.Diagnostics;

namespace HEICConverter.Core.Conversion;

/// <summary>
/// Finds ImageMagick's magick.exe where the product bundles it next to the app, else on PATH, and
/// runs it.
/// </summary>
internal static class MagickCommand
{
    public static string? Find()
    {
        var baseDir = AppContext.BaseDirectory;
        // Bundled copies come first, so they win over any magick.exe found on PATH.
        var candidates = new List<string>
        {
            Path.Combine(baseDir, "Assets", "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64", "magick.exe"),
            Path.Combine(baseDir, "ImageMagick", "x64", "magick.exe")
        };
        // An unset PATH becomes a single empty entry. The blank check drops it, along with empty
        // segments such as a trailing separator.
        foreach (var entry in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (!string.IsNullOrWhiteSpace(entry))
                candidates.Add(Path.Combine(entry, "magick.exe"));
        }
        // Returns the first candidate that exists, in list order, or null when none does.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Runs magick with the arguments; returns its exit code, standard output bytes and standard error text.</summary>
    public static async Task<(int ExitCode, byte[] Output, string Error)> RunAsync(string magickPath, IEnumerable<string> args, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo(magickPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("ImageMagick could not be started.");
        using var output = new MemoryStream();
        // Both pipes are drained while the process runs, because waiting for exit first could
        // stall once a pipe buffer fills.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await Task.WhenAll(copy, error, process.WaitForExitAsync(cancellationToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed before rethrowing. A kill failure,
            // such as the process having already exited, is ignored.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        return (process.ExitCode, output.ToArray(), await error.ConfigureAwait(false));
    }
}
