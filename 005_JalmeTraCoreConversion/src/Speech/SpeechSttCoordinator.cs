/*
 * Runs an optional speech-to-text pass over a conversion's output files and writes each transcript
 * as a .txt sidecar next to its media file. ProcessConvertedOutputsAsync gets one engine from
 * ResolveEngine, which caches it in static state shared by all callers until a test hook resets
 * it. It then passes the outputs one at a time to ProcessOneAsync. That method filters by
 * existence and extension, holds the static Gate around the engine call, drops blank or
 * placeholder transcripts and writes the normalized text. Failures other than cancellation are
 * logged and swallowed per file, so the caller only receives the sidecars actually written.
 */
using System.IO;
using System.Text;

namespace JalmeTra.Core.Conversion.Speech;

/// <summary>
/// Post-convert pass: after a successful conversion, transcribe speech-bearing
/// outputs into sidecar .txt files. Serialized for bounded CPU.
/// </summary>
public static class SpeechSttCoordinator
{
    /// <summary>Max concurrent STT jobs (bounded CPU).</summary>
    public const int MaxParallel = 1;

    /// <summary>
    /// Static, so the one-slot limit holds across every concurrent conversion in the process, not
    /// per call.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(MaxParallel, MaxParallel);
    private static ISpeechSttEngine? _engine;
    /// <summary>
    /// Separates "not resolved yet" from "resolved to no engine", so a null _engine is cached
    /// instead of being retried on every call.
    /// </summary>
    private static bool _engineResolved;
    private static readonly object EngineLock = new();

    /// <summary>Test-only seam: inject a deterministic engine (stub/fake). Null clears cached engine.</summary>
    public static void SetEngineForTests(ISpeechSttEngine? engine)
    {
        lock (EngineLock)
        {
            _engine = engine;
            // Injecting null leaves the cache unresolved, so the next ResolveEngine call tries to
            // build a real engine again.
            _engineResolved = engine != null;
        }
    }

    /// <summary>Reset global STT engine cache (cross-test isolation).</summary>
    public static void ResetEngineForTests()
    {
        lock (EngineLock)
        {
            _engine = null;
            _engineResolved = false;
        }
    }

    /// <summary>
    /// Transcribe each existing media output (with a sibling .txt per output file). Returns extra
    /// artifact paths to fold under the same operation. Side-channel only — never fails the module.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ProcessConvertedOutputsAsync(
        string inputPath,
        IReadOnlyList<string> outputPaths,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        if (outputPaths.Count == 0)
            return Array.Empty<string>();

        var engine = ResolveEngine(log);
        // Covers both a null from ResolveEngine and an engine, such as an injected one, whose
        // IsAvailable is false.
        if (engine == null || !engine.IsAvailable)
        {
            log?.Invoke("Whisper unavailable (model missing); skipping speech-to-text.");
            return Array.Empty<string>();
        }

        var extras = new List<string>();
        foreach (var outputPath in outputPaths)
        {
            // Checked between files, so cancellation stops the loop before the next output even
            // when earlier ones finished.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var transcript = await ProcessOneAsync(inputPath, outputPath, engine, log, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(transcript))
                    extras.Add(transcript);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the only exception that escapes; any other failure is logged for
                // that file and the loop continues.
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"STT: failed for {Path.GetFileName(outputPath)} — {ex.Message}");
            }
        }

        return extras;
    }

    private static async Task<string?> ProcessOneAsync(
        string inputPath,
        string outputPath,
        ISpeechSttEngine engine,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // Missing outputs are skipped without a log line, unlike non-media outputs.
        if (!File.Exists(outputPath))
            return null;

        var outExt = Path.GetExtension(outputPath);
        if (!IsMediaExtension(outExt))
        {
            log?.Invoke($"STT: skipping non-media output {Path.GetFileName(outputPath)}");
            return null;
        }

        // Audio/video-to-audio: the converted artifact is usually already the best media source.
        var mediaForStt = File.Exists(outputPath) ? outputPath : inputPath;
        if (!File.Exists(mediaForStt))
            return null;

        // Only transcription runs inside the gate; the file checks and the sidecar write run
        // outside the one-slot limit.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        SpeechSttResult result;
        try
        {
            result = await engine.TranscribeAsync(mediaForStt, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }

        // Catches whitespace-only text as well as a transcript that is nothing but a placeholder
        // such as [BLANK_AUDIO].
        if (!result.HasText || IsNoSpeechTranscript(result.Text))
        {
            log?.Invoke($"STT: empty/no-speech for {Path.GetFileName(outputPath)}; no sidecar.");
            return null;
        }

        // The sidecar keeps the output's name with the extension swapped, e.g. clip.mp3 becomes
        // clip.txt; an existing file of that name is overwritten.
        var txtPath = Path.ChangeExtension(outputPath, ".txt");
        await File.WriteAllTextAsync(txtPath, NormalizeSidecarText(result.Text), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        log?.Invoke($"STT: wrote {Path.GetFileName(txtPath)} ({engine.Name}).");
        return txtPath;
    }

    /// <summary>
    /// CRLF must be replaced before lone CR, or each CRLF would become two newlines. Example:
    /// "a\r\nb\rc  \r\n" becomes "a\nb\nc\n". Leading whitespace is kept, and empty input yields
    /// "\n".
    /// </summary>
    internal static string NormalizeSidecarText(string text)
    {
        // Stable newlines and a single trailing newline.
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').TrimEnd() + "\n";
    }

    /// <summary>
    /// Compares the trimmed whole text, ignoring case: " [blank_audio] " counts as no speech, but
    /// "[BLANK_AUDIO] hello" does not.
    /// </summary>
    internal static bool IsNoSpeechTranscript(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        var t = text.Trim();
        if (t.Equals("[BLANK_AUDIO]", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("[BLANK_AUDIO].", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("[Silence]", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("(blank)", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Expects the leading dot, as Path.GetExtension returns it; ".MP3" matches, and an empty
    /// extension or any outside these 14 returns false.
    /// </summary>
    internal static bool IsMediaExtension(string ext)
    {
        return ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".aac", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".flac", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".opus", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".m4v", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".webm", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".mov", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".avi", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".wmv", StringComparison.OrdinalIgnoreCase);
    }

    private static ISpeechSttEngine? ResolveEngine(Action<string>? log)
    {
        lock (EngineLock)
        {
            if (_engineResolved)
                return _engine;

            // Set before the attempt, so a missing model or a constructor exception is cached as
            // null until ResetEngineForTests or SetEngineForTests(null) clears it.
            _engineResolved = true;
            try
            {
                var whisper = new WhisperNetEngine();
                // Reading IsAvailable triggers the engine's model lookup and load, so a missing or
                // unloadable model shows up here.
                if (whisper.IsAvailable)
                {
                    _engine = whisper;
                    log?.Invoke("STT: using Whisper.net (offline CPU).");
                    return _engine;
                }

                // An unavailable engine is not cached, so it is disposed right away.
                whisper.Dispose();
                log?.Invoke("Whisper unavailable (model missing); skipping speech-to-text.");
            }
            catch (Exception ex)
            {
                log?.Invoke($"STT: Whisper init failed — {ex.Message}; skipping speech-to-text.");
            }

            _engine = null;
            return null;
        }
    }
}
