/*
 * Lets a converter name an engine, test IsAvailable, and transcribe a media file by path, with
 * cancellation.
 */
namespace JalmeTra.Core.Conversion.Speech;

/// <summary>An offline speech-to-text engine.</summary>
public interface ISpeechSttEngine
{
    string Name { get; }
    bool IsAvailable { get; }
    Task<SpeechSttResult> TranscribeAsync(string mediaPath, CancellationToken cancellationToken = default);
}
