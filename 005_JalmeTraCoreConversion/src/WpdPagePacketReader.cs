/*
 * Extracts page size, margins, the two-sided flag and binding width from a file with the WpcMagic
 * header, converting lengths from WP units to inches. The path overload loads the whole file and
 * passes the bytes to the span overload. That overload checks the header, finds the document area
 * from the 32-bit offset at bytes 4 to 7, and scans it for groups. TryReadVariableLengthGroup
 * validates each candidate group. ApplyColumnPacket and ApplyPagePacket then fold its contents
 * into locals passed by ref: page values keep the first value found, and column margins keep the
 * last readable one.
 */
using System.Buffers.Binary;

namespace JalmeTra.Core.Conversion;

public static class WpdPagePacketReader
{
    private const byte Wp6TopPageGroup = 0xD1;
    private const byte Wp6TopColumnGroup = 0xD2;
    private const byte Wp6TopFormatterGroup = 0xE2;
    private const byte PageTopMargin = 0;
    private const byte PageBottomMargin = 1;
    private const byte PageTwoSided = 6;
    private const byte PageBindingWidth = 15;
    private const byte PageForm = 17;
    private const byte ColumnLeftMargin = 0;
    private const byte ColumnRightMargin = 1;
    private const byte FlagHasPrefixIds = 0x80;
    private const byte FlagIgnoreFunction = 0x40;
    private const byte FormOrientationLandscape = 1;
    private static readonly byte[] WpcMagic = [0xff, 0x57, 0x50, 0x43]; // ÿWPC
    /// <summary>
    /// Column packets count only when they start within this many bytes of the document area, while
    /// page packets count up to the 64 KB scan limit.
    /// </summary>
    private const int PageSetupScanBytes = 8 * 1024;

    /// <summary>
    /// Returns null for a blank or missing path, a file under 16 or over int.MaxValue bytes, or an
    /// IOException; other exception types are not caught.
    /// </summary>
    public static WpdPageSetup? TryRead(string wpdPath)
    {
        if (string.IsNullOrWhiteSpace(wpdPath) || !File.Exists(wpdPath))
        {
            return null;
        }

        try
        {
            using FileStream stream = new(wpdPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length is < 16 or > int.MaxValue)
            {
                return null;
            }

            byte[] file = new byte[(int)stream.Length];
            int offset = 0;
            // Read may return fewer bytes than asked, so the loop repeats until the buffer is full
            // or the stream ends.
            while (offset < file.Length)
            {
                int read = stream.Read(file, offset, file.Length - offset);
                if (read == 0)
                {
                    break;
                }

                offset += read;
            }

            // If the file shrank during reading, the buffer is trimmed so no trailing zeros reach
            // the parser.
            if (offset < file.Length)
            {
                Array.Resize(ref file, offset);
            }

            return TryRead(file);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null unless bytes 0 to 3 match WpcMagic, the 16-bit value at 12 is zero, byte 10 is
    /// at least 2, the document offset lies inside the file past the 16-byte header, and at least
    /// one value or flag is found.
    /// </summary>
    public static WpdPageSetup? TryRead(ReadOnlySpan<byte> file)
    {
        if (file.Length < 16)
        {
            return null;
        }

        if (file[0] != WpcMagic[0] || file[1] != WpcMagic[1] || file[2] != WpcMagic[2] || file[3] != WpcMagic[3])
        {
            return null;
        }

        ushort product = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(12, 2));
        if (product != 0)
        {
            return null;
        }

        byte productMajor = file[10];
        if (productMajor < 2)
        {
            return null;
        }

        uint documentOffset = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(4, 4));
        if (documentOffset < 16 || documentOffset >= file.Length)
        {
            return null;
        }

        ReadOnlySpan<byte> document = file[(int)documentOffset..];
        double? left = null;
        double? right = null;
        double? top = null;
        double? bottom = null;
        double? width = null;
        double? height = null;
        // twoSided and binding are plain values, so the seen flags record whether a packet set
        // them; the empty check below relies on this.
        bool twoSided = false;
        bool seenTwoSided = false;
        bool seenBinding = false;
        double binding = 0;
        int offset = 0;
        // A group is at least 10 bytes, so none can start in the last 9 bytes before the limit.
        int scanLimit = Math.Min(document.Length, 64 * 1024);

        while (offset + 10 <= scanLimit)
        {
            byte groupId = document[offset];
            // A byte outside 0xD0 to 0xE2, or a candidate that fails validation, is treated as
            // data and the scan moves on one byte; other ids in range are parsed only so they can
            // be skipped whole.
            if (groupId is < 0xD0 or > Wp6TopFormatterGroup)
            {
                offset++;
                continue;
            }

            if (!TryReadVariableLengthGroup(document, offset, out VariableLengthGroup packet))
            {
                offset++;
                continue;
            }

            // A packet with the ignore flag gives no values but is still skipped in full below.
            if ((packet.Flags & FlagIgnoreFunction) == 0)
            {
                if (groupId == Wp6TopColumnGroup && offset < PageSetupScanBytes)
                {
                    ApplyColumnPacket(packet, ref left, ref right);
                }
                else if (groupId == Wp6TopPageGroup)
                {
                    ApplyPagePacket(packet, ref top, ref bottom, ref width, ref height, ref twoSided, ref seenTwoSided, ref binding, ref seenBinding);
                }
            }

            // EndOffset is at least 10 past offset, so the loop always advances and never matches
            // bytes inside a group's contents.
            offset = packet.EndOffset;
        }

        if (left is null && right is null && top is null && bottom is null && width is null && height is null
            && !seenTwoSided && !seenBinding)
        {
            return null;
        }

        return new WpdPageSetup
        {
            PageWidthInches = width,
            PageHeightInches = height,
            LeftMarginInches = left,
            RightMarginInches = right,
            TopMarginInches = top,
            BottomMarginInches = bottom,
            TwoSided = twoSided,
            BindingWidthInches = binding,
        };
    }

    /// <summary>
    /// A later column packet with at least two content bytes overwrites the earlier value; a
    /// shorter one leaves it in place.
    /// </summary>
    private static void ApplyColumnPacket(VariableLengthGroup group, ref double? left, ref double? right)
    {
        switch (group.SubGroup)
        {
            case ColumnLeftMargin:
                left = ReadFirstWpUnitsInches(group.Contents) ?? left;
                break;
            case ColumnRightMargin:
                right = ReadFirstWpUnitsInches(group.Contents) ?? right;
                break;
        }
    }

    /// <summary>
    /// Each page field is set by the first packet that yields a value; unknown subgroups are
    /// ignored, and any nonzero first content byte means two-sided.
    /// </summary>
    private static void ApplyPagePacket(
        VariableLengthGroup group,
        ref double? top,
        ref double? bottom,
        ref double? width,
        ref double? height,
        ref bool twoSided,
        ref bool seenTwoSided,
        ref double binding,
        ref bool seenBinding)
    {
        switch (group.SubGroup)
        {
            case PageTopMargin:
                top ??= ReadFirstWpUnitsInches(group.Contents);
                break;
            case PageBottomMargin:
                bottom ??= ReadFirstWpUnitsInches(group.Contents);
                break;
            case PageTwoSided:
                if (!seenTwoSided && group.Contents.Length > 0)
                {
                    twoSided = group.Contents[0] != 0;
                    seenTwoSided = true;
                }
                break;
            case PageBindingWidth:
                if (!seenBinding)
                {
                    double? parsed = ReadBindingInches(group.Contents);
                    if (parsed is not null)
                    {
                        binding = parsed.Value;
                        seenBinding = true;
                    }
                }
                break;
            case PageForm:
                // Width and height are set together, so a form packet is read only while both are
                // unset; a too-short one leaves them null for a later packet.
                if (width is null && height is null)
                {
                    TryReadFormSize(group.Contents, out width, out height);
                }
                break;
        }
    }

    /// <summary>
    /// Bytes A0 05 give 1440 WP units, which is 1.2 inches.
    /// </summary>
    private static double? ReadFirstWpUnitsInches(ReadOnlySpan<byte> contents)
    {
        if (contents.Length < 2)
        {
            return null;
        }

        ushort wpUnits = BinaryPrimitives.ReadUInt16LittleEndian(contents);
        return WpdPageSetup.WpUnitsToInches(wpUnits);
    }

    /// <summary>
    /// With three or more bytes the width comes from bytes 1 and 2; with exactly two it falls back
    /// to bytes 0 and 1, and with fewer the result is null.
    /// </summary>
    private static double? ReadBindingInches(ReadOnlySpan<byte> contents)
    {
        if (contents.Length >= 3)
        {
            ushort wpUnits = BinaryPrimitives.ReadUInt16LittleEndian(contents.Slice(1, 2));
            return WpdPageSetup.WpUnitsToInches(wpUnits);
        }

        return ReadFirstWpUnitsInches(contents);
    }

    /// <summary>
    /// Needs 7 bytes: the 16-bit values at 3 and 5 become inches, and byte 8 sets the order.
    /// Example: 13200 and 10200 give 11 and 8.5; with byte 8 equal to 1, width is 11 and height
    /// 8.5, otherwise width is 8.5 and height 11.
    /// </summary>
    private static void TryReadFormSize(ReadOnlySpan<byte> contents, out double? width, out double? height)
    {
        width = null;
        height = null;
        if (contents.Length < 7)
        {
            return;
        }

        ushort first = BinaryPrimitives.ReadUInt16LittleEndian(contents.Slice(3, 2));
        ushort second = BinaryPrimitives.ReadUInt16LittleEndian(contents.Slice(5, 2));
        double firstInches = WpdPageSetup.WpUnitsToInches(first);
        double secondInches = WpdPageSetup.WpUnitsToInches(second);

        if (contents.Length >= 9 && contents[8] == FormOrientationLandscape)
        {
            width = firstInches;
            height = secondInches;
        }
        else
        {
            width = secondInches;
            height = firstInches;
        }
    }

    private readonly struct VariableLengthGroup(byte groupId, byte subGroup, byte flags, byte[] contents, int endOffset)
    {
        public byte GroupId { get; } = groupId;
        public byte SubGroup { get; } = subGroup;
        public byte Flags { get; } = flags;
        public byte[] Contents { get; } = contents;
        public int EndOffset { get; } = endOffset;
    }

    /// <summary>
    /// Expects id, subgroup, 16-bit total size and flags, optional prefix ids, then a 16-bit
    /// content size and contents, closed by a 3-byte footer that repeats the size and id. Example:
    /// a 12-byte group at 0 has its footer in bytes 9 to 11, so the contents must end by byte 8.
    /// </summary>
    private static bool TryReadVariableLengthGroup(ReadOnlySpan<byte> document, int start, out VariableLengthGroup group)
    {
        group = default;
        if (start + 10 > document.Length)
        {
            return false;
        }

        byte groupId = document[start];
        byte subGroup = document[start + 1];
        ushort size = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(start + 2, 2));
        if (size < 10 || start + size > document.Length)
        {
            return false;
        }

        ushort footerSize = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(start + size - 3, 2));
        byte footerGroup = document[start + size - 1];
        if (footerSize != size || footerGroup != groupId)
        {
            return false;
        }

        byte flags = document[start + 4];
        int cursor = start + 5;
        int end = start + size - 3;

        // The prefix ids are counted and skipped, not kept.
        if ((flags & FlagHasPrefixIds) != 0)
        {
            if (cursor >= end)
            {
                return false;
            }

            byte prefixCount = document[cursor];
            cursor++;
            int prefixBytes = prefixCount * sizeof(ushort);
            if (cursor + prefixBytes > end)
            {
                return false;
            }

            cursor += prefixBytes;
        }

        if (cursor + 2 > end)
        {
            return false;
        }

        ushort functionSize = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(cursor, 2));
        cursor += 2;
        if (cursor + functionSize > end)
        {
            return false;
        }

        // ToArray copies the bytes because the struct stores an array, not a span.
        ReadOnlySpan<byte> contents = document.Slice(cursor, functionSize);
        group = new VariableLengthGroup(groupId, subGroup, flags, contents.ToArray(), start + size);
        return true;
    }
}
