/*
 * Adds subtitle sidecar files next to the outputs converted from a video input. For each output
 * that exists it probes the original input, or the output if the input is gone, takes the first
 * text-extractable stream and extracts it to the output's name with the stream's preferred
 * extension. When that yields nothing it falls back to copying an .srt/.vtt that sits next to the
 * input. The probe and extract steps go through static hooks shared by all callers and guarded by
 * HookLock, or through FfmpegConverter when no hook is set. Failures for one output are logged and
 * skipped, while cancellation always propagates.
 */
namespace JalmeTra.Core.Conversion;

using System.IO;

/// <summary>
/// Copies embedded media soft-subtitle tracks to <c>.srt</c>/<c>.vtt</c> sidecars next to
/// converted outputs.
/// </summary>
public static class EmbeddedSubtitleCoordinator
{
    /// <summary>
    /// Both hook fields are assigned together under this lock. Readers copy a hook into a local
    /// under the lock and await it afterwards, so a hook swapped mid-run only affects later probe
    /// or extract calls.
    /// </summary>
    private static readonly object HookLock = new();
    private static Func<string, CancellationToken, Task<IReadOnlyList<SubtitleStreamInfo>>>? _probeHook;
    private static Func<string, SubtitleStreamInfo, string, CancellationToken, Task<(bool Success, string StdErrTail)>>? _extractHook;

    /// <summary>Test hook — avoids spawning ffmpeg in unit tests.</summary>
    public static void SetHooksForTests(
        Func<string, CancellationToken, Task<IReadOnlyList<SubtitleStreamInfo>>>? probe,
        Func<string, SubtitleStreamInfo, string, CancellationToken, Task<(bool Success, string StdErrTail)>>? extract)
    {
        lock (HookLock)
        {
            _probeHook = probe;
            _extractHook = extract;
        }
    }

    public static void ResetHooksForTests()
    {
        lock (HookLock)
        {
            _probeHook = null;
            _extractHook = null;
        }
    }

    /// <summary>
    /// For each produced output path, probe <paramref name="inputPath"/> (the original media
    /// input) and extract the first text subtitle stream to <c>outputPath.srt</c>/<c>.vtt</c>.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ProcessConvertedOutputsAsync(
        string inputPath,
        IReadOnlyList<string> outputPaths,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        // An empty output list returns at once, without checking or probing the input.
        if (outputPaths.Count == 0)
        {
            return Array.Empty<string>();
        }

        // The whole call is skipped unless FormatRegistry puts the input in the Video family; a
        // blank input path also counts as non-video.
        if (!IsVideoInput(inputPath))
        {
            log?.Invoke($"Subs: skipping non-video input {Path.GetFileName(inputPath)}.");
            return Array.Empty<string>();
        }

        var extras = new List<string>();
        foreach (var outputPath in outputPaths)
        {
            // Cancellation is checked before each output. The rethrow below keeps the general
            // catch from swallowing it.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var sidecar = await ProcessOneAsync(inputPath, outputPath, log, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(sidecar))
                {
                    extras.Add(sidecar);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Subs: failed for {Path.GetFileName(outputPath)} — {ex.Message}");
            }
        }

        return extras;
    }

    private static async Task<string?> ProcessOneAsync(
        string inputPath,
        string outputPath,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // When the output file is missing, null is returned without trying the source-sidecar
        // copy.
        if (!File.Exists(outputPath))
        {
            return null;
        }

        // Probe the original input; fall back to the output if it is gone.
        var probePath = File.Exists(inputPath) ? inputPath : outputPath;
        if (!File.Exists(probePath))
        {
            return null;
        }

        var streams = await ProbeAsync(probePath, cancellationToken).ConfigureAwait(false);
        // Only the first stream marked text-extractable is used; any later text streams are
        // ignored.
        var textStream = streams.FirstOrDefault(s => s.IsTextExtractable);

        if (textStream is not null)
        {
            // ChangeExtension replaces the output's extension rather than appending to it:
            // "out/clip.mkv" with ".vtt" becomes "out/clip.vtt".
            var sidecarPath = Path.ChangeExtension(outputPath, textStream.PreferredExtension);
            // An existing sidecar is left alone, and this returns null without trying the
            // source-sidecar copy.
            if (File.Exists(sidecarPath))
            {
                log?.Invoke($"Subs: destination already has {Path.GetFileName(sidecarPath)}; not overwriting.");
                return null;
            }

            var (extractOk, stdErr) = await ExtractAsync(probePath, textStream, sidecarPath, cancellationToken)
                .ConfigureAwait(false);
            // Success needs both a true result from the extractor and a non-empty file on disk.
            if (extractOk && File.Exists(sidecarPath) && new FileInfo(sidecarPath).Length > 0)
            {
                log?.Invoke($"Subs: extracted {Path.GetFileName(sidecarPath)} from stream" +
                            $" #{textStream.AbsoluteIndex} ({textStream.CodecName}).");
                return sidecarPath;
            }

            // After a failed or empty extraction only a zero-length file is removed, then control
            // falls through to the source-sidecar copy.
            TryDeleteEmpty(sidecarPath);
            log?.Invoke($"Subs: extract produced no text for {Path.GetFileName(probePath)}"
                        + (string.IsNullOrWhiteSpace(stdErr) ? "." : $" — {stdErr}"));
        }
        else if (streams.Count > 0)
        {
            var first = streams[0];
            // The reason given describes only the first stream, even when later streams are of
            // other kinds.
            var reason = first.Kind == SubtitleCodecKind.Bitmap ? "image-based/bitmap" : "non-text";
            log?.Invoke($"Subs: skipping {reason} subtitle ({first.CodecName}); cannot write a text sidecar.");
        }
        else
        {
            log?.Invoke($"Subs: no subtitle stream in {Path.GetFileName(probePath)}.");
        }

        // Reached after a failed extraction, after non-text streams and when there are no streams
        // at all, so in each of these cases a sidecar already beside the input can still be used.
        return TryCopySourceSidecar(inputPath, outputPath, log);
    }

    /// <summary>Copies a non-empty <c>.srt</c>/<c>.vtt</c> next to the media input to the output name.</summary>
    internal static string? TryCopySourceSidecar(string inputPath, string outputPath, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || string.IsNullOrWhiteSpace(outputPath))
        {
            return null;
        }

        // .srt is tried before .vtt, and the first one that is copied, or is already in place,
        // ends the loop.
        foreach (var ext in new[] { ".srt", ".vtt" })
        {
            var source = Path.ChangeExtension(inputPath, ext);
            if (string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                continue;
            }

            if (new FileInfo(source).Length <= 0)
            {
                log?.Invoke($"Subs: source sidecar {Path.GetFileName(source)} is empty; skipping.");
                continue;
            }

            var destination = Path.ChangeExtension(outputPath, ext);
            if (string.IsNullOrEmpty(destination))
            {
                continue;
            }

            // Source and destination are the same file.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination),
                    StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"Subs: source sidecar {Path.GetFileName(source)} already at destination.");
                return destination;
            }

            // An existing destination stops the whole method with null, so .vtt is not tried after
            // a blocked .srt.
            if (File.Exists(destination))
            {
                log?.Invoke($"Subs: destination already has {Path.GetFileName(destination)}; not overwriting.");
                return null;
            }

            try
            {
                var destDir = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                CloudFileStaging.CopyIntoJob(source, destination, log, null);
                // A copy that left no file or an empty one is cleaned up, and the next extension
                // is tried.
                if (!File.Exists(destination) || new FileInfo(destination).Length <= 0)
                {
                    TryDeleteEmpty(destination);
                    continue;
                }

                log?.Invoke($"Subs: copied source sidecar {Path.GetFileName(source)} → {Path.GetFileName(destination)}.");
                return destination;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Subs: could not copy {Path.GetFileName(source)} — {ex.Message}");
                return null;
            }
        }

        return null;
    }

    internal static bool IsVideoInput(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return FormatRegistry.GetFamily(path) == OutputFamily.Video;
    }

    private static async Task<IReadOnlyList<SubtitleStreamInfo>> ProbeAsync(
        string mediaPath,
        CancellationToken cancellationToken)
    {
        // The hook is copied under the lock and awaited outside it, so the lock is never held
        // across an await.
        Func<string, CancellationToken, Task<IReadOnlyList<SubtitleStreamInfo>>>? hook;
        lock (HookLock)
        {
            hook = _probeHook;
        }

        if (hook is not null)
        {
            return await hook(mediaPath, cancellationToken).ConfigureAwait(false);
        }

        return await FfmpegConverter.ProbeSubtitleStreamsAsync(mediaPath, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<(bool Success, string StdErrTail)> ExtractAsync(
        string mediaPath,
        SubtitleStreamInfo stream,
        string sidecarPath,
        CancellationToken cancellationToken)
    {
        Func<string, SubtitleStreamInfo, string, CancellationToken, Task<(bool Success, string StdErrTail)>>? hook;
        lock (HookLock)
        {
            hook = _extractHook;
        }

        if (hook is not null)
        {
            return await hook(mediaPath, stream, sidecarPath, cancellationToken).ConfigureAwait(false);
        }

        return await FfmpegConverter
            .ExtractSubtitleStreamAsync(mediaPath, stream, sidecarPath, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the file only when it exists with zero length, so a partial file that has content is
    /// kept. Errors are ignored.
    /// </summary>
    private static void TryDeleteEmpty(string path)
    {
        try
        {
            if (File.Exists(path) && new FileInfo(path).Length <= 0)
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort
        }
    }
}
