/*
 * Transcribes a media file offline with Whisper.net. The model is found and loaded once on first
 * use, FfmpegConverter turns the media into a temporary 16 kHz mono WAV, and the recognized
 * segments are trimmed and joined into one text. A single per-instance semaphore serializes
 * initialization, transcription and disposal, so the factory is not disposed while a transcription
 * is using it. Load or transcription errors other than cancellation become an empty result instead
 * of an exception.
 */
using System.Runtime.CompilerServices;
using Whisper.net;
using Whisper.net.Ggml;

namespace JalmeTra.Core.Conversion.Speech;

/// <summary>
/// Offline CPU STT via Whisper.net (managed wrapper + P/Invoke to ggml native libs).
/// Model: <c>ggml-tiny.bin</c> under models/whisper/ in the app base directory.
/// </summary>
public sealed class WhisperNetEngine : ISpeechSttEngine, IDisposable
{
    private readonly string _baseDirectory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WhisperFactory? _factory;
    /// <summary>
    /// Set before the load is tried, so a missing or failing model is not retried for this
    /// instance.
    /// </summary>
    private bool _initAttempted;
    private bool _available;
    private string? _modelPath;

    public WhisperNetEngine()
        : this(AppDomain.CurrentDomain.BaseDirectory)
    {
    }

    internal WhisperNetEngine(string baseDirectory)
    {
        _baseDirectory = baseDirectory;
    }

    public string Name => "Whisper";

    public bool IsAvailable
    {
        get
        {
            EnsureInit();
            return _available;
        }
    }

    public async Task<SpeechSttResult> TranscribeAsync(string mediaPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Must run before _gate is taken: EnsureInit waits on the same semaphore, which is not
        // reentrant, so calling it inside would block on first use.
        EnsureInit();
        if (!_available || _factory == null || string.IsNullOrEmpty(_modelPath))
            return SpeechSttResult.Empty;

        if (!File.Exists(mediaPath))
            return SpeechSttResult.Empty;

        string? tempWav = null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            tempWav = await FfmpegConverter.ExtractWav16kMonoAsync(mediaPath, cancellationToken).ConfigureAwait(false);
            if (tempWav == null || !File.Exists(tempWav))
                return SpeechSttResult.Empty;

            using var processor = _factory.CreateBuilder().WithLanguage("auto").Build();
            await using var waveStream = File.OpenRead(tempWav);

            var segments = new List<string>();
            await foreach (var segment in processor.ProcessAsync(waveStream, cancellationToken).ConfigureAwait(false))
            {
                if (!string.IsNullOrWhiteSpace(segment.Text))
                    segments.Add(segment.Text.Trim());
            }

            // Blank segments are dropped and the rest trimmed, so " Hello" and " world. " become
            // "Hello world.".
            var combined = string.Join(" ", segments);
            var normalized = NormalizeTranscript(combined);
            return new SpeechSttResult { Text = normalized, EngineName = Name };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Treats ffmpeg, model and decoding failures alike; the coordinator handles the empty
            // result as no speech.
            return SpeechSttResult.Empty;
        }
        finally
        {
            _gate.Release();
            // Runs after success, failure or cancellation alike, so temporary WAVs do not pile up;
            // a failed delete is ignored.
            if (tempWav != null)
            {
                try { File.Delete(tempWav); } catch { /* temp cleanup */ }
            }
        }
    }

    public void Dispose()
    {
        // Waits for any in-flight transcription or initialization before the native factory is
        // released.
        _gate.Wait();
        try
        {
            _factory?.Dispose();
            _factory = null;
            _available = false;
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }

    internal static bool ModelsPresent(string baseDir) => WhisperModelLocator.ModelsPresent(baseDir);

    private void EnsureInit()
    {
        if (_initAttempted)
            return;

        _gate.Wait();
        try
        {
            // Checked again after taking _gate, so a thread that waited behind the first
            // initializer does not load the model a second time.
            if (_initAttempted)
                return;
            _initAttempted = true;

            try
            {
                _modelPath = WhisperModelLocator.FindModelPath(_baseDirectory);
                if (_modelPath == null)
                {
                    _available = false;
                    return;
                }

                // FromPath loads the ggml-tiny model (multilingual or English-only per file).
                _factory = WhisperFactory.FromPath(_modelPath);
                _available = true;
            }
            catch
            {
                _factory = null;
                _available = false;
                _modelPath = null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Filters Whisper boilerplate that should not become searchable text.</summary>
    internal static string NormalizeTranscript(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // Only a transcript that is wholly a placeholder is cleared; "[Silence] hi" is returned
        // trimmed and otherwise unchanged.
        var t = text.Trim();
        if (t.Equals("[BLANK_AUDIO]", StringComparison.OrdinalIgnoreCase)
            || t.Equals("[Silence]", StringComparison.OrdinalIgnoreCase)
            || t.Equals("(blank)", StringComparison.OrdinalIgnoreCase)
            || t.Equals("[BLANK_AUDIO].", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        return t;
    }

    internal static GgmlType ShipModelType => GgmlType.Tiny;
}
