/*
 * Parses a .wpd byte image. The path overload loads the file, and the span overload checks the
 * header before handing the body to one forward scan in ReadDocument. The scan collects printable
 * bytes into a left buffer until a tab group appears, then into a fresh buffer per tab. Each
 * line-ending byte or group closes the line, which yields a TabbedLine only if a tab with a
 * positive position was seen and text follows it. TryReadVariableLengthGroup measures and
 * validates multi-byte groups and returns their trailing data, from which the tab position is
 * read.
 */
using System.Buffers.Binary;
using System.Text;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Reads paired-column (tabbed) lines from native .wpd bodies while preserving which column each fragment belongs to.
/// This pass uses WP hard line breaks plus the Text group's TAB editing group (<c>224</c> / subgroup <c>48</c>) to avoid interleaving.
/// </summary>
public static class WpdTabLayoutReader
{
    private static readonly byte[] WpcMagic = { 0xFF, (byte)'W', (byte)'P', (byte)'C' };

    private const byte Wp6Space = 0x80;
    private const byte Wp6HardHyphen = 0x84;
    private const byte Wp6HardEol = 0xcc;
    private const byte Wp6TabGroup = 0xe0;
    private const byte TabLeft = 0x30;
    private const byte Wp6TopFormatterGroup = 0xe2;
    private const byte FlagHasPrefixIds = 0x80;

    /// <summary>
    /// One output row: the text before the first tab and the text after the rightmost tab that has
    /// visible text, both with space runs collapsed, plus their normalized forms and that tab's
    /// position in inches.
    /// </summary>
    public sealed class TabbedLine
    {
        public required string LeftText { get; init; }
        public required string RightText { get; init; }
        public required string LeftTextNormalized { get; init; }
        public required string RightTextNormalized { get; init; }
        public required double TabStopInches { get; init; }
    }

    /// <summary>Returns empty when the file has no non-empty tab stops (normal for flow-text documents).</summary>
    public static IReadOnlyList<TabbedLine> TryRead(string wpdPath)
    {
        if (string.IsNullOrWhiteSpace(wpdPath) || !File.Exists(wpdPath))
            return Array.Empty<TabbedLine>();

        try
        {
            // FileShare.ReadWrite allows opening a file that another process holds open for
            // writing.
            using var stream = new FileStream(wpdPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Files under 16 bytes cannot hold the header fields checked later, and the
            // int.MaxValue cap keeps the length usable as an array size.
            if (stream.Length < 16 || stream.Length > int.MaxValue)
                return Array.Empty<TabbedLine>();

            var file = new byte[(int)stream.Length];
            var offset = 0;
            // Read may return fewer bytes than requested, so this loops until the buffer is full
            // or Read returns 0.
            while (offset < file.Length)
            {
                var n = stream.Read(file, offset, file.Length - offset);
                if (n == 0)
                    break;
                offset += n;
            }

            // If the file shrank during reading, the array is trimmed so the span carries no
            // trailing zero bytes.
            if (offset < file.Length)
                Array.Resize(ref file, offset);

            return TryRead((ReadOnlySpan<byte>)file);
        }
        catch (IOException)
        {
            // Only IOException is caught; UnauthorizedAccessException, for example, still reaches
            // the caller.
            return Array.Empty<TabbedLine>();
        }
    }

    public static IReadOnlyList<TabbedLine> TryRead(ReadOnlySpan<byte> file)
    {
        if (file.Length < 16)
            return Array.Empty<TabbedLine>();

        if (file[0] != WpcMagic[0] || file[1] != WpcMagic[1] || file[2] != WpcMagic[2] || file[3] != WpcMagic[3])
            return Array.Empty<TabbedLine>();

        // Bytes 12–13, read little-endian, must be zero or parsing stops.
        if (BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(12, 2)) != 0)
            return Array.Empty<TabbedLine>();

        var majorVersion = file[10];
        if (majorVersion < 2)
            return Array.Empty<TabbedLine>();

        // Bytes 4–7 give where the body starts, which must lie past the 16-byte header and inside
        // the file.
        uint documentOffset = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(4, 4));
        if (documentOffset < 16 || documentOffset >= (uint)file.Length)
            return Array.Empty<TabbedLine>();

        return ReadDocument(file[(int)documentOffset..]);
    }

    private static IReadOnlyList<TabbedLine> ReadDocument(ReadOnlySpan<byte> document)
    {
        var lines = new List<TabbedLine>();
        var leftBuf = new StringBuilder();
        // One entry per tab on the current line, pairing the tab's position with the text typed
        // after it until the next tab.
        var afterTabs = new List<(int TabWpu, StringBuilder Buf)>();
        // Always the buffer of the newest afterTabs entry; it is non-null whenever sawTab is true,
        // which the null-forgiving append relies on.
        StringBuilder? currentRight = null;
        var sawTab = false;

        void Reset()
        {
            leftBuf.Clear();
            afterTabs.Clear();
            currentRight = null;
            sawTab = false;
        }

        // Each tab opens its own buffer, so text between two tabs stays with the earlier tab.
        void OnTab(int tabWpu)
        {
            sawTab = true;
            currentRight = new StringBuilder();
            afterTabs.Add((tabWpu, currentRight));
        }

        void FlushLine()
        {
            // Lines without a tab are flow text and are discarded.
            if (!sawTab)
            {
                Reset();
                return;
            }

            var left = CollapseSpaces(leftBuf.ToString());
            var right = "";
            var tabWpu = 0;
            // The scan runs backward, so the rightmost tab with visible text supplies the right
            // column and text after earlier tabs is dropped. For example, "Name", a tab at 1200,
            // nothing, a tab at 2400, then "Value" gives right "Value" at 2400.
            for (var i = afterTabs.Count - 1; i >= 0; i--)
            {
                var rt = CollapseSpaces(afterTabs[i].Buf.ToString());
                if (rt.Length == 0)
                    continue;
                right = rt;
                tabWpu = afterTabs[i].TabWpu;
                break;
            }

            // tabWpu stays 0 when every post-tab buffer collapses to empty, so such lines are
            // skipped. A right side that normalizes to empty is skipped too.
            if (tabWpu > 0 && right.Length >= 1)
            {
                var ln = WpdHardBreakReader.NormalizeVisibleText(left);
                var rn = WpdHardBreakReader.NormalizeVisibleText(right);
                if (rn.Length >= 1)
                {
                    // Positions are divided by 1200, so 2400 gives a TabStopInches of 2.0.
                    lines.Add(new TabbedLine
                    {
                        LeftText = left,
                        RightText = right,
                        LeftTextNormalized = ln,
                        RightTextNormalized = rn,
                        TabStopInches = tabWpu / 1200d
                    });
                }
            }

            Reset();
        }

        var p = 0;
        while (p < document.Length)
        {
            var b = document[p];
            // These single bytes end a line without a group body, so the scan advances by one.
            if (b is Wp6HardEol or 0xc7 or 0xca or 0xc8)
            {
                FlushLine();
                p++;
                continue;
            }

            // A 0xD0 group ends the line only for subgroups 4 through 9. Other subgroups fall
            // through to the generic skip below.
            if (b == 0xd0 && TryReadVariableLengthGroup(document, p, out var eolGroup, out _)
                && IsLineBreakingEol(eolGroup.SubGroup))
            {
                FlushLine();
                p = eolGroup.EndOffset;
                continue;
            }

            // A tab group with an unlisted subgroup or a zero position is skipped without opening
            // a column, so the text that follows stays where it was.
            if (b == Wp6TabGroup && TryReadVariableLengthGroup(document, p, out var tabGroup, out var tabExtra)
                && IsTabSubgroup(tabGroup.SubGroup))
            {
                var tab = ReadTabPositionWpu(tabExtra);
                if (tab > 0)
                    OnTab(tab);
                p = tabGroup.EndOffset;
                continue;
            }

            // A group in this range that fails validation is not skipped whole. Its first byte is
            // dropped by the final p++ and scanning resumes inside it.
            if (b is >= 0xd0 and <= 0xe2 && TryReadVariableLengthGroup(document, p, out var skipGroup, out _))
            {
                p = skipGroup.EndOffset;
                continue;
            }

            // Only printable ASCII and the two mapped codes become text; every other byte is
            // dropped.
            if (b == Wp6Space || b == Wp6HardHyphen || b is >= 0x20 and <= 0x7e)
            {
                var ch = b switch
                {
                    Wp6HardHyphen => '-',
                    Wp6Space => ' ',
                    _ => (char)b
                };

                if (!sawTab)
                    leftBuf.Append(ch);
                else
                    currentRight!.Append(ch);

                p++;
                continue;
            }

            p++;
        }

        // Closes the last line when the body ends without a line break.
        FlushLine();
        return lines;
    }

    /// <summary>
    /// Splitting on single spaces with empty entries removed trims the ends and turns "a   b" into
    /// "a b". An all-space string becomes empty.
    /// </summary>
    private static string CollapseSpaces(string text) =>
        string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static bool IsLineBreakingEol(byte sub) =>
        sub is >= 0x04 and <= 0x09;

    private static bool IsTabSubgroup(byte sub) =>
        sub is 0x11 or 0x1c or 0x1d or 0x1e or 0x30 or 0x31 or 0x32 or 0x33 or 0x34 or 0x35;

    /// <summary>
    /// Bytes 0x60 0x09 read little-endian give 2400. Data shorter than two bytes gives 0, which the
    /// caller treats as no tab.
    /// </summary>
    private static int ReadTabPositionWpu(ReadOnlySpan<byte> deletable)
    {
        if (deletable.Length < 2)
            return 0;

        return BinaryPrimitives.ReadUInt16LittleEndian(deletable);
    }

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

    /// <summary>
    /// The total size in bytes 2–3 must repeat in the two bytes three from the end, and the last
    /// byte must equal the group id. Between the five-byte head and the three-byte tail lie an
    /// optional counted list of two-byte ids, a length-prefixed fixed block, and the remaining
    /// bytes, which are returned as trailing data.
    /// </summary>
    private static bool TryReadVariableLengthGroup(
        ReadOnlySpan<byte> document,
        int start,
        out Group group,
        out byte[] deletableData)
    {
        group = default;
        deletableData = Array.Empty<byte>();
        // Ten bytes is the smallest layout: a five-byte head, a two-byte block length and a
        // three-byte tail.
        if (start + 10 > document.Length)
            return false;

        var groupId = document[start];
        var subGroup = document[start + 1];
        var totalSize = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(start + 2, 2));
        if (totalSize < 10 || start + totalSize > document.Length)
            return false;

        var prefixSize = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(start + totalSize - 3, 2));
        var checksum = document[start + totalSize - 1];
        if (prefixSize != totalSize || checksum != groupId)
            return false;

        var flags = document[start + 4];
        var offset = start + 5;
        var trailingStart = start + totalSize - 3;

        if ((flags & FlagHasPrefixIds) != 0)
        {
            if (offset >= trailingStart)
                return false;
            var count = document[offset];
            offset++;
            var prefixBytes = count * 2;
            if (offset + prefixBytes > trailingStart)
                return false;
            offset += prefixBytes;
        }

        if (offset + 2 > trailingStart)
            return false;

        var staticSize = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(offset, 2));
        offset += 2;
        if (offset + staticSize > trailingStart)
            return false;

        offset += staticSize;
        // If nothing lies between the fixed block and the tail, the out array stays empty.
        var deletableLength = trailingStart - offset;
        if (deletableLength > 0)
            deletableData = document.Slice(offset, deletableLength).ToArray();

        // EndOffset points one past the group so the scan resumes there.
        group = new Group(groupId, subGroup, flags, start + totalSize);
        return true;
    }
}
