using System.Buffers.Binary;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Recovers raster images embedded as WP prefix packets referenced from body <c>BOX</c> groups.
/// Each function <c>BOX</c> carries a list of prefix ids; a referenced packet's payload may be a
/// WPG (<c>FF 57 50 43</c>) / JPEG / PNG image. The caller anchors each image on the visible text
/// just before the <c>[Box]</c> run.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description>
///     <b>Locating the packet.</b> <see cref="TryRead(ReadOnlySpan{byte})"/> reads every
///     <see cref="WpdPrefixPacketReader.PrefixPacket"/>, indexes them by id, then walks the document
///     body after the prefix area reading each function <c>BOX</c> group's prefix-id list.
///   </description></item>
///   <item><description>
///     <b>Resolving the graphic.</b> For each prefix id, the packet's assembled payload is taken with
///     <see cref="WpdPrefixPacketReader.TryGetPacketData"/>. Set-style packets (<c>type 64/65</c>)
///     are followed into their child packets. The WPG / JPEG / PNG magic decides the format.
///   </description></item>
///   <item><description>
///     <b>Sizing the image.</b> Width and height are taken from a plausible (W, H) pair in the
///     <c>BOX</c> group's contents, when one is present.
///   </description></item>
/// </list>
/// </remarks>
public static class WpdEmbeddedGraphicsReader
{
    /// <summary>One resolved embedded packet carrying a raster image.</summary>
    /// <remarks>
    /// <b><see cref="AnchorTextNormalized"/></b> — the visible text immediately preceding the
    /// <c>[Box]</c> run (normalized). Used by the converter to position the image among the document's
    /// runs.
    /// </remarks>
    public sealed class EmbeddedGraphic
    {
        public required string AnchorTextNormalized { get; init; }
        public required byte[] ImageBytes { get; init; }
        public required string SuggestedExtension { get; init; }

        /// <summary>
        /// Image width from the <c>BOX</c> group's sizing contents when found, else <see langword="null"/>.
        /// </summary>
        public double? WidthInches { get; init; }

        /// <summary>
        /// Image height from the <c>BOX</c> group's sizing contents, <see langword="null"/> as above.
        /// </summary>
        public double? HeightInches { get; init; }

        /// <summary>Absolute file start offset of the <c>[Box]</c> run for anchoring/debug.</summary>
        public int BoxFileOffset { get; init; }

        /// <summary>Count of consecutive hard returns immediately before the <c>[Box]</c> run.</summary>
        public int HardReturnsBefore { get; init; }
    }
    private static readonly byte[] WpcMagic = [0xFF, 0x57, 0x50, 0x43]; // "\xFFWPC"
    private static readonly byte[] JpegMagic = [0xFF, 0xD8, 0xFF];
    private static readonly byte[] PngMagic = [0x89, 0x50, 0x4E, 0x47];

    private const byte Wp6BoxGroup = 0xDF;
    private const byte BoxFunction = 0;
    private const byte Wp6Space = 0x80;
    // Hard return. Counted separately so the caller can distinguish "an image with
    // paragraph padding before it" from "empty paragraphs".
    private const byte Wp6HardEol = 0xCC;
    private const byte Wp6TopFormatterGroup = 0xE2;
    private const ushort WpgProductType = 5633;

    /// <summary>Read every embedded raster image from a WP file path. Empty if the file is missing or unreadable.</summary>
    public static IReadOnlyList<EmbeddedGraphic> TryRead(string wpdPath)
    {
        if (string.IsNullOrWhiteSpace(wpdPath) || !File.Exists(wpdPath))
        {
            return Array.Empty<EmbeddedGraphic>();
        }

        try
        {
            using var fs = new FileStream(wpdPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length < 16 || fs.Length > int.MaxValue)
            {
                return Array.Empty<EmbeddedGraphic>();
            }

            // fs.Length was checked against int.MaxValue, so this cast cannot overflow; files
            // under 16 bytes never get here.
            var buffer = new byte[(int)fs.Length];
            var total = 0;
            // Stream.Read may return fewer bytes than asked, so reading loops until the buffer is
            // full or the stream ends.
            while (total < buffer.Length)
            {
                var read = fs.Read(buffer, total, buffer.Length - total);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }

            // A file that shrank while being read is trimmed to the bytes actually read, so the
            // parser never sees trailing zeros.
            if (total < buffer.Length)
            {
                Array.Resize(ref buffer, total);
            }

            return TryRead(buffer);
        }
        catch (IOException)
        {
            return Array.Empty<EmbeddedGraphic>();
        }
    }

    /// <summary>Read every embedded raster image from an in-memory WP file.</summary>
    public static IReadOnlyList<EmbeddedGraphic> TryRead(ReadOnlySpan<byte> file)
    {
        // Only the end of the prefix area is used; the body scan starts there so packet bytes are
        // never mistaken for BOX groups.
        if (!WpdPrefixPacketReader.TryGetDocumentBounds(file, out _, out var literalEnd))
        {
            return Array.Empty<EmbeddedGraphic>();
        }

        var packets = WpdPrefixPacketReader.TryRead(file);
        if (packets.Count == 0)
        {
            return Array.Empty<EmbeddedGraphic>();
        }

        var byId = new Dictionary<int, WpdPrefixPacketReader.PrefixPacket>(packets.Count);
        foreach (var packet in packets)
        {
            byId[packet.Id] = packet; // Latest packet wins when ids collide.
        }

        // Offsets inside the scan are relative to this slice; add literalEnd to get a file offset,
        // as BoxFileOffset does.
        var slice = file[literalEnd..];
        var graphics = new List<EmbeddedGraphic>();

        var index = 0;
        // The 10-byte minimum matches the smallest group TryReadVariableLengthGroup accepts, so
        // shorter tails are never probed.
        while (index + 10 <= slice.Length)
        {
            // Function BOXes carry the prefix-id reference list.
            if (slice[index] == Wp6BoxGroup
                && TryReadVariableLengthGroup(slice, index, out var group, out var prefixIds, out var contents)
                && group.SubGroup == BoxFunction
                && (group.Flags & FlagIgnoreFunction) == 0)
            {
                if (TryResolveGraphic(file, byId, prefixIds, contents, out var resolved))
                {
                    var anchorText = PeekNormalizedTextBefore(slice, index);
                    graphics.Add(new EmbeddedGraphic
                    {
                        AnchorTextNormalized = anchorText,
                        ImageBytes = resolved.Bytes,
                        SuggestedExtension = resolved.Extension,
                        WidthInches = resolved.WidthInches,
                        HeightInches = resolved.HeightInches,
                        BoxFileOffset = literalEnd + index,
                        HardReturnsBefore = CountHardReturnsBeforeBox(slice, index),
                    });
                }

                // Jumping past the whole group keeps its inner bytes from being rescanned as new
                // groups, whether or not an image was found.
                index = group.EndOffset;
                continue;
            }

            // Any other well-formed group in the 0xD0..0xE2 range is skipped whole, so its
            // contents can't be misread as a BOX start.
            if (slice[index] is >= 0xD0 and <= 0xE2
                && TryReadVariableLengthGroup(slice, index, out var skipGroup, out _, out _))
            {
                index = skipGroup.EndOffset;
                continue;
            }

            // A byte that starts no valid group advances by one, which lets the scan resync after
            // text or malformed data.
            index++;
        }

        return graphics;
    }

    /// <summary>
    /// Resolves the prefix-id list of a <c>BOX</c> group to actual image bytes. Each id is tried in
    /// order and the first packet whose payload is a recognizable image wins.
    /// </summary>
    private static bool TryResolveGraphic(
        ReadOnlySpan<byte> file,
        Dictionary<int, WpdPrefixPacketReader.PrefixPacket> byId,
        IReadOnlyList<int> prefixIds,
        ReadOnlySpan<byte> boxContents,
        out (byte[] Bytes, string Extension, double? WidthInches, double? HeightInches) graphic)
    {
        graphic = default;
        foreach (var id in prefixIds)
        {
            // Ids of zero or below, and ids with no matching packet, are skipped instead of
            // failing the whole BOX.
            if (id <= 0 || !byId.TryGetValue(id, out var candidate))
            {
                continue;
            }

            if (TryExtractFromPacket(file, byId, candidate, boxContents, out graphic))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryExtractFromPacket(
        ReadOnlySpan<byte> file,
        Dictionary<int, WpdPrefixPacketReader.PrefixPacket> byId,
        WpdPrefixPacketReader.PrefixPacket packet,
        ReadOnlySpan<byte> boxContents,
        out (byte[] Bytes, string Extension, double? WidthInches, double? HeightInches) graphic)
    {
        graphic = default;

        // Set-style packets (type 64/65) reference child packets. The children are walked depth-first
        // and each is tried before the set's own payload; every packet id is visited at most once.
        var visited = new HashSet<int> { packet.Id };
        // Each stack entry keeps its child list and the next child index, so a set resumes after
        // each child without recursion.
        var pending = new Stack<(WpdPrefixPacketReader.PrefixPacket Packet, List<WpdPrefixPacketReader.PrefixPacket>? Children, int Next)>();
        pending.Push((packet, null, 0));

        while (pending.Count > 0)
        {
            var (current, children, next) = pending.Pop();

            // A set's own payload is tried only after all its children have failed; a type 65
            // set's own payload is never tried.
            if (current.Type is 64 or 65)
            {
                children ??= CollectChildPackets(byId, current);
                if (next < children.Count)
                {
                    var child = children[next];
                    // The parent is pushed back before the child so the child is popped and tried
                    // first, giving depth-first order.
                    pending.Push((current, children, next + 1));
                    // A child already visited is not pushed again, which stops cycles and shared
                    // children from being processed twice.
                    if (visited.Add(child.Id))
                    {
                        pending.Push((child, null, 0));
                    }
                    continue;
                }

                if (current.Type == 65)
                {
                    continue;
                }
            }

            // Assemble the packet's payload and recognize the image by its file magic.
            if (!WpdPrefixPacketReader.TryGetPacketData(file, current, out var data) || data.Length < 8)
            {
                continue;
            }

            if (!TryIdentifyImage(data, out var ext))
            {
                continue;
            }

            // Box size is read only after an image is confirmed; it comes from the BOX contents,
            // not from the image, and may stay null.
            TryReadBoxSizeInches(boxContents, out var width, out var height);
            graphic = (data, ext, width, height);
            return true;
        }

        return false;
    }

    private static List<WpdPrefixPacketReader.PrefixPacket> CollectChildPackets(
        Dictionary<int, WpdPrefixPacketReader.PrefixPacket> byId,
        WpdPrefixPacketReader.PrefixPacket packet)
    {
        var children = new List<WpdPrefixPacketReader.PrefixPacket>();
        foreach (var childId in packet.ChildIds)
        {
            if (byId.TryGetValue(childId, out var child))
            {
                children.Add(child);
            }
        }

        return children;
    }

    private static bool TryIdentifyImage(byte[] data, out string extension)
    {
        // ".bin" is returned only when no magic matches, and the method then returns false.
        extension = ".bin";
        if (data.Length >= 4
            && data[0] == WpcMagic[0] && data[1] == WpcMagic[1] && data[2] == WpcMagic[2] && data[3] == WpcMagic[3])
        {
            extension = ".wpg";
            return true;
        }

        if (data.Length >= 3 && data[0] == JpegMagic[0] && data[1] == JpegMagic[1] && data[2] == JpegMagic[2])
        {
            extension = ".jpg";
            return true;
        }

        if (data.Length >= 4
            && data[0] == PngMagic[0] && data[1] == PngMagic[1] && data[2] == PngMagic[2] && data[3] == PngMagic[3])
        {
            extension = ".png";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans the <c>BOX</c> group's contents for a (width, height) pair in WPUs.
    /// The contents mix small values with the dimensions, so only pairs that look like a plausible
    /// image size are taken: W &gt; H, both within range, and for the strict pattern the ratio within
    /// [1.2, 3.5] so a list of coordinates isn't treated as dimensions. The result is converted to
    /// inches via <see cref="WpdPageSetup.WpUnitsToInches"/>.
    /// </summary>
    private static void TryReadBoxSizeInches(ReadOnlySpan<byte> contents, out double? widthInches, out double? heightInches)
    {
        widthInches = null;
        heightInches = null;
        if (contents.Length < 8)
        {
            return;
        }

        ushort? bestW = null, bestH = null;
        // Every byte offset is tried, because the strict pair need not sit on a 2-byte boundary.
        for (var i = 0; i + 6 <= contents.Length; i++)
        {
            // Pair representation: u16 W, u16 0x0000, u16 H.
            if (contents[i + 2] != 0 || contents[i + 3] != 0)
            {
                continue;
            }
            var w = BinaryPrimitives.ReadUInt16LittleEndian(contents.Slice(i, 2));
            var h = BinaryPrimitives.ReadUInt16LittleEndian(contents.Slice(i + 4, 2));
            // Example: W=4800, H=3600 gives ratio 1.33 and is accepted; W=4800, H=1200 gives ratio
            // 4.0 and is rejected.
            if (w >= 600 && w <= 12000 && h >= 400 && h <= 12000 && w > h)
            {
                var ratio = (double)w / h;
                // 1.2 .. 3.5 brackets typical photo/drawing aspects (4:3, 3:2, 16:9, 2:1).
                if (ratio is >= 1.2 and <= 3.5)
                {
                    bestW = w;
                    bestH = h;
                    break; // first clear (W,0,H) wins
                }
            }
        }

        // Fallback: no strict (W,0,H) pair. Scan every u16 alignment for an adjacent
        // (W,H) pair with a similar plausibility gate.
        if (bestW == null || bestH == null)
        {
            // The fallback steps by 2 and accepts the first match with no ratio check, but uses
            // narrower limits (W 800..9000, H 400..9000).
            for (var i = 0; i + 4 <= contents.Length; i += 2)
            {
                var w = BinaryPrimitives.ReadUInt16LittleEndian(contents.Slice(i, 2));
                var h = BinaryPrimitives.ReadUInt16LittleEndian(contents.Slice(i + 2, 2));
                if (w >= 800 && w <= 9000 && h >= 400 && h <= 9000 && w > h)
                {
                    bestW = w;
                    bestH = h;
                    break;
                }
            }
        }

        if (bestW is { } wUnits && bestH is { } hUnits)
        {
            widthInches = WpdPageSetup.WpUnitsToInches(wUnits);
            heightInches = WpdPageSetup.WpUnitsToInches(hUnits);
        }
    }

    private static string PeekNormalizedTextBefore(ReadOnlySpan<byte> document, int boxStart)
    {
        // Scan backwards for the visible text immediately before the BOX, skipping whole
        // variable-length groups. At most 80 characters are collected for the anchor.
        var collected = new List<char>(64);
        var i = boxStart - 1;
        // Collection stops at 80 characters or at the start of the body slice, whichever comes
        // first.
        while (i >= 0 && collected.Count < 80)
        {
            var prev = document[i];
            // A WP space byte and printable ASCII count as visible text; other bytes are skipped
            // one at a time.
            if (prev == Wp6Space || (prev >= 32 && prev < 127))
            {
                collected.Add(prev == Wp6Space ? ' ' : (char)prev);
                i--;
                continue;
            }

            if (prev is >= 0xD0 and <= 0xE2)
            {
                // A closing group byte is matched by searching up to 512 bytes back for an opener
                // whose group ends exactly here; longer groups are not skipped whole.
                var backScan = Math.Max(0, i - 512);
                var skipped = false;
                for (var scan = backScan; scan < i; scan++)
                {
                    if (document[scan] == prev
                        && TryReadVariableLengthGroup(document, scan, out var closeGroup, out _, out _)
                        && closeGroup.EndOffset - 1 == i)
                    {
                        // On a match the scan moves to just before the group's first byte, so the
                        // whole group is passed over.
                        i = scan - 1;
                        skipped = true;
                        break;
                    }
                }

                if (skipped)
                {
                    continue;
                }
            }

            i--;
        }

        // Characters were gathered from back to front, so they are reversed before normalizing.
        collected.Reverse();
        return WpdHardBreakReader.NormalizeVisibleText(new string(collected.ToArray()));
    }

    private static int CountHardReturnsBeforeBox(ReadOnlySpan<byte> document, int boxStart)
    {
        var count = 0;
        var i = boxStart - 1;
        while (i >= 0)
        {
            var prev = document[i];
            if (prev == Wp6HardEol)
            {
                count++;
                i--;
                continue;
            }

            // Visible text ends the count, so only hard returns between the last text and the BOX
            // are counted.
            if (prev == Wp6Space || (prev >= 32 && prev < 127))
            {
                break;
            }

            if (prev is >= 0xD0 and <= 0xE2)
            {
                // Whole group ending here — skip it without counting it as a hard break.
                var backScan = Math.Max(0, i - 512);
                var skipped = false;
                for (var scan = backScan; scan < i; scan++)
                {
                    if (document[scan] == prev
                        && TryReadVariableLengthGroup(document, scan, out var closeGroup, out _, out _)
                        && closeGroup.EndOffset - 1 == i)
                    {
                        i = scan - 1;
                        skipped = true;
                        break;
                    }
                }

                if (skipped)
                {
                    continue;
                }
            }

            i--;
        }

        return count;
    }

    /// <summary>
    /// Reads a variable-length group: <c>[group][subgroup][len u16 LE][flags][prefix-id
    /// list?][contents len u16 LE][contents]...[len u16 LE][?][group]</c>. Returns the contents bytes and the parsed
    /// prefix id list when the flags byte has the prefix bit (0x80) set.
    /// </summary>
    private static bool TryReadVariableLengthGroup(
        ReadOnlySpan<byte> document,
        int start,
        out Group group,
        out IReadOnlyList<int> prefixIds,
        out byte[] contents)
    {
        group = default;
        prefixIds = Array.Empty<int>();
        contents = Array.Empty<byte>();
        if (start + 10 > document.Length)
        {
            return false;
        }
        var groupId = document[start];
        var subGroup = document[start + 1];
        // total is the whole group length, header and trailer included; offsets below are checked
        // against it before any read.
        var total = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(start + 2, 2));
        if (total < 10 || start + total > document.Length)
        {
            return false;
        }
        // The closing block repeats the group size and the group id.
        var trailingSize = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(start + total - 3, 2));
        var trailingGroup = document[start + total - 1];
        if (trailingSize != total || trailingGroup != groupId)
        {
            return false;
        }
        var flags = document[start + 4];
        var innerOffset = start + 5;
        // The trailer is the last 3 bytes: a u16 size and the repeated group id.
        var trailerStart = start + total - 3;
        if ((flags & FlagHasPrefixIds) != 0)
        {
            if (innerOffset >= trailerStart)
            {
                return false;
            }
            var idCount = document[innerOffset];
            innerOffset++;
            // idCount is one byte, so at most 255 ids (510 bytes) are read.
            var idBytes = idCount * 2;
            if (innerOffset + idBytes > trailerStart)
            {
                return false;
            }
            if (idCount > 0)
            {
                var ids = new int[idCount];
                for (var i = 0; i < idCount; i++)
                {
                    ids[i] = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(innerOffset + i * 2, 2));
                }
                prefixIds = ids;
            }
            innerOffset += idBytes;
        }
        if (innerOffset + 2 > trailerStart)
        {
            return false;
        }
        var contentsLen = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(innerOffset, 2));
        innerOffset += 2;
        if (innerOffset + contentsLen > trailerStart)
        {
            return false;
        }
        // The contents are copied so they can be kept after the span's buffer is gone.
        contents = document.Slice(innerOffset, contentsLen).ToArray();
        // EndOffset is one past the trailing group byte, so a scan resumes right after the group.
        group = new Group(groupId, subGroup, flags, start + total);
        return true;
    }

    private const byte FlagHasPrefixIds = 0x80;
    private const byte FlagIgnoreFunction = 0x40;

    private readonly struct Group
    {
        public Group(byte groupId, byte subGroup, byte flags, int endOffset)
        {
            GroupId = groupId;
            SubGroup = subGroup;
            Flags = flags;
            EndOffset = endOffset;
        }

        public byte GroupId { get; }
        public byte SubGroup { get; }
        public byte Flags { get; }
        public int EndOffset { get; }
    }
}
