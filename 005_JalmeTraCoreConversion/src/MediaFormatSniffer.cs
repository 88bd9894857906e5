/*
 * Classifies a file as audio or video from at most its first 64 KiB. TrySniff reads the sample,
 * Sniff tests container signatures in a fixed order, and ToStagingExtension maps the result to the
 * extension of a staged copy. A file that is missing, unreadable, shorter than 12 bytes or
 * unmatched yields false.
 */
namespace JalmeTra.Core.Conversion;

public enum SniffedMediaKind
{
    VideoOrTransportStream,
    Audio,
}

/// <summary>Recognises audio and video containers by their signatures.</summary>
public static class MediaFormatSniffer
{
    private const int SampleSize = 64 * 1024;

    public static bool TrySniff(string path, out SniffedMediaKind kind)
    {
        kind = default;
        byte[] sample;
        try
        {
            if (!File.Exists(path))
                return false;
            using var stream = File.OpenRead(path);
            // A smaller file is read whole: a 5000-byte file gives a 5000-byte sample.
            sample = new byte[Math.Min(stream.Length, SampleSize)];
            stream.ReadExactly(sample);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        var found = Sniff(sample);
        kind = found.GetValueOrDefault();
        return found.HasValue;
    }

    public static string ToStagingExtension(SniffedMediaKind kind) => kind switch
    {
        SniffedMediaKind.Audio => ".m4a",
        _ => ".mp4",
    };

    private static SniffedMediaKind? Sniff(ReadOnlySpan<byte> h)
    {
        const SniffedMediaKind Video = SniffedMediaKind.VideoOrTransportStream;
        const SniffedMediaKind Audio = SniffedMediaKind.Audio;
        // Twelve bytes cover every fixed-offset test below, the furthest of which reads h[8..12].
        if (h.Length < 12)
            return null;

        if (h.StartsWith("RIFF"u8))
        {
            // RIFF holds its form type at offset 8: AVI is video, WAVE is audio, and any other
            // form matches nothing.
            return h[8..12].SequenceEqual("AVI "u8) ? Video : h[8..12].SequenceEqual("WAVE"u8) ? Audio : null;
        }

        if (h.StartsWith("FORM"u8) && (h[8..12].SequenceEqual("AIFF"u8) || h[8..12].SequenceEqual("AIFC"u8)))
            return Audio;
        if (h[4..8].SequenceEqual("ftyp"u8))
        {
            var brand = System.Text.Encoding.ASCII.GetString(h[8..12]);
            // HEIF and AVIF image brands match nothing rather than falling through to video.
            if (brand is "heic" or "heix" or "heim" or "heis" or "hevc" or "hevx" or "mif1" or "msf1" or "avif" or "avis")
                return null;
            return brand is "M4A " or "M4B " or "M4P " or "F4A " ? Audio : Video;
        }

        if (h[4..8].SequenceEqual("moov"u8) || h[4..8].SequenceEqual("mdat"u8) || h[4..8].SequenceEqual("wide"u8))
            return Video;
        // After the EBML header, the sample counts as audio only when the second byte pattern
        // appears and the first does not; otherwise it counts as video.
        if (h.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }))
            return h.IndexOf(new byte[] { (byte)0x83, (byte)0x81, (byte)0x01 }) < 0 && h.IndexOf(new byte[] { (byte)0x83, (byte)0x81, (byte)0x02 }) >= 0 ? Audio : Video;
        // After this header, the sample falls back to audio unless the second byte sequence occurs
        // in it.
        if (h.StartsWith(new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 }))
            return h.IndexOf(new byte[] { (byte)0xC0, (byte)0xEF, (byte)0x19, (byte)0xBC, (byte)0x4D, (byte)0x5B, (byte)0xCF, (byte)0x11 }) >= 0 ? Video : Audio;
        // An Ogg stream counts as video only when the sample holds a Theora header.
        if (h.StartsWith("OggS"u8))
            return h.IndexOf(new byte[] { (byte)0x80, (byte)'t', (byte)'h', (byte)'e', (byte)'o', (byte)'r', (byte)'a' }) >= 0 ? Video : Audio;
        if (h.StartsWith("FLV"u8) || h.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0xBA }) || h.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0xB3 }))
            return Video;
        // With 188-byte packets, bytes 0, 188 and 376 must all be 0x47; with 192-byte packets each
        // packet has a 4-byte prefix, so bytes 4, 196 and 388 are checked.
        if (IsTransportStream(h, 188, 0) || IsTransportStream(h, 192, 4))
            return Video;
        if (h.StartsWith("fLaC"u8) || h.StartsWith("ID3"u8) || h.StartsWith("#!AMR"u8) || h.StartsWith(new byte[] { 0x0B, 0x77 }))
            return Audio;
        if (h[0] == 0xFF && (h[1] & 0xE0) == 0xE0 && (h[1] & 0x18) != 0x08 && (h[2] & 0xF0) != 0xF0 && (h[1] & 0x06) != 0)
            return Audio; // MPEG audio frame (layer set), not the ADTS form below
        if (h[0] == 0xFF && (h[1] & 0xF6) == 0xF0)
            return Audio; // AAC ADTS
        return null;
    }

    /// <summary>The 0x47 sync byte at the start of at least three consecutive packets.</summary>
    private static bool IsTransportStream(ReadOnlySpan<byte> h, int packetSize, int offset) =>
        h.Length > offset + packetSize * 2 && h[offset] == 0x47 && h[offset + packetSize] == 0x47 && h[offset + packetSize * 2] == 0x47;
}
