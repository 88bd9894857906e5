/*
 * Builds model paths under baseDir/models/whisper and picks the first Whisper model file that
 * exists there, preferring the multilingual tiny model over the English-only one.
 */
namespace JalmeTra.Core.Conversion.Speech;

/// <summary>
/// Resolves ggml model paths under the given base directory (models/whisper/).
/// </summary>
public static class WhisperModelLocator
{
    public const string TinyModelFileName = "ggml-tiny.bin";

    /// <summary>Relative to app base directory: <c>models/whisper/</c>.</summary>
    public static readonly string RelativeDirectory = Path.Combine("models", "whisper");

    /// <summary>
    /// Builds the path without checking whether the file exists.
    /// </summary>
    public static string GetTinyModelPath(string baseDir) =>
        Path.Combine(baseDir, RelativeDirectory, TinyModelFileName);

    public static bool ModelsPresent(string baseDir) => !string.IsNullOrEmpty(FindModelPath(baseDir));

    /// <summary>
    /// Returns null when neither file exists, which ModelsPresent reports as false.
    /// </summary>
    public static string? FindModelPath(string baseDir)
    {
        var primary = GetTinyModelPath(baseDir);
        if (File.Exists(primary))
            return primary;

        var english = Path.Combine(baseDir, RelativeDirectory, "ggml-tiny.en.bin");
        if (File.Exists(english))
            return english;

        return null;
    }
}
