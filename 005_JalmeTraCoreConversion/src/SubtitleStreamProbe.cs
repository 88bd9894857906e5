/*
 * Describes one subtitle stream by its two indexes, codec name, codec kind and language.
 */
namespace JalmeTra.Core.Conversion;

public enum SubtitleCodecKind
{
    TextSrt = 0,

    TextVtt = 1,

    TextOther = 2,

    Bitmap = 3,

    Unknown = 4,
}

public sealed record SubtitleStreamInfo(
    int AbsoluteIndex,
    int SubtitleIndex,
    string CodecName,
    SubtitleCodecKind Kind,
    string Language)
{
    public bool IsTextExtractable =>
        Kind is SubtitleCodecKind.TextSrt or SubtitleCodecKind.TextVtt or SubtitleCodecKind.TextOther;

    /// <summary>
    /// Every kind except TextVtt, including Bitmap and Unknown, yields .srt.
    /// </summary>
    public string PreferredExtension => Kind == SubtitleCodecKind.TextVtt ? ".vtt" : ".srt";
}
