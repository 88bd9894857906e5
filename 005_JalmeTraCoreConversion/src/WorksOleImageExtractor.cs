/*
 * Recovers picture data from OLE objects inside a compound-file Works document and turns each into
 * a standalone WMF, EMF or BMP file. Extract first checks the eight-byte compound-file signature,
 * then walks the storage tree depth-first. In each non-root storage it picks one presentation
 * stream and reads a program identifier from the CompObj stream, if there is one. It parses the
 * presentation header and hands the payload to DecodePayload, which works out the image type and
 * adds a file header where one is missing. Results come back sorted by the number in each
 * storage's leaf name.
 */
using System.Buffers.Binary;
using System.Text;
using OpenMcdf;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Extracts raster/vector image payloads from OLE presentation streams embedded in Works files.
/// </summary>
public static class WorksOleImageExtractor
{
    private static readonly byte[] OleSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    private const uint StandardClipboardFormatMarker = 0xFFFFFFFF;
    private const uint UnicodeClipboardFormatMarker = 0xFFFFFFFE;
    private const uint CfBitmap = 2;
    private const uint CfMetafilePict = 3;
    private const uint CfDib = 8;
    private const uint CfEnhMetafile = 14;

    /// <summary>
    /// Returns false for anything that is not a compound file, and for any exception while opening
    /// or scanning it, so callers can use it as a cheap guard.
    /// </summary>
    public static bool HasRecoverableOleImages(string filePath)
    {
        try
        {
            if (!IsOleCompoundFile(filePath))
                return false;

            using var root = RootStorage.OpenRead(filePath);
            return ContainsOlePresStream(root);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Searches depth-first and stops at the first presentation stream found, at any depth,
    /// including the root storage itself.
    /// </summary>
    private static bool ContainsOlePresStream(Storage storage)
    {
        foreach (var entry in storage.EnumerateEntries())
        {
            if (entry.Type == EntryType.Stream && IsOlePresName(entry.Name))
                return true;

            if (entry.Type == EntryType.Storage && ContainsOlePresStream(storage.OpenStorage(entry.Name)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A missing path, a missing file or a non-compound file gives an empty list, not an exception.
    /// </summary>
    public static IReadOnlyList<WorksOleExtractedImage> Extract(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return Array.Empty<WorksOleExtractedImage>();

        if (!IsOleCompoundFile(filePath))
            return Array.Empty<WorksOleExtractedImage>();

        var results = new List<WorksOleExtractedImage>();
        using var root = RootStorage.OpenRead(filePath);
        WalkStorage(root, "", results);
        // The tree walk already visits children in numeric order, but this sort puts the whole
        // result list in leaf-number order across different branches.
        return results
            .OrderBy(r => ExtractObjectOrderKey(r.StoragePath))
            .ThenBy(r => r.StoragePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Collects entries for one storage before acting on them, so the choice of presentation stream
    /// and the CompObj lookup are both done before any child storage is visited.
    /// </summary>
    private static void WalkStorage(Storage storage, string path, List<WorksOleExtractedImage> results)
    {
        var entries = storage.EnumerateEntries().ToList();
        var subStorages = new List<(string Name, Storage Storage)>();
        string? progId = null;
        byte[]? presentationPayload = null;
        string? presentationName = null;

        foreach (var entry in entries)
        {
            var name = entry.Name;
            switch (entry.Type)
            {
                case EntryType.Storage:
                    subStorages.Add((name, storage.OpenStorage(name)));
                    break;
                case EntryType.Stream:
                    if (IsCompObjName(name))
                    {
                        using var stream = storage.OpenStream(name);
                        // A CompObj stream that yields no candidate keeps any identifier already
                        // found.
                        progId = TryReadProgId(ReadAll(stream)) ?? progId;
                    }
                    else if (IsOlePresName(name))
                    {
                        // With several presentation streams, the one with the lowest number is
                        // kept: "OlePres000" ranks 0 and beats "OlePres001", and a name without
                        // digits ranks 999.
                        var rank = OlePresRank(name);
                        if (presentationPayload == null || rank < OlePresRank(presentationName!))
                        {
                            using var stream = storage.OpenStream(name);
                            presentationPayload = ReadAll(stream);
                            presentationName = name;
                        }
                    }
                    break;
            }
        }

        // The root storage has the empty path, so its own presentation stream is never extracted;
        // only embedded object storages are.
        if (presentationPayload != null && path.Length > 0)
        {
            var extracted = TryParsePresentationStream(path, progId ?? "", presentationPayload);
            if (extracted != null)
                results.Add(extracted);
        }

        foreach (var (name, childStorage) in subStorages
                     .OrderBy(c => ExtractObjectOrderKey(c.Name))
                     .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Paths are built from slash-joined storage names, for example "ObjectPool/_1234", and
            // ExtractObjectOrderKey later reads the digits after the last slash.
            var childPath = string.IsNullOrEmpty(path) ? name : $"{path}/{name}";
            WalkStorage(childStorage, childPath, results);
        }
    }

    /// <summary>
    /// Reads a presentation stream header in this order: a clipboard-format field, a
    /// length-prefixed block that is skipped, 12 more skipped bytes, then width, height and payload
    /// length as little-endian int32 values. Each read is bounds-checked, and any overrun returns
    /// null.
    /// </summary>
    internal static WorksOleExtractedImage? TryParsePresentationStream(string storagePath, string progId, byte[] data)
    {
        if (data.Length < 28)
            return null;

        var offset = 0;
        var first = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
        offset += 4;

        uint clipboardFormat = 0;
        string? formatName = null;

        // The first uint chooses the format encoding: a marker followed by a numeric format, a
        // marker followed by a UTF-16 name, or an ASCII name length between 1 and 4095.
        if (first == StandardClipboardFormatMarker)
        {
            if (offset + 4 > data.Length)
                return null;
            clipboardFormat = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
            offset += 4;
        }
        else if (first == UnicodeClipboardFormatMarker)
        {
            if (offset + 4 > data.Length)
                return null;
            var nameLen = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
            offset += 4;
            // The name length counts UTF-16 characters, so 5 characters take 10 bytes, which are
            // then padded to a four-byte boundary.
            var nameBytes = (int)nameLen * 2;
            // A zero-length name is rejected, as is a count longer than the remaining bytes.
            if (nameLen == 0 || nameLen > (uint)(data.Length - offset) / 2)
                return null;
            formatName = Encoding.Unicode.GetString(data, offset, nameBytes).TrimEnd('\0');
            offset += nameBytes;
            offset = Align4(offset);
            clipboardFormat = MapFormatName(formatName);
        }
        else if (first is > 0 and < 4096)
        {
            if (offset + (int)first > data.Length)
                return null;
            formatName = Encoding.ASCII.GetString(data, offset, (int)first).TrimEnd('\0');
            offset += (int)first;
            offset = Align4(offset);
            clipboardFormat = MapFormatName(formatName);
        }
        else
        {
            return null;
        }

        if (offset + 4 > data.Length)
            return null;

        var dataWidth = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
        offset += 4;
        // The one-gigabyte cap keeps the cast to int from going negative before the bounds test.
        if (dataWidth >= 1024 * 1024 * 1024 || offset + (int)dataWidth > data.Length)
            return null;
        offset += (int)dataWidth;

        if (offset + 12 > data.Length)
            return null;
        offset += 12;

        if (offset + 12 > data.Length)
            return null;
        var widthHimetric = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
        var heightHimetric = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 4));
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 8));
        offset += 12;

        // A payload length of zero or less, or one that runs past the end, falls back to the rest
        // of the stream. For example, with 100 bytes and 40 already consumed, a declared 500
        // becomes 60.
        if (payloadLength <= 0 || payloadLength > data.Length - offset)
        {
            payloadLength = data.Length - offset;
            if (payloadLength <= 0)
                return null;
        }

        var payload = data.AsSpan(offset, payloadLength).ToArray();
        return DecodePayload(storagePath, progId, clipboardFormat, formatName, widthHimetric, heightHimetric, payload);
    }

    /// <summary>
    /// The tests run in a fixed order, and the first match wins. They are: placeable WMF, bare WMF
    /// header, EMF, BMP or DIB, and finally a format name mentioning metafiles. Dimensions are
    /// always reported as absolute values.
    /// </summary>
    private static WorksOleExtractedImage? DecodePayload(
        string storagePath,
        string progId,
        uint clipboardFormat,
        string? formatName,
        int widthHimetric,
        int heightHimetric,
        byte[] payload)
    {
        if (payload.Length < 4)
            return null;

        // For the metafile-picture format, when the 16-bit words at offsets 12 and 14 are 1 and 9,
        // the first 12 bytes are dropped. This leaves the bytes starting at offset 12, which then
        // pass the bare-header test below. The two int32 values at offsets 4 and 8 replace the
        // size from the stream header whenever they are nonzero.
        if (clipboardFormat == CfMetafilePict && payload.Length >= 16)
        {
            var mapMode = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(12));
            var embeddedType = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(14));
            if (mapMode == 1 && embeddedType == 9)
            {
                var wmfWidth = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
                var wmfHeight = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
                if (wmfWidth != 0)
                    widthHimetric = Math.Abs(wmfWidth);
                if (wmfHeight != 0)
                    heightHimetric = Math.Abs(wmfHeight);
                payload = payload.AsSpan(12).ToArray();
            }
        }

        if (payload.Length >= 22)
        {
            var wmfKey = BinaryPrimitives.ReadUInt32LittleEndian(payload);
            // This key marks a placeable header that is already present, so the bytes are returned
            // unchanged.
            if (wmfKey == 0x9AC6CDD7)
            {
                return new WorksOleExtractedImage(storagePath, progId, payload, ".wmf", "image/x-wmf",
                    Math.Abs(widthHimetric), Math.Abs(heightHimetric));
            }
        }

        // Bare METAHEADER without placeable wrapper.
        if (payload.Length >= 8 &&
            payload[0] == 0x01 && payload[1] == 0x00 &&
            payload[2] == 0x09 && payload[3] == 0x00)
        {
            var wmf = BuildPlaceableWmf(payload, Math.Abs(widthHimetric), Math.Abs(heightHimetric));
            return new WorksOleExtractedImage(storagePath, progId, wmf, ".wmf", "image/x-wmf",
                Math.Abs(widthHimetric), Math.Abs(heightHimetric));
        }

        if (clipboardFormat == CfEnhMetafile || IsEmf(payload))
        {
            return new WorksOleExtractedImage(storagePath, progId, payload, ".emf", "image/x-emf",
                Math.Abs(widthHimetric), Math.Abs(heightHimetric));
        }

        // A DIB header size of 12, 40, 108 or 124 in the first four bytes is enough to count as a
        // bitmap. Because of that, the EMF test has to come first.
        if (clipboardFormat is CfBitmap or CfDib || StartsWithBitmap(payload) || LooksLikeDib(payload))
        {
            var bmp = StartsWithBitmap(payload) ? payload : DibToBmp(payload);
            if (bmp == null)
                return null;
            return new WorksOleExtractedImage(storagePath, progId, bmp, ".bmp", "image/bmp",
                Math.Abs(widthHimetric), Math.Abs(heightHimetric));
        }

        if (!string.IsNullOrEmpty(formatName))
        {
            var lower = formatName.ToLowerInvariant();
            if (lower.Contains("metafile") || lower.Contains("wmf"))
            {
                var wmf = BuildPlaceableWmf(payload, Math.Abs(widthHimetric), Math.Abs(heightHimetric));
                return new WorksOleExtractedImage(storagePath, progId, wmf, ".wmf", "image/x-wmf",
                    Math.Abs(widthHimetric), Math.Abs(heightHimetric));
            }
        }

        return null;
    }

    /// <summary>Wraps a raw METAHEADER/METARECORD stream with an Aldus placeable header.</summary>
    private static byte[] BuildPlaceableWmf(byte[] wmf, int widthHimetric, int heightHimetric)
    {
        // HIMETRIC units are hundredths of a millimetre, and 2540 of them make one inch of 1440
        // twips. For example, 5080 becomes 2880. Non-positive sizes become 1000, and larger values
        // are capped at short.MaxValue.
        var widthTwips = Math.Max(1, (int)Math.Round(widthHimetric * 1440.0 / 2540.0));
        var heightTwips = Math.Max(1, (int)Math.Round(heightHimetric * 1440.0 / 2540.0));
        if (widthHimetric <= 0)
            widthTwips = 1000;
        if (heightHimetric <= 0)
            heightTwips = 1000;

        Span<byte> header = stackalloc byte[22];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x9AC6CDD7);
        header[4..].Clear();
        BinaryPrimitives.WriteInt16LittleEndian(header[6..], 0);
        BinaryPrimitives.WriteInt16LittleEndian(header[8..], 0);
        BinaryPrimitives.WriteInt16LittleEndian(header[10..], (short)Math.Min(widthTwips, short.MaxValue));
        BinaryPrimitives.WriteInt16LittleEndian(header[12..], (short)Math.Min(heightTwips, short.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(header[14..], 1440);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], 0);

        // The checksum is the XOR of the first ten 16-bit words, so every other header field must
        // be written before it is computed.
        ushort checksum = 0;
        for (var i = 0; i < 10; i++)
            checksum ^= BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(i * 2, 2));
        BinaryPrimitives.WriteUInt16LittleEndian(header[20..], checksum);

        var result = new byte[22 + wmf.Length];
        header.CopyTo(result);
        Buffer.BlockCopy(wmf, 0, result, 22, wmf.Length);
        return result;
    }

    /// <summary>Converts a device-independent bitmap (BITMAPINFOHEADER …) to a file-based BMP.</summary>
    private static byte[]? DibToBmp(byte[] dib)
    {
        if (dib.Length < 40)
            return null;

        // The first int32 of a DIB is its header size. Any value from 12 up to the buffer length
        // is accepted here.
        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        if (headerSize < 12 || headerSize > dib.Length)
            return null;

        // The new array starts zeroed, which leaves the reserved words at offsets 6 to 9 of the
        // file header at zero.
        var fileSize = 14 + dib.Length;
        var bmp = new byte[fileSize];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), fileSize);
        // Pixel data follows the header, any bitfield masks and the colour table.
        long pixelOffset = 14 + headerSize;
        // A 12-byte core header stores bit depth at offset 10 and uses 3-byte palette entries. For
        // example, 8 bits per pixel adds 768 bytes.
        if (headerSize == 12)
        {
            var coreBits = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(10));
            if (coreBits is > 0 and <= 8)
                pixelOffset += 3L * (1 << coreBits);
        }
        else
        {
            var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
            var compression = BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(16));
            var clrUsed = BinaryPrimitives.ReadUInt32LittleEndian(dib.AsSpan(32));
            // A 40-byte header with compression 3 is followed by three 4-byte colour masks. The
            // colour count, when nonzero, overrides the palette size implied by bit depth. For
            // example, a 40-byte header at 8 bits with a colour count of 0 gives 14 + 40 + 1024 =
            // 1078.
            if (headerSize == 40 && compression == 3)
                pixelOffset += 12;
            if (clrUsed > 0)
                pixelOffset += 4L * clrUsed;
            else if (bitCount is > 0 and <= 8)
                pixelOffset += 4L * (1 << bitCount);
        }
        // The computed offset is clamped to the file size so that a bad colour count cannot point
        // past the end.
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), (int)Math.Min(pixelOffset, fileSize));
        Buffer.BlockCopy(dib, 0, bmp, 14, dib.Length);
        return bmp;
    }

    /// <summary>
    /// Checks for record type 1 in the first four bytes and the EMF signature bytes at offset 40.
    /// </summary>
    private static bool IsEmf(byte[] payload) =>
        payload.Length >= 44 &&
        BinaryPrimitives.ReadUInt32LittleEndian(payload) == 0x00000001 &&
        payload[40] == 0x20 && payload[41] == 0x45 && payload[42] == 0x4D && payload[43] == 0x46;

    private static bool StartsWithBitmap(byte[] payload) =>
        payload.Length >= 2 && payload[0] == (byte)'B' && payload[1] == (byte)'M';

    private static bool LooksLikeDib(byte[] payload)
    {
        if (payload.Length < 40)
            return false;
        var size = BinaryPrimitives.ReadInt32LittleEndian(payload);
        return size is 12 or 40 or 108 or 124;
    }

    /// <summary>
    /// Order matters: "enhmetafile" contains "metafile", so it must be tested first. For example,
    /// "CF_ENHMETAFILE" maps to 14, not 3. Unknown names map to 0, which leaves only content
    /// sniffing.
    /// </summary>
    private static uint MapFormatName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return 0;
        var lower = name.ToLowerInvariant();
        if (lower.Contains("enhmetafile") || lower.Contains("emf"))
            return CfEnhMetafile;
        if (lower.Contains("metafile") || lower.Contains("wmf"))
            return CfMetafilePict;
        if (lower.Contains("dib"))
            return CfDib;
        if (lower.Contains("bitmap") || lower.Contains("bmp"))
            return CfBitmap;
        return 0;
    }

    /// <summary>
    /// Scans from offset 28 for NUL-terminated runs of at least three printable ASCII characters,
    /// keeping at most eight. It prefers the first one containing a dot, an underscore or one of
    /// the listed words, and otherwise returns the first run. A run with no terminating NUL is
    /// ignored.
    /// </summary>
    private static string? TryReadProgId(byte[] compObj)
    {
        var candidates = new List<string>();
        var pos = 28;
        while (pos < compObj.Length && candidates.Count < 8)
        {
            var end = Array.IndexOf(compObj, (byte)0, pos);
            if (end < 0)
                break;
            var len = end - pos;
            if (len >= 3)
            {
                var isPrintable = true;
                for (var i = pos; i < end; i++)
                {
                    if (compObj[i] < 0x20 || compObj[i] > 0x7E)
                    {
                        isPrintable = false;
                        break;
                    }
                }
                if (isPrintable)
                    candidates.Add(Encoding.ASCII.GetString(compObj, pos, len));
            }
            pos = end + 1;
        }

        foreach (var candidate in candidates)
        {
            if (candidate.Contains('.') || candidate.Contains('_') ||
                candidate.Contains("ClipArt", StringComparison.OrdinalIgnoreCase) ||
                candidate.Contains("Picture", StringComparison.OrdinalIgnoreCase) ||
                candidate.Contains("Paint", StringComparison.OrdinalIgnoreCase) ||
                candidate.Contains("Word", StringComparison.OrdinalIgnoreCase) ||
                candidate.Contains("Equation", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return candidates.Count > 0 ? candidates[0] : null;
    }

    private static bool IsOleCompoundFile(string filePath)
    {
        try
        {
            // Any failure to open or read the file counts as "not a compound file".
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs.Length < 8)
                return false;
            Span<byte> header = stackalloc byte[8];
            return fs.Read(header) == 8 && header.SequenceEqual(OleSignature);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsCompObjName(string name) =>
        name.Equals("\u0001CompObj", StringComparison.Ordinal) ||
        name.Equals("CompObj", StringComparison.OrdinalIgnoreCase);

    private static bool IsOlePresName(string name) =>
        name.StartsWith("\u0002OlePres", StringComparison.Ordinal) ||
        name.StartsWith("OlePres", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All the digits in the name are joined and parsed. A number too large for int also falls back
    /// to 999.
    /// </summary>
    private static int OlePresRank(string name)
    {
        var digits = new string(name.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : 999;
    }

    /// <summary>
    /// Only the last path segment is used. A leaf with no digits, or too many, sorts last with
    /// int.MaxValue.
    /// </summary>
    private static int ExtractObjectOrderKey(string path)
    {
        var leaf = path;
        var slash = path.LastIndexOf('/');
        if (slash >= 0)
            leaf = path[(slash + 1)..];
        var digits = new string(leaf.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : int.MaxValue;
    }

    /// <summary>
    /// Rounds up to a multiple of four. For example, 13 becomes 16 and 16 stays 16.
    /// </summary>
    private static int Align4(int offset) => (offset + 3) & ~3;

    private static byte[] ReadAll(Stream stream)
    {
        if (stream is MemoryStream ms)
            return ms.ToArray();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
