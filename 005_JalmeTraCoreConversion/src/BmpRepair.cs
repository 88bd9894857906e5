namespace JalmeTra.Core.Conversion;

/// <summary>
/// Corrects the BITMAPFILEHEADER <c>bfSize</c> field when it disagrees with the file's
/// actual byte length.
/// </summary>
internal static class BmpRepair
{
    private const int FileHeaderSize = 14;

    /// <summary>
    /// If the BMP's bfSize doesn't match its real length, write a temp copy with
    /// bfSize set to the file length and return that temp path. No-op (returns null) when the file
    /// is already consistent or doesn't look like a repairable DIB; the caller then parses the original.
    /// </summary>
    public static string? TryCreateRepairedCopy(string inputPath)
    {
        // Only files named .bmp are looked at; the check is case-insensitive.
        if (!inputPath.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
            return null;

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(inputPath);
        }
        catch
        {
            return null;
        }

        if (bytes.Length < FileHeaderSize) return null;
        // 'BM' magic — only repair BMP, not other formats that happen to share a .bmp extension.
        if (bytes[0] != 0x42 || bytes[1] != 0x4D) return null;

        // bfSize is little-endian at offset 2. Values above int.MaxValue become negative and so
        // never match the length.
        var declared = (int)BitConverter.ToUInt32(bytes, 2);
        if (declared == bytes.Length) return null; // already consistent — nothing to do

        // Only repair when the file is long enough to hold the header and the pixel data.
        if (!TryComputeMinValidSize(bytes, out var minSize)) return null;
        // Only a file too large for its header is rewritten; a file too short for its pixel data
        // is left alone.
        if (bytes.Length < minSize) return null;

        var repaired = (byte[])bytes.Clone();
        // Patches only bfSize on a clone, so the input file is never changed.
        BitConverter.GetBytes((uint)bytes.Length).CopyTo(repaired, 2);

        var path = Path.Combine(Path.GetTempPath(), $"lfc-bmp-{Guid.NewGuid():N}.bmp");
        // The caller owns the temp file and must delete it.
        File.WriteAllBytes(path, repaired);
        return path;
    }

    /// <summary>
    /// Computes the smallest plausible file size for the given BMP — bfOffBits plus the
    /// uncompressed pixel data implied by biWidth, biHeight, and biBitCount. Returns false
    /// when the DIB header is too short or the values don't look like a real bitmap.
    /// </summary>
    private static bool TryComputeMinValidSize(byte[] bytes, out long minSize)
    {
        minSize = 0;
        // 14-byte file header plus 40-byte BITMAPINFOHEADER is more than 40, but only offsets up
        // to 30 are read below.
        if (bytes.Length < 40) return false;

        var bfOffBits = BitConverter.ToUInt32(bytes, 10);
        var biSize    = BitConverter.ToInt32(bytes, FileHeaderSize);    // BITMAPINFOHEADER biSize
        if (biSize < 40) return false;

        var biWidth    = BitConverter.ToInt32(bytes, 18);
        // A negative height marks a top-down bitmap, so only its size matters.
        var biHeight   = Math.Abs(BitConverter.ToInt32(bytes, 22));
        if (biWidth <= 0 || biHeight <= 0) return false;

        var biBitCount = BitConverter.ToUInt16(bytes, 28);
        if (biBitCount == 0) return false;

        if (bfOffBits < FileHeaderSize || bfOffBits > bytes.Length) return false;

        // Pixel-row stride: pad each row up to a multiple of 32 bits.
        var rowBytes = (biWidth * biBitCount + 31) / 32 * 4;
        // Compression is ignored, so compressed bitmaps get the uncompressed size as their
        // minimum.
        minSize = bfOffBits + (long)rowBytes * biHeight;
        return minSize > 0;
    }
}
