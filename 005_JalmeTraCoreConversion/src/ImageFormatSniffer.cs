/*
 * Identifies raster image formats from the first bytes of a file. TrySniff reads up to 32 bytes
 * and tests signatures in a fixed order, stopping at the first match. It falls back to
 * IsoImageBrand for HEIC and AVIF containers. ToStagingExtension turns the result into a file
 * extension. A missing or unreadable file, or one too short for any test, gives false.
 */
namespace JalmeTra.Core.Conversion;

public enum SniffedImageFormat
{
    Jpeg,
    Png,
    Gif,
    Bmp,
    Tiff,
    Webp,
    Psd,
    Ico,
    Heic,
    Avif,
    Jpeg2000,
}

/// <summary>
/// Recognises raster images by their signatures, whatever the extension, so an image saved
/// under a document name is still routed to the image engine.
/// </summary>
public static class ImageFormatSniffer
{
    public static bool TrySniff(string path, out SniffedImageFormat format)
    {
        format = default;
        // 32 bytes cover every test here; the longest need is 22 bytes, for the ICO check.
        Span<byte> h = stackalloc byte[32];
        int read;
        try
        {
            if (!File.Exists(path))
                return false;
            using var stream = File.OpenRead(path);
            // Short files just return fewer bytes; an empty file reads 0, every test then fails
            // and the result is false.
            read = stream.ReadAtLeast(h, h.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        // Trimming to the bytes actually read makes the length guards in the checks reject short
        // files instead of matching stale zeros.
        h = h[..read];
        // Order matters because the first matching test decides.
        SniffedImageFormat? found =
            h.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? SniffedImageFormat.Jpeg :
            h.StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }) ? SniffedImageFormat.Png :
            h.StartsWith("GIF87a"u8) || h.StartsWith("GIF89a"u8) ? SniffedImageFormat.Gif :
            IsBmp(h) ? SniffedImageFormat.Bmp :
            h.StartsWith("II*\0"u8) || h.StartsWith("MM\0*"u8) ? SniffedImageFormat.Tiff :
            h.Length >= 12 && h.StartsWith("RIFF"u8) && h[8..12].SequenceEqual("WEBP"u8) ? SniffedImageFormat.Webp :
            h.StartsWith("8BPS"u8) ? SniffedImageFormat.Psd :
            IsIco(h) ? SniffedImageFormat.Ico :
            h.StartsWith(new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20 }) || h.StartsWith(new byte[] { 0xFF, 0x4F, 0xFF, 0x51 }) ? SniffedImageFormat.Jpeg2000 :
            IsoImageBrand(h);
        // With no match, format is left as the enum default (Jpeg) while the method returns false,
        // so only the return value tells whether a format was found.
        format = found.GetValueOrDefault();
        return found.HasValue;
    }

    /// <summary>
    /// Values outside the enum throw.
    /// </summary>
    public static string ToStagingExtension(SniffedImageFormat format) => format switch
    {
        SniffedImageFormat.Jpeg => ".jpg",
        SniffedImageFormat.Png => ".png",
        SniffedImageFormat.Gif => ".gif",
        SniffedImageFormat.Bmp => ".bmp",
        SniffedImageFormat.Tiff => ".tif",
        SniffedImageFormat.Webp => ".webp",
        SniffedImageFormat.Psd => ".psd",
        SniffedImageFormat.Ico => ".ico",
        SniffedImageFormat.Heic => ".heic",
        SniffedImageFormat.Avif => ".avif",
        SniffedImageFormat.Jpeg2000 => ".jp2",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };

    /// <summary>"BM", then a DIB header of one of the known sizes at offset 14.</summary>
    private static bool IsBmp(ReadOnlySpan<byte> h) =>
        h.Length >= 18 && h[0] == 'B' && h[1] == 'M' &&
        BitConverter.ToInt32(h[14..18]) is 12 or 16 or 40 or 52 or 56 or 64 or 108 or 124;

    /// <summary>Reserved 0, type 1, an image count, then a first entry with zero reserved byte.</summary>
    private static bool IsIco(ReadOnlySpan<byte> h) =>
        h.Length >= 22 && h[0] == 0 && h[1] == 0 && h[2] == 1 && h[3] == 0 &&
        BitConverter.ToUInt16(h[4..6]) is > 0 and < 256 && h[9] == 0 && BitConverter.ToUInt16(h[10..12]) <= 1;

    /// <summary>
    /// Bytes 4 to 7 must read ftyp, and the brand in bytes 8 to 11 decides. Any brand not listed
    /// returns null, so other containers of this kind are not taken for images.
    /// </summary>
    private static SniffedImageFormat? IsoImageBrand(ReadOnlySpan<byte> h)
    {
        if (h.Length < 12 || !h[4..8].SequenceEqual("ftyp"u8))
            return null;
        var brand = System.Text.Encoding.ASCII.GetString(h[8..12]);
        return brand switch
        {
            "heic" or "heix" or "heim" or "heis" or "hevc" or "hevx" or "mif1" or "msf1" => SniffedImageFormat.Heic,
            "avif" or "avis" => SniffedImageFormat.Avif,
            _ => null,
        };
    }
}
