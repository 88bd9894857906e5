/*
 * Scans the document area of a WordPerfect file for forced page ends and for page-number groups
 * that hide the bottom-center number, and returns records describing the text that follows each
 * one. Both readers take the same path: load the whole file into memory, check the header, find
 * the document offset, then walk the document byte by byte. During the walk, space and printable
 * ASCII bytes count as visible text, and single-byte or grouped page ends are recognised. Whole
 * variable-length groups (ids 208 to 226) are skipped once TryReadVariableLengthGroup has checked
 * their framing. Text peeked after a break is reduced to lowercase letters and digits so it can be
 * matched against chapter and section headings.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Reads WordPerfect 6+/7+/8 hard-page ends and explicit blank paragraphs from a
/// .wpd file.
/// </summary>
public static class WpdHardBreakReader
{
    /// <summary>
    /// Compared byte by byte against the first four bytes of the file; any mismatch makes both
    /// readers return an empty list.
    /// </summary>
    private static readonly byte[] WpcMagic = { 0xFF, 0x57, 0x50, 0x43 };
    /// <summary>
    /// Runs on normalized text, so a digit must follow "chapter" directly: "Chapter 12" normalizes
    /// to "chapter12" and matches, while "Chapter One" gives "chapterone" and does not.
    /// </summary>
    private static readonly Regex ChapterHeading = new("^chapter\\d+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matched with an ordinal StartsWith against normalized text, so any longer heading that
    /// begins with one of these words also counts, for example "prefaceto…".
    /// </summary>
    private static readonly string[] SectionPrefixes =
    {
        "afterword",
        "appendix",
        "epilogue",
        "prologue",
        "foreword",
        "preface",
        "introduction",
        "acknowledgments",
        "acknowledgements"
    };

    private const byte Wp6Space = 0x80;
    private const byte Wp6HardEol = 0xCC;
    private const byte Wp6HardEop = 0xC7;
    private const byte Wp6HardEocAtEop = 0xC8;
    private const byte Wp6HardEolAtEocAtEop = 0xCA;
    private const byte Wp6EolGroup = 0xD0;
    private const byte Wp6TopFormatterGroup = 0xE2;
    private const byte EolHardEol = 4;
    private const byte EolHardEolAtEop = 6;
    private const byte EolHardEocAtEop = 8;
    private const byte EolHardEop = 9;
    private const byte FlagIgnoreFunction = 0x40;
    private const byte FlagHasPrefixIds = 0x80;
    /// <summary>
    /// Expected as the first content byte of a subgroup-2 page-number group (id 209) before the
    /// following text is reported as a bottom-center opening.
    /// </summary>
    internal const byte SuppressPrintNumberAtBottomCenter = 0x02;
    /// <summary>
    /// Upper bound, inclusive, on letters and digits between a hard return at page end and the next
    /// page end that is followed by text; see IsShortRunUntilNextPageEnd.
    /// </summary>
    private const int ShortLastPageMaxLetters = 80;

    public static IReadOnlyList<WpdForcedBreak> TryRead(string wpdPath)
    {
        if (string.IsNullOrWhiteSpace(wpdPath) || !File.Exists(wpdPath))
            return Array.Empty<WpdForcedBreak>();

        try
        {
            using var stream = new FileStream(
                wpdPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            // Under 16 bytes the header fields read later (up to offset 13) cannot all be present.
            // Over int.MaxValue the file cannot fit in one byte array.
            if (stream.Length < 16 || stream.Length > int.MaxValue)
                return Array.Empty<WpdForcedBreak>();

            var file = new byte[(int)stream.Length];
            var offset = 0;

            // Stream.Read may return fewer bytes than requested, so reading repeats until the
            // buffer is full or a read returns 0.
            while (offset < file.Length)
            {
                var read = stream.Read(file, offset, file.Length - offset);
                if (read == 0)
                    break;
                offset += read;
            }

            // With FileShare.ReadWrite the file can shrink while open. Trimming the array keeps
            // the parser from seeing zero bytes that were never read.
            if (offset < file.Length)
                Array.Resize(ref file, offset);

            // Only IOException is turned into an empty result; parsing itself works on the
            // in-memory copy.
            return TryRead(file);
        }
        catch (IOException)
        {
            return Array.Empty<WpdForcedBreak>();
        }
    }

    public static IReadOnlyList<WpdForcedBreak> TryRead(ReadOnlySpan<byte> file)
    {
        if (file.Length < 16)
            return Array.Empty<WpdForcedBreak>();

        if (file[0] != WpcMagic[0] || file[1] != WpcMagic[1] ||
            file[2] != WpcMagic[2] || file[3] != WpcMagic[3])
        {
            return Array.Empty<WpdForcedBreak>();
        }

        // Any header check that fails yields an empty list instead of an exception.
        if (BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(12, 2)) != 0)
            return Array.Empty<WpdForcedBreak>();

        if (file[10] < 2)
            return Array.Empty<WpdForcedBreak>();

        // The 32-bit value at offset 4 is where the document area starts. It must lie past the
        // 16-byte header and inside the file.
        var documentOffset = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(4, 4));
        if (documentOffset < 16 || documentOffset >= (uint)file.Length)
            return Array.Empty<WpdForcedBreak>();

        // Slicing here makes every offset used by the scanners relative to the start of the
        // document area.
        return ReadDocument(file[(int)documentOffset..]);
    }

    /// <summary>
    /// Text that follows a page-number group suppressing the bottom-center
    /// number, together with the point size set before that text.
    /// </summary>
    internal static IReadOnlyList<BottomCenterOpening> ReadBottomCenterOpenings(
        string wpdPath)
    {
        if (string.IsNullOrWhiteSpace(wpdPath) || !File.Exists(wpdPath))
            return Array.Empty<BottomCenterOpening>();

        try
        {
            using var stream = new FileStream(
                wpdPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            if (stream.Length < 16 || stream.Length > int.MaxValue)
                return Array.Empty<BottomCenterOpening>();

            var file = new byte[(int)stream.Length];
            var offset = 0;

            while (offset < file.Length)
            {
                var read = stream.Read(file, offset, file.Length - offset);
                if (read == 0)
                    break;
                offset += read;
            }

            if (offset < file.Length)
                Array.Resize(ref file, offset);

            return ReadBottomCenterOpenings(file);
        }
        catch (IOException)
        {
            return Array.Empty<BottomCenterOpening>();
        }
    }

    internal static IReadOnlyList<BottomCenterOpening> ReadBottomCenterOpenings(
        ReadOnlySpan<byte> file)
    {
        if (file.Length < 16)
            return Array.Empty<BottomCenterOpening>();

        if (file[0] != WpcMagic[0] || file[1] != WpcMagic[1] ||
            file[2] != WpcMagic[2] || file[3] != WpcMagic[3])
        {
            return Array.Empty<BottomCenterOpening>();
        }

        if (BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(12, 2)) != 0)
            return Array.Empty<BottomCenterOpening>();

        if (file[10] < 2)
            return Array.Empty<BottomCenterOpening>();

        var documentOffset = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(4, 4));
        if (documentOffset < 16 || documentOffset >= (uint)file.Length)
            return Array.Empty<BottomCenterOpening>();

        return ReadBottomCenterOpeningsInDocument(file[(int)documentOffset..]);
    }

    /// <summary>
    /// Walks the document once. A subgroup-2 page-number group whose first content byte is
    /// SuppressPrintNumberAtBottomCenter yields one record for the text that follows it. Repeated
    /// texts are dropped by ordinal comparison, so only the first occurrence of each heading is
    /// kept.
    /// </summary>
    private static IReadOnlyList<BottomCenterOpening> ReadBottomCenterOpeningsInDocument(
        ReadOnlySpan<byte> document)
    {
        var results = new List<BottomCenterOpening>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var offset = 0;

        while (offset < document.Length)
        {
            // Page-number attribute group (group 209). BottomCenter = 2.
            if (document[offset] == 209 &&
                TryReadVariableLengthGroup(
                    document,
                    offset,
                    out var numberGroup) &&
                numberGroup.SubGroup == 2 &&
                TryReadFirstContentByte(document, offset, out var suppressedPosition) &&
                suppressedPosition == SuppressPrintNumberAtBottomCenter)
            {
                var text = PeekNormalizedText(document, numberGroup.EndOffset);
                if (!string.IsNullOrEmpty(text) && seen.Add(text))
                {
                    results.Add(
                        new BottomCenterOpening(
                            text,
                            ReadPointSizeBeforeText(
                                document,
                                numberGroup.EndOffset)));
                }
                // Jumping to the group end keeps the group's own content bytes from being scanned
                // again as text or as nested groups.
                offset = numberGroup.EndOffset;
                continue;
            }

            // Any other group with valid framing is skipped whole. If framing fails, the scan
            // moves on by a single byte.
            if (document[offset] is >= 208 and <= 226 &&
                TryReadVariableLengthGroup(document, offset, out var group))
            {
                offset = group.EndOffset;
                continue;
            }

            offset++;
        }

        return results;
    }

    /// <summary>
    /// Looks forward from start until the first visible byte (space or printable ASCII) and returns
    /// the size from the last qualifying id 212 subgroup 27 group seen before it. It returns null
    /// if there is none, and the last size found if the document ends first.
    /// </summary>
    private static double? ReadPointSizeBeforeText(ReadOnlySpan<byte> document, int start)
    {
        double? size = null;
        var offset = start;

        while (offset < document.Length)
        {
            var value = document[offset];
            if (value == 0x80 || (value >= 32 && value < 127))
                return size;

            if (value == 212 &&
                TryReadVariableLengthGroup(document, offset, out var group) &&
                group.SubGroup == 27 &&
                TryReadFirstContentUInt16(document, offset, out var halfPoints) &&
                halfPoints > 0)
            {
                // The 16-bit value is divided by 50: a stored 600 gives 12.0 and 1200 gives 24.0.
                // A zero value is ignored, so it never produces a size of 0.
                size = halfPoints / 50.0;
                offset = group.EndOffset;
                continue;
            }

            if (value is >= 208 and <= 226 &&
                TryReadVariableLengthGroup(document, offset, out group))
            {
                offset = group.EndOffset;
                continue;
            }

            offset++;
        }

        return size;
    }

    /// <summary>
    /// Reads byte 0 of the group's content block. It fails when the group is malformed or the
    /// content is empty.
    /// </summary>
    private static bool TryReadFirstContentByte(
        ReadOnlySpan<byte> document,
        int start,
        out byte value)
    {
        value = 0;
        if (!TryReadContent(document, start, out var content) || content.Length < 1)
            return false;

        value = content[0];
        return true;
    }

    /// <summary>
    /// Reads the first two content bytes as a little-endian value. It fails when fewer than two
    /// bytes are present.
    /// </summary>
    private static bool TryReadFirstContentUInt16(
        ReadOnlySpan<byte> document,
        int start,
        out ushort value)
    {
        value = 0;
        if (!TryReadContent(document, start, out var content) || content.Length < 2)
            return false;

        value = BinaryPrimitives.ReadUInt16LittleEndian(content);
        return true;
    }

    /// <summary>
    /// Finds the content block of a group at start. It re-runs the framing check, then repeats the
    /// same prefix-id skip and length read. That framing check has already bounded the prefix ids
    /// and the content length, so the returned slice lies inside the group.
    /// </summary>
    private static bool TryReadContent(
        ReadOnlySpan<byte> document,
        int start,
        out ReadOnlySpan<byte> content)
    {
        content = default;
        if (!TryReadVariableLengthGroup(document, start, out var group))
            return false;

        var flags = document[start + 4];
        var position = start + 5;
        var limit = group.EndOffset - 3; // CRC + EOG + group id.

        // Flag 0x80 means a count byte followed by that many 2-byte prefix ids comes before the
        // content length.
        if ((flags & 0x80) != 0)
        {
            if (position >= limit)
                return false;
            var extraCount = document[position];
            position += 1 + (extraCount * 2);
        }

        if (position + 2 > limit)
            return false;

        var contentLength = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(position, 2));
        position += 2;
        if (position + contentLength > limit)
            return false;

        content = document.Slice(position, contentLength);
        return true;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture, so "Chapter 3: Home"
    /// becomes "chapter3home". Text made only of punctuation or spaces becomes empty.
    /// </summary>
    internal static string NormalizeVisibleText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        var buffer = new char[text.Length];
        var index = 0;

        foreach (var ch in text)
        {
            if (!char.IsLetterOrDigit(ch))
                continue;

            buffer[index] = char.ToLowerInvariant(ch);
            index++;
        }

        return new string(buffer, 0, index);
    }

    /// <summary>
    /// True when normalized text starts a chapter (chapter plus a digit) or one of the listed
    /// front- or back-matter sections.
    /// </summary>
    internal static bool IsForcedBreakTarget(string normalized)
    {
        if (string.IsNullOrEmpty(normalized))
            return false;

        if (ChapterHeading.IsMatch(normalized))
            return true;

        foreach (var prefix in SectionPrefixes)
        {
            if (normalized.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// HardPage comes from bytes 0xC7 and 0xC8 or EOL subgroups 8 and 9. HardReturnAtPageEnd comes
    /// from byte 0xCA or EOL subgroup 6.
    /// </summary>
    private enum PageEndKind
    {
        HardPage,
        HardReturnAtPageEnd
    }

    /// <summary>
    /// pendingUnnumberedBlanks counts page ends followed by no visible text. The count is attached
    /// to the next record that has text and then reset to zero.
    /// </summary>
    private static IReadOnlyList<WpdForcedBreak> ReadDocument(ReadOnlySpan<byte> document)
    {
        var results = new List<WpdForcedBreak>();
        var pendingUnnumberedBlanks = 0;
        var offset = 0;

        while (offset < document.Length)
        {
            // Page ends are tested before the generic group skip, because EOL groups (id 208) fall
            // inside the skipped 208 to 226 range and would otherwise pass unseen.
            if (TryReadPageEnd(document, offset, out var pageEndEnd, out var kind))
            {
                offset = pageEndEnd;

                // The peek stops at the next page end, so an empty result means a blank page, the
                // end of the document, or text with no letters or digits.
                var text = PeekNormalizedText(document, offset);
                switch (kind)
                {
                    case PageEndKind.HardPage:
                        if (string.IsNullOrEmpty(text))
                        {
                            pendingUnnumberedBlanks++;
                            continue;
                        }

                        // Every hard page followed by text produces a record, whether or not the
                        // text looks like a heading.
                        results.Add(new WpdForcedBreak
                        {
                            FollowingTextNormalized = text,
                            UnnumberedBlanksBefore = pendingUnnumberedBlanks,
                            LeadingHardReturns = CountLeadingHardEols(document, offset),
                            IsSectionStart = IsForcedBreakTarget(text),
                            IsHardPage = true
                        });
                        pendingUnnumberedBlanks = 0;
                        continue;

                    case PageEndKind.HardReturnAtPageEnd:
                        if (string.IsNullOrEmpty(text))
                        {
                            pendingUnnumberedBlanks++;
                            continue;
                        }

                        // A hard return at page end counts only before a heading, or when the text
                        // up to the next page end with text is short. For example, 30 letters
                        // before the next break is kept, and 200 letters is treated as body text
                        // running across pages.
                        if (!IsForcedBreakTarget(text) &&
                            !IsShortRunUntilNextPageEnd(document, pageEndEnd))
                        {
                            continue;
                        }

                        results.Add(new WpdForcedBreak
                        {
                            FollowingTextNormalized = text,
                            UnnumberedBlanksBefore = pendingUnnumberedBlanks,
                            LeadingHardReturns = CountLeadingHardEols(document, offset),
                            IsSectionStart = IsForcedBreakTarget(text)
                        });
                        pendingUnnumberedBlanks = 0;
                        continue;

                    default:
                        // Not reached with the two current enum values.
                        throw new InvalidOperationException($"Unhandled page-end kind {kind}.");
                }
            }

            if (document[offset] is >= 208 and <= 226 &&
                TryReadVariableLengthGroup(document, offset, out var group))
            {
                offset = group.EndOffset;
                continue;
            }

            offset++;
        }

        // The visible stream has ended. Never use that as a heading.
        if (pendingUnnumberedBlanks > 0)
        {
            // Trailing blank page ends still produce one record, with empty text and default
            // values for every other field.
            results.Add(new WpdForcedBreak
            {
                FollowingTextNormalized = "",
                UnnumberedBlanksBefore = pendingUnnumberedBlanks
            });
        }

        return results;
    }

    /// <summary>
    /// Counts ASCII letters and digits from start onward. The count begins with the text that opens
    /// after the page end. Page ends followed only by blank content are stepped over. The result is
    /// true only when 1 to ShortLastPageMaxLetters characters come before a page end that has text
    /// after it. Reaching the end of the document returns false.
    /// </summary>
    private static bool IsShortRunUntilNextPageEnd(ReadOnlySpan<byte> document, int start)
    {
        var visibleLetters = 0;
        var offset = start;

        while (offset < document.Length)
        {
            if (TryReadPageEnd(document, offset, out var pageEndEnd, out _))
            {
                // Navigational blanks and repeated page ends should not make
                // a body paragraph look like a new section.
                var text = PeekNormalizedText(document, pageEndEnd);
                if (string.IsNullOrEmpty(text))
                {
                    offset = pageEndEnd;
                    continue;
                }

                // Zero letters also returns false, so a run with no counted characters never
                // qualifies as short.
                return visibleLetters > 0 &&
                       visibleLetters <= ShortLastPageMaxLetters;
            }

            var value = document[offset];
            if (value == 0x80)
            {
                offset++;
                continue;
            }

            if (value >= 32 && value < 127)
            {
                if (char.IsLetterOrDigit((char)value))
                    visibleLetters++;
                offset++;
                continue;
            }

            if (value is >= 208 and <= 226 &&
                TryReadVariableLengthGroup(document, offset, out var group))
            {
                offset = group.EndOffset;
                continue;
            }

            offset++;
        }

        return false;
    }

    /// <summary>
    /// Recognises a page end at start and reports where it ends. end equals start and the result is
    /// false when nothing matches.
    /// </summary>
    private static bool TryReadPageEnd(
        ReadOnlySpan<byte> document,
        int start,
        out int end,
        out PageEndKind kind)
    {
        kind = PageEndKind.HardPage;
        end = start;
        if (start >= document.Length)
            return false;

        var value = document[start];
        if (value == 199 || value == 200 || value == 202) // 0xC7, 0xC8, 0xCA
        {
            // Only 0xCA is the hard-return variant. 0xC7 and 0xC8 are both treated as hard pages.
            kind = value == 202 ? PageEndKind.HardReturnAtPageEnd : PageEndKind.HardPage;
            end = start + 1;
            return true;
        }

        if (value != 208 || !TryReadVariableLengthGroup(document, start, out var group))
            return false;

        // An EOL group flagged as ignored does not end a page.
        if ((group.Flags & 0x40) != 0)
            return false;

        // Subgroup 4, a plain hard end of line, is deliberately absent here and is counted in
        // CountLeadingHardEols.
        switch (group.SubGroup)
        {
            case 6: // hard return at end of page
                kind = PageEndKind.HardReturnAtPageEnd;
                end = group.EndOffset;
                return true;

            case 8:
            case 9:
                kind = PageEndKind.HardPage;
                end = group.EndOffset;
                return true;
        }

        return false;
    }

    /// <summary>
    /// Counts hard line ends (byte 0xCC, or non-ignored EOL subgroup-4 groups) between a page end
    /// and its following text. Counting stops at visible text or at the next page end. Other groups
    /// and unknown bytes are passed over.
    /// </summary>
    private static int CountLeadingHardEols(ReadOnlySpan<byte> document, int start)
    {
        var count = 0;
        var offset = start;

        while (offset < document.Length)
        {
            if (TryReadPageEnd(document, offset, out _, out _))
                break;

            if (document[offset] == 0xCC)
            {
                count++;
                offset++;
                continue;
            }

            if (document[offset] == 208 &&
                TryReadVariableLengthGroup(document, offset, out var group) &&
                (group.Flags & 0x40) == 0 &&
                group.SubGroup == 4)
            {
                count++;
                offset = group.EndOffset;
                continue;
            }

            var value = document[offset];
            // The first visible byte ends the count, so hard returns inside or after the heading
            // are not included.
            if (value == 0x80 || value >= 32 && value < 127)
                break;

            if (value is >= 208 and <= 226 &&
                TryReadVariableLengthGroup(document, offset, out group))
            {
                offset = group.EndOffset;
                continue;
            }

            offset++;
        }

        return count;
    }

    /// <summary>
    /// Collects up to 48 raw characters before normalizing, stopping early at a page end. Because
    /// punctuation and spaces are removed afterwards, the result can be shorter than 48. Byte 0x80
    /// is read as a space.
    /// </summary>
    private static string PeekNormalizedText(ReadOnlySpan<byte> document, int start)
    {
        var text = new StringBuilder(48);
        var offset = start;

        while (offset < document.Length && text.Length < 48)
        {
            if (TryReadPageEnd(document, offset, out _, out _))
                break;

            var value = document[offset];
            if (value == 0x80 || value >= 32 && value < 127)
            {
                text.Append(value == 0x80 ? ' ' : (char)value);
                offset++;
                continue;
            }

            if (value is >= 208 and <= 226 &&
                TryReadVariableLengthGroup(document, offset, out var group))
            {
                offset = group.EndOffset;
                continue;
            }

            offset++;
        }

        return NormalizeVisibleText(text.ToString());
    }

    /// <summary>
    /// TitlePointSize is null when no qualifying point-size group comes before the text.
    /// </summary>
    internal readonly record struct BottomCenterOpening(
        string FollowingTextNormalized,
        double? TitlePointSize);

    /// <summary>
    /// Holds the framing fields of one checked group. EndOffset is exclusive: the first byte after
    /// the trailing group id.
    /// </summary>
    private readonly struct VariableLengthGroup
    {
        public VariableLengthGroup(
            byte groupId,
            byte subGroup,
            byte flags,
            int endOffset)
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
    /// Accepts a group only when its framing agrees. The 16-bit length at start+2 must be at least
    /// 10 and fit in the document. The same length must be repeated just before the last byte, and
    /// the last byte must equal the leading id. For example, a group at 100 with length 20 has its
    /// trailing length at 117, its trailing id at 119, and EndOffset 120.
    /// </summary>
    private static bool TryReadVariableLengthGroup(
        ReadOnlySpan<byte> document,
        int start,
        out VariableLengthGroup group)
    {
        group = default;

        // Ten bytes is the smallest group this check accepts, so shorter tails are rejected before
        // any field is read.
        if (start + 10 > document.Length)
            return false;

        var groupId = document[start];
        var subGroup = document[start + 1];
        var length = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(start + 2, 2));

        if (length < 10 || start + length > document.Length)
            return false;

        var trailingLength = BinaryPrimitives.ReadUInt16LittleEndian(
            document.Slice(start + length - 3, 2));
        var trailingGroupId = document[start + length - 1];
        if (trailingLength != length || trailingGroupId != groupId)
            return false;

        var flags = document[start + 4];
        var position = start + 5;
        var limit = start + length - 3; // CRC + trailing EOG + trailing group id.

        if ((flags & 0x80) != 0)
        {
            if (position >= limit)
                return false;
            var count = document[position];
            position++;
            var bytes = count * 2;
            // The prefix-id block must end before the trailer region, or the group is rejected.
            if (position + bytes > limit)
                return false;
            position += bytes;
        }

        if (position + 2 > limit)
            return false;

        var contentLength = BinaryPrimitives.ReadUInt16LittleEndian(document.Slice(position, 2));
        position += 2;
        // The declared content length must also fit before the trailer. This keeps
        // TryReadContent's later slice within bounds.
        if (position + contentLength > limit)
            return false;

        group = new VariableLengthGroup(groupId, subGroup, flags, start + length);
        return true;
    }
}
