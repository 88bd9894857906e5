/*
 * Recognises PCL print streams by extension or header bytes and renders them to PDF or PNG by
 * running an external GhostPCL executable. FindGhostPcl searches bundled folders and then PATH a
 * single time, caching the result under a lock, and both CanConvert and TryConvert go through it.
 * TryConvert checks the input, prepares the output location, launches the tool with the pdfwrite
 * or png16m device, and drains its output under a two-minute limit. It judges success by a
 * non-empty output file, the exit code and any diagnostic text. SniffIsPcl lets image and other
 * print-stream signature checks decide first, then inspects at most 1024 header bytes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JalmeTra.Core.Conversion;

public static class PclDocumentConverter
{
    /// <summary>
    /// Extensions that alone mark a file as PCL; unlike PclExtensions this leaves out .prn, so
    /// HasStrongPclExtension rejects .prn files.
    /// </summary>
    private static readonly string[] StrongPclExtensions = [".pcl", ".pxl", ".px3", ".hp", ".hp2", ".hp3", ".hpp"];

    /// <summary>
    /// Wider set used by HasPclExtension; the only addition is .prn.
    /// </summary>
    private static readonly string[] PclExtensions = [".pcl", ".prn", ".pxl", ".px3", ".hp", ".hp2", ".hp3", ".hpp"];
    /// <summary>
    /// Guards _cachedPath and _searched so concurrent FindGhostPcl callers run the search only
    /// once.
    /// </summary>
    private static readonly object SearchLock = new();
    private static string? _cachedPath;
    /// <summary>
    /// Set before the search runs, so a failed search (null) is cached too and later calls in the
    /// same process never search again.
    /// </summary>
    private static bool _searched;

    public static bool HasStrongPclExtension(string path)
    {
        // GetExtension keeps the dot and returns empty when there is none, so "report" is rejected
        // while "A.PCL" matches through the case-insensitive comparer.
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) &&
               StrongPclExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    public static bool HasPclExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) &&
               PclExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Detects a PCL reset, a PJL header or an escape-heavy PCL prologue.</summary>
    public static bool SniffIsPcl(string path)
    {
        if (!File.Exists(path))
            return false;

        // A file that sniffs as an image is never treated as PCL, even if it contains escape
        // bytes.
        if (ImageFormatSniffer.TrySniff(path, out _))
            return false;

        // Other known print-stream signatures take precedence over the escape-count heuristic
        // below.
        if (LegacyContentSignatures.IsKnownNonPclPrintStream(path))
            return false;

        try
        {
            using var stream = File.OpenRead(path);
            if (stream.Length < 2)
                return false;

            Span<byte> header = stackalloc byte[1024];
            // One Read may return fewer bytes than the file holds; every check below uses only
            // what was read.
            var read = stream.Read(header);
            if (read < 2)
                return false;

            var h = header[..read];

            // ESC followed by 'E' at the very start counts as a PCL reset.
            if (h[0] == 0x1B && h[1] == (byte)'E')
                return true;

            // The nine-byte ESC %-12345X header needs read >= 9 before h[8] can be indexed.
            if (read >= 9 &&
                h[0] == 0x1B && h[1] == (byte)'%' &&
                h[2] == (byte)'-' && h[3] == (byte)'1' && h[4] == (byte)'2' &&
                h[5] == (byte)'3' && h[6] == (byte)'4' && h[7] == (byte)'5' &&
                h[8] == (byte)'X')
                return true;

            // PCL 5 style prologue: many ESC sequences.
            var escCount = 0;
            for (var i = 0; i < read; i++)
            {
                if (h[i] == (byte)0x1B)
                    escCount++;
            }

            // Both limits must hold: a 40-byte file with 10 ESC bytes fails on length, and a full
            // 1024-byte header with 7 ESC bytes fails on count.
            return escCount >= 8 && read >= 64;
        }
        catch
        {
            // I/O failures such as a locked or unreadable file make it count as non-PCL instead of
            // propagating.
            return false;
        }
    }

    /// <summary>
    /// The first use triggers the one-time search.
    /// </summary>
    public static bool CanConvert => FindGhostPcl() is not null;

    /// <summary>
    /// Whether GhostPCL renders straight to the given output format.
    /// </summary>
    public static bool SupportsDirectOutput(OutputFormat format) => format switch
    {
        OutputFormat.Pdf => true,
        OutputFormat.Png => true,
        OutputFormat.Auto => false,
        _ => false
    };

    /// <summary>
    /// Locates GhostPCL: a pcl6/gpcl6 executable bundled under the app directory
    /// (GhostPCL\) or anywhere on PATH.
    /// </summary>
    public static string? FindGhostPcl()
    {
        lock (SearchLock)
        {
            if (_searched)
                return _cachedPath;

            _searched = true;

            var baseDir = AppContext.BaseDirectory;
            // The subfolder follows the operating system's bitness, not the current process's.
            var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // Checked in this order, so a copy under GhostPCL wins over the ImageMagick folders
            // and the bare app directory.
            string[] candidates =
            [
                Path.Combine(baseDir, "GhostPCL", "gpcl6win64.exe"),
                Path.Combine(baseDir, "GhostPCL", "pcl6.exe"),
                Path.Combine(baseDir, "GhostPCL", "gpcl6.exe"),
                Path.Combine(baseDir, "ImageMagick", arch, "pcl6.exe"),
                Path.Combine(baseDir, "ImageMagick", "pcl6.exe"),
                Path.Combine(baseDir, "pcl6.exe")
            ];

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    _cachedPath = Path.GetFullPath(candidate);
                    return _cachedPath;
                }
            }

            // PATH is consulted only when no bundled copy exists; each name is tried across every
            // PATH entry before the next name, so gpcl6win64.exe anywhere on PATH beats pcl6.exe
            // in an earlier entry.
            foreach (var name in new[] { "gpcl6win64.exe", "pcl6.exe", "gpcl6.exe" })
            {
                var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Entries are split on ';'; blank segments, for example from a trailing ';', are
                // skipped below.
                foreach (var dir in pathEnv.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(dir))
                        continue;

                    var candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate))
                    {
                        _cachedPath = Path.GetFullPath(candidate);
                        return _cachedPath;
                    }
                }
            }

            _cachedPath = null;
            return null;
        }
    }

    public static bool TryConvertToPdf(string inputPath, string outputPath, out string? error)
        => TryConvert(inputPath, outputPath, "pdfwrite", out error);

    /// <summary>
    /// png16m produces 24-bit colour PNG output.
    /// </summary>
    public static bool TryConvertToPng(string inputPath, string outputPath, out string? error)
        => TryConvert(inputPath, outputPath, "png16m", out error);

    private static bool TryConvert(string inputPath, string outputPath, string device, out string? error)
    {
        error = null;
        if (!File.Exists(inputPath))
        {
            error = "PCL input file was not found.";
            return false;
        }

        var ghost = FindGhostPcl();
        if (ghost is null)
        {
            error = "GhostPCL (gpcl6/pcl6) was not found. Bundle it under GhostPCL\\ next to the app.";
            return false;
        }

        try
        {
            var outDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // Removing a stale file first lets the existence and length check after rendering show
            // whether this run wrote it.
            if (File.Exists(outputPath))
                File.Delete(outputPath);

            // An output path holding '%' is rendered into a temp file first and then
            // copied to the requested path.
            var indirectPage = outputPath.Contains('%', StringComparison.Ordinal);
            // The temp name keeps the output's extension and uses a hyphen-free GUID, so it
            // contains no '%' itself.
            var renderOutput = indirectPage
                ? Path.Combine(
                    Path.GetTempPath(),
                    "lfc-pcl-" + Guid.NewGuid().ToString("N") + Path.GetExtension(outputPath))
                : outputPath;

            try
            {
                // -dNOPAUSE -dBATCH: ghostpcl renders every page and exits.
                var workDir = Path.GetDirectoryName(ghost);
                // Shell execution stays off so both streams can be redirected; the working
                // directory falls back to the app base directory when the executable path has no
                // directory part.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ghost,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = string.IsNullOrEmpty(workDir)
                        ? AppContext.BaseDirectory
                        : workDir
                };
                // ArgumentList quotes each entry separately, so paths containing spaces need no
                // manual escaping.
                foreach (var argument in new[]
                         {
                             "-dNOPAUSE", "-dBATCH", "-dSAFER", "-dQUIET", "-sDEVICE=" + device,
                             "-sOutputFile=" + renderOutput, inputPath
                         })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = new Process
                {
                    StartInfo = startInfo
                };

                process.Start();
                // Stderr and stdout are drained concurrently while waiting so neither pipe can
                // fill, and the 120-second limit applies from process start.
                var stderrTask = process.StandardError.ReadToEndAsync();
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                // WaitForExit takes milliseconds: 120_000 is two minutes.
                if (!process.WaitForExit(120_000))
                {
                    // Kill(true) also ends child processes; failures, e.g. when the process has
                    // already exited, are ignored.
                    try { process.Kill(true); } catch { /* best effort */ }
                    error = "GhostPCL timed out while rendering the PCL print stream.";
                    return false;
                }

                // The process has exited here, so these reads finish once both pipes reach end of
                // stream.
                var stderr = stderrTask.Result;
                var stdout = stdoutTask.Result;

                if (indirectPage && File.Exists(renderOutput))
                {
                    File.Copy(renderOutput, outputPath, overwrite: true);
                    try
                    {
                        File.Delete(renderOutput);
                    }
                    catch
                    {
                        // best effort
                    }
                }

                // Missing or zero-byte output is a failure whatever the exit code; stderr is
                // preferred over stdout for the message.
                if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                {
                    var combined = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                    error = string.IsNullOrWhiteSpace(combined)
                        ? "GhostPCL produced no output."
                        : "GhostPCL failed: " + combined.Trim();
                    return false;
                }

                // A non-zero exit with diagnostic output is fatal: the output file is discarded.
                if (process.ExitCode != 0)
                {
                    var combined = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                    if (!string.IsNullOrWhiteSpace(combined))
                    {
                        error = $"GhostPCL exit {process.ExitCode}: {combined.Trim()}";
                        try
                        {
                            File.Delete(outputPath);
                        }
                        catch
                        {
                            // best effort
                        }

                        return false;
                    }
                }

                // Reached when output exists and either the exit code is 0 or the tool wrote
                // nothing to either stream.
                return true;
            }
            finally
            {
                // Runs on every exit path, timeout included, and removes the temp file if the copy
                // step did not.
                if (indirectPage && File.Exists(renderOutput))
                {
                    try
                    {
                        File.Delete(renderOutput);
                    }
                    catch
                    {
                        // best effort
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from directory creation, deletion, process start or copying all end up here,
            // so the method reports failure through error instead of throwing.
            error = "PCL conversion failed: " + ex.Message;
            return false;
        }
    }
}
