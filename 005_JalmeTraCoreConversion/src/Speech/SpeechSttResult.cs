namespace JalmeTra.Core.Conversion.Speech;

/// <summary>Result of a speech-to-text pass. Empty text = no sidecar written.</summary>
public sealed class SpeechSttResult
{
    public required string Text { get; init; }
    public string? EngineName { get; init; }
    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Shared instance; HasText is false, so callers write no sidecar.
    /// </summary>
    public static SpeechSttResult Empty { get; } = new() { Text = "" };
}
