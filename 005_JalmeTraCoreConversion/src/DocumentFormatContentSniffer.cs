/*
 * Decides from a path whether a file should be excluded from conversion because its bytes do not
 * fit its extension, returning a user-visible message, or null to let it through.
 * TryGetUnsupportedReason is the single decision point and IsMislabeledLegacyExtension only turns
 * its answer into a boolean. It tests the extension in a fixed order: some extensions are rejected
 * outright, ZIP containers and LaTeX text are validated next, and only for files that exist are
 * short headers read through the small private sniffers below. Null means accept, which covers
 * blank paths, names with no extension, extensions with no rule, and any exception thrown while
 * sniffing.
 */
namespace JalmeTra.Core.Conversion;

using System.IO;
using System.IO.Compression;
using System.Text;
using JalmeTra.Core.Conversion.Wpd;

/// <summary>
/// Content sniffing for legacy format families.
/// Extension-only matches must not send arbitrary bytes to Word/LibreOffice (undefined import paths, UI stalls).
/// </summary>
internal static class DocumentFormatContentSniffer
{
    /// <summary>
    /// True when the file is excluded because its content does not match its extension.
    /// </summary>
    internal static bool IsMislabeledLegacyExtension(string path) =>
        TryGetUnsupportedReason(path) is not null;

    /// <summary>
    /// Returns a user-visible reason when the file content does not match its extension, or null
    /// when content confirms the extension family.
    /// </summary>
    internal static string? TryGetUnsupportedReason(string path)
    {
        // Blank paths and names without an extension are not judged here, so null passes them on
        // unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
        {
            return null;
        }

        // These four extensions are rejected on the extension alone, without opening the file, so
        // even a path that does not exist gets the exclusion message.
        if (ext.Equals(".lwp", StringComparison.OrdinalIgnoreCase))
        {
            return "Excluded: Lotus WordPro (.lwp) is not supported by LibreOffice on Windows";
        }

        if (ext.Equals(".wdb", StringComparison.OrdinalIgnoreCase))
        {
            return "Excluded: Microsoft Works database (.wdb) is not a convertible document";
        }

        if (ext.Equals(".hwp", StringComparison.OrdinalIgnoreCase))
        {
            return "Excluded: Hancom Hangul (.hwp) is not supported by the bundled LibreOffice build";
        }

        if (ext.Equals(".vor", StringComparison.OrdinalIgnoreCase))
        {
            return "Excluded: StarOffice/LibreOffice template (.vor) is not a convertible document";
        }

        // The container and LaTeX branches run before the File.Exists test, and their validators
        // return false for a missing file, so a missing .epub, .xps or .tex is reported as
        // excluded rather than passed.
        if (ext.Equals(".epub", StringComparison.OrdinalIgnoreCase))
        {
            return IsValidEpubContainer(path)
                ? null
                : "Excluded: not a valid EPUB container (corrupt or non-standard package)";
        }

        if (ext.Equals(".xps", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".oxps", StringComparison.OrdinalIgnoreCase))
        {
            return IsValidXpsPackage(path)
                ? null
                : "Excluded: not a valid XPS/OpenXPS package (corrupt or incomplete ZIP)";
        }

        if (ext.Equals(".tex", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".ltx", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".latex", StringComparison.OrdinalIgnoreCase))
        {
            return LooksLikeCompleteLatexDocument(path)
                ? null
                : "Excluded: LaTeX fragment (no \\documentclass) — not a complete document";
        }

        // Remaining sniffers need a readable file.
        if (!File.Exists(path))
        {
            return null;
        }

        // An exception from any header reader below, such as a locked or unreadable file, is
        // caught at the end and becomes null, so a read failure never excludes a file on its own.
        try
        {
            // This runs before every extension branch, so content that sniffs as WPD is accepted
            // under any extension; a WPD body saved as .txt, for example, never reaches the
            // plain-text test.
            if (WpdParser.SniffIsWpd(path))
            {
                return null; // Real WordPerfect document.
            }

            // WordStar .doc/.txt input is handled by the WordStar converter.
            var extUpper = ext.ToLowerInvariant();
            // WordStar content under .doc or .txt is accepted here, before the branches below can
            // judge it by the OLE/RTF or plain-text rules.
            if ((extUpper == ".doc" || extUpper == ".txt") &&
                WordStarFormatConverter.IsWordStarInput(path))
            {
                return null;
            }

            // Two checks run in order: the header must be OLE or RTF, and an OLE file must also
            // contain the WordDocument stream name. An RTF file skips the second check because
            // LooksLikeOleCompound is false for it.
            if (extUpper == ".doc" || extUpper == ".dot")
            {
                // Word documents and templates (.doc/.dot) must be OLE or RTF.
                if (!LooksLikeMsWordOrRtf(path))
                {
                    return "Excluded: not a Microsoft Word/.RTF document (extension-only match; unsupported legacy word processor)";
                }

                // OLE .doc must contain the WordDocument stream, not a random compound file.
                if (LooksLikeOleCompound(path) && !ContainsOleStreamMarker(path, "WordDocument"))
                {
                    return "Excluded: OLE compound file is not a Microsoft Word document (corrupt or mislabeled .doc)";
                }

                return null;
            }

            if (ext.Equals(".rtf", StringComparison.OrdinalIgnoreCase))
            {
                return LooksLikeRtf(path)
                    ? null
                    : "Excluded: not a valid RTF document (corrupt or mislabeled file)";
            }

            // Whether the bytes form a DBF is left entirely to SpreadsheetFormatSniffer.
            if (ext.Equals(".dbf", StringComparison.OrdinalIgnoreCase))
            {
                return SpreadsheetFormatSniffer.IsRecognisedDbfContent(path)
                    ? null
                    : "Excluded: not a valid dBase/FoxPro DBF database (corrupt or mislabeled file)";
            }

            // An .nb file is excluded only when its text looks like a notebook; any other .nb
            // content falls through to the final null.
            if (ext.Equals(".nb", StringComparison.OrdinalIgnoreCase) &&
                LooksLikeMathematicaNotebook(path))
            {
                return "Excluded: Mathematica notebook (.nb) is not a WordPerfect Notebook";
            }

            if (ext.Equals(".wpd", StringComparison.OrdinalIgnoreCase))
            {
                return WpdParser.SniffIsWpd(path)
                    ? null
                    : "Excluded: not a WordPerfect document (missing WPC signature; extension-only match)";
            }

            // A ZIP or OLE header is accepted. Any other header is read a second time by
            // GetPowerPointExcludeReason, which picks a more specific message.
            if (ext.Equals(".ppt", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".pps", StringComparison.OrdinalIgnoreCase))
            {
                return LooksLikeConvertiblePowerPoint(path)
                    ? null
                    : GetPowerPointExcludeReason(path);
            }

            // Within .txt the order matters: a script-encoded payload is always excluded, PCL
            // content is accepted next, and only after that does the byte-ratio test in
            // LooksLikePlainText decide.
            if (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
            {
                if (LegacyContentSignatures.IsScriptEncoded(path))
                {
                    return "Excluded: Microsoft Script Encoder payload with .txt extension (not plain text)";
                }

                if (PclDocumentConverter.SniffIsPcl(path))
                {
                    return null;
                }

                return LooksLikePlainText(path)
                    ? null
                    : "Excluded: binary word-processor file with .txt extension (not plain text)";
            }

            // The test here is inverted: a .dif is accepted unless it begins like a terminal
            // escape sequence.
            if (ext.Equals(".dif", StringComparison.OrdinalIgnoreCase))
            {
                return LooksLikeAnsiTerminalDump(path)
                    ? "Excluded: ANSI/VT terminal dump with .dif extension (not a DIF spreadsheet)"
                    : null;
            }

            if (ext.Equals(".pub", StringComparison.OrdinalIgnoreCase))
            {
                return LooksLikeConvertiblePublisher(path)
                    ? null
                    : "Excluded: legacy Microsoft Publisher binary (.pub) is not supported by LibreOffice";
            }

            // Also inverted: an .sdw is accepted unless its first bytes carry the graphics
            // signature.
            if (ext.Equals(".sdw", StringComparison.OrdinalIgnoreCase))
            {
                return LooksLikeStarWriterGraphics(path)
                    ? "Excluded: StarOffice Draw/graphics (SWG) with .sdw extension is not a Writer document"
                    : null;
            }
        }
        catch
        {
            return null;
        }

        // Extensions with no branch above, such as .odt, end up here and are accepted.
        return null;
    }

    /// <summary>
    /// The eight leading bytes of an OLE compound file. Several sniffers compare a file's first
    /// eight bytes against them, so a file shorter than eight bytes never matches.
    /// </summary>
    private static readonly byte[] OleCompoundHeader =
    {
        0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1,
    };

    private static readonly byte[] LotusWordProHeader = "WordPro"u8.ToArray();   // "WordPro"
    private static readonly byte[] DeskMateDocHeader = { 0x0D, 0x44, 0x4F, 0x43 }; // "\rDOC"
    private static readonly byte[] WorksDatabaseHeader = { 0x20, 0x54, 0x02, 0x00 };
    private static readonly byte[] TextEngineHeader = "Tf50"u8.ToArray();         // "Tf50"
    private static readonly byte[] QaDocumentHeader = "TBWP"u8.ToArray();         // "TBWP"

    /// <summary>True when the file is a structurally valid EPUB container.</summary>
    internal static bool IsValidEpubContainer(string path)
    {
        // A missing file returns false, so the caller reports it as an invalid container.
        if (!File.Exists(path))
        {
            return false;
        }

        // A file that cannot be opened as a ZIP archive throws on open, and the catch turns that
        // into false.
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var mimetypeEntry = zip.GetEntry("mimetype");
            if (mimetypeEntry is null)
            {
                return false;
            }

            // The OCF spec requires "application/epub+zip" as the mimetype entry.
            using var stream = mimetypeEntry.Open();
            using var reader = new StreamReader(stream);
            // Trim lets a trailing newline or spaces in the entry pass, and the comparison ignores
            // case.
            var mimetype = reader.ReadToEnd().Trim();
            if (!mimetype.Equals("application/epub+zip", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The container.xml required by the spec must be present.
            return zip.GetEntry("META-INF/container.xml") is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the file is a structurally valid XPS/OpenXPS ZIP package.</summary>
    internal static bool IsValidXpsPackage(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // FullName is compared whole, ignoring case, so the entry must sit at the archive
            // root; "docs/[Content_Types].xml" does not count.
            using var zip = ZipFile.OpenRead(path);
            // The package OPC root must contain [Content_Types].xml.
            return zip.Entries.Any(e => e.FullName.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the .tex / .ltx / .latex file is a complete LaTeX document containing
    /// \documentclass. LaTeX fragments (missing preamble) are excluded instead.
    /// </summary>
    internal static bool LooksLikeCompleteLatexDocument(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using var fs = File.OpenRead(path);
            // Only the first 64 KB (65,536 bytes) is examined, from a single Read. A
            // \documentclass that first appears beyond that point leaves the file classed as a
            // fragment.
            var len = (int)Math.Min(fs.Length, 64 * 1024);
            if (len <= 0)
            {
                return false;
            }

            var buffer = new byte[len];
            var read = fs.Read(buffer, 0, len);
            if (read <= 0)
            {
                return false;
            }

            var text = Encoding.UTF8.GetString(buffer, 0, read);
            // Any NUL in the decoded sample marks the file as binary, even if \documentclass
            // appears elsewhere in the sample.
            if (text.Contains('\0'))
            {
                return false; // Binary
            }

            // The search is a plain substring match that ignores case, so "\DocumentClass" passes,
            // and so does the word inside a LaTeX comment.
            return text.Contains(@"\documentclass", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads up to 8 bytes and rejects files shorter than 4. The OLE match needs all 8 bytes. The
    /// RTF signature must start at byte 0: unlike LooksLikeRtf, no UTF-8 BOM is skipped. Open and
    /// read errors are not caught here and reach the caller's catch.
    /// </summary>
    private static bool LooksLikeMsWordOrRtf(string path)
    {
        Span<byte> head = stackalloc byte[8];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);
        if (read < 4)
        {
            return false;
        }

        if (read >= OleCompoundHeader.Length &&
            head[..OleCompoundHeader.Length].SequenceEqual(OleCompoundHeader))
        {
            return true; // OLE compound; ContainsOleStreamMarker is applied by the caller for .doc only.
        }

        // RTF signature: {\rtf
        if (head[0] == 0x7B && head[1] == 0x5C && head[2] == 0x72 && head[3] == 0x74 &&
            read >= 5 && head[4] == 0x66)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Re-reads the header on its own. A file shorter than eight bytes returns false.
    /// </summary>
    private static bool LooksLikeOleCompound(string path)
    {
        Span<byte> head = stackalloc byte[8];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);

        return read >= OleCompoundHeader.Length &&
               head[..OleCompoundHeader.Length].SequenceEqual(OleCompoundHeader);
    }

    private static bool ContainsOleStreamMarker(string path, string marker)
    {
        // A read failure returns false. For an OLE .doc the caller then returns the "not a Word
        // document" message, so an error here does exclude the file.
        try
        {
            using var fs = File.OpenRead(path);
            // Only the first 256 KB is searched for the stream name, as raw Latin-1 text and in
            // the UTF-16LE form that directory entries store it in. A directory entry stored
            // further in is missed, and the name may also match by chance in data.
            var len = (int)Math.Min(fs.Length, 256 * 1024);
            if (len == 0)
            {
                return false;
            }

            var buffer = new byte[len];
            fs.Read(buffer, 0, len);
            // Latin-1 maps each byte to exactly one char, so arbitrary binary survives decoding.
            // The UTF-16LE form of the marker is built by encoding it to UTF-16LE bytes and
            // reading those bytes back as Latin-1; "Wo", for example, becomes 'W', NUL, 'o', NUL.
            var text = Encoding.Latin1.GetString(buffer);
            return text.Contains(marker, StringComparison.Ordinal)
                || text.Contains(Encoding.Latin1.GetString(Encoding.Unicode.GetBytes(marker)), StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts the RTF signature at byte 0, or at byte 3 after a UTF-8 BOM. A file with no BOM
    /// needs at least 5 bytes. With a BOM the offset is 3, so the condition read &gt; 7 means all 8
    /// bytes of the buffer must be read.
    /// </summary>
    private static bool LooksLikeRtf(string path)
    {
        Span<byte> head = stackalloc byte[8];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);
        if (read < 5)
        {
            return false;
        }

        var offset = 0;

        // UTF-8 BOM before RTF.
        if (read >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
        {
            offset = 3;
        }

        return read > offset + 4 &&
               head[offset] == 0x7B &&
               head[offset + 1] == 0x5C &&
               head[offset + 2] == 0x72 &&
               head[offset + 3] == 0x74 &&
               head[offset + 4] == 0x66;
    }

    /// <summary>
    /// Reads up to 64 bytes, skips a UTF-8 BOM and then any tabs, line breaks and spaces, and
    /// decodes the rest as ASCII. An empty or all-whitespace file gives empty text and returns
    /// false.
    /// </summary>
    private static bool LooksLikeMathematicaNotebook(string path)
    {
        Span<byte> head = stackalloc byte[64];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);

        var offset = 0;

        if (read >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
        {
            offset = 3;
        }

        while (offset < read && head[offset] is 0x09 or 0x0A or 0x0D or 0x20)
        {
            offset++;
        }

        var text = Encoding.ASCII.GetString(head[offset..read]);
        return text.StartsWith("(*", StringComparison.Ordinal) ||
               text.StartsWith("Notebook[", StringComparison.Ordinal);
    }

    /// <summary>
    /// Fewer than 4 bytes returns false, which the caller turns into the "empty or unreadable"
    /// message from GetPowerPointExcludeReason.
    /// </summary>
    private static bool LooksLikeConvertiblePowerPoint(string path)
    {
        Span<byte> head = stackalloc byte[8];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);
        if (read < 4)
        {
            return false;
        }

        // OOXML ZIP package.
        if (head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04)
        {
            return true;
        }

        // OLE compound — legacy PowerPoint binary.
        return read >= OleCompoundHeader.Length &&
               head[..OleCompoundHeader.Length].SequenceEqual(OleCompoundHeader);
    }

    /// <summary>
    /// Only used after LooksLikeConvertiblePowerPoint has rejected the file, to choose which
    /// message to show. The two four-byte patterns in the second check are the same bytes in
    /// reverse order. An exception while reading falls through to the generic message.
    /// </summary>
    private static string GetPowerPointExcludeReason(string path)
    {
        try
        {
            Span<byte> head = stackalloc byte[8];
            using var fs = File.OpenRead(path);
            var read = fs.Read(head);
            if (read < 4)
            {
                return "Excluded: empty or unreadable PowerPoint file";
            }

            if (head[0] == 0xCE && head[1] == 0x19 && head[2] == 0xCE && head[3] == 0x19)
            {
                return "Excluded: Serif PagePlus document with .ppt extension (not Microsoft PowerPoint)";
            }

            if ((head[0] == 0xED && head[1] == 0xDE && head[2] == 0xAD && head[3] == 0x0B) ||
                (head[0] == 0x0B && head[1] == 0xAD && head[2] == 0xDE && head[3] == 0xED))
            {
                return "Excluded: early PowerPoint 4 binary format is not supported (use OLE/.pptx PowerPoint)";
            }
        }
        catch
        {
            // Fall through to generic reason.
        }

        return "Excluded: not a Microsoft PowerPoint file (extension-only match; unsupported presentation format)";
    }

    /// <summary>
    /// Judges only the first 64 bytes. It runs in order through BOM acceptance, known binary
    /// headers and marker strings, a NUL scan, and finally a text-byte ratio.
    /// </summary>
    private static bool LooksLikePlainText(string path)
    {
        Span<byte> head = stackalloc byte[64];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);
        if (read == 0)
        {
            return true; // Empty .txt is treated as plain text.
        }

        // Known byte-order marks can prefix plain text.
        if (read >= 2 && head[0] == 0xFF && head[1] == 0xFE)
        {
            return true; // UTF-16 LE
        }

        if (read >= 2 && head[0] == 0xFE && head[1] == 0xFF)
        {
            return true; // UTF-16 BE
        }

        if (read >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
        {
            return true; // UTF-8
        }

        // Known binary word-processor headers are never plain text.
        if (HasPrefix(head, read, DeskMateDocHeader))
        {
            return false;
        }

        if (HasPrefix(head, read, TextEngineHeader))
        {
            return false;
        }

        if (HasPrefix(head, read, QaDocumentHeader))
        {
            return false;
        }

        if (HasPrefix(head, read, LotusWordProHeader))
        {
            return false;
        }

        if (read >= 2 && head[0] == 0x42 && head[1] == 0x00)
        {
            return false; // 'B' 0x00 header.
        }

        // Unlike the prefix checks above, these two markers may appear at any offset within the
        // sample.
        if (ContainsAscii(head, read, "GERBILD"u8))
        {
            return false;
        }

        // "Do Run Run STWRI" document marker — binary.
        if (ContainsAscii(head, read, "Do Run Run STWRI"u8))
        {
            return false;
        }

        // Embedded NUL bytes or a high ratio of control characters indicate binary data.
        for (var i = 0; i < read; i++)
        {
            // Any NUL rejects the file, so UTF-16 text without a BOM, whose ASCII characters carry
            // NUL bytes, is treated as binary.
            if (head[i] == 0x00)
            {
                return false;
            }
        }

        // The sample passes when at least 80% of its bytes count as text, using integer division:
        // a full 64-byte sample needs 51 (64*8/10), and a 10-byte file needs 8.
        var textLikeCount = 0;
        for (var i = 0; i < read; i++)
        {
            var b = head[i];
            if ((b >= 0x20 && b <= 0x7E) || b is 0x09 or 0x0A or 0x0D)
            {
                textLikeCount++;
            }
            else if (b >= 0xC2 && b <= 0xF4)
            {
                // A well-formed UTF-8 multi-byte sequence counts as text; one cut off by the end of
                // the sample still counts.
                var seqLen = b < 0xE0 ? 2 : b < 0xF0 ? 3 : 4;
                // Example: for lead byte 0xC3, seqLen is 2; if the next byte is 0xA9 (in
                // 0x80–0xBF), j reaches i+2, both bytes are counted, and i is set so the loop
                // resumes after the pair.
                var j = i + 1;
                while (j < read && j < i + seqLen && head[j] >= 0x80 && head[j] <= 0xBF)
                {
                    j++;
                }

                // A lead byte whose continuation bytes are missing or wrong in mid-sample is not
                // counted, and the scan moves on by one byte.
                if (j == i + seqLen || j == read)
                {
                    textLikeCount += j - i;
                    i = j - 1;
                }
            }
        }

        // Require most of the sampled bytes to look like text.
        return textLikeCount >= (read * 8 / 10);
    }

    /// <summary>
    /// ANSI/VT terminal dumps saved as .dif.
    /// Real DIF spreadsheets never start with ESC [ or CSI (9B).
    /// </summary>
    private static bool LooksLikeAnsiTerminalDump(string path)
    {
        // A file shorter than 2 bytes never matches, so a file holding only a single 0x9B byte is
        // not treated as a terminal dump.
        Span<byte> head = stackalloc byte[16];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);
        if (read < 2)
        {
            return false;
        }

        if (head[0] == 0x1B && head[1] == 0x5B)
        {
            return true; // ESC [ CSI
        }

        if (head[0] == 0x9B)
        {
            return true; // 8-bit CSI
        }

        return false;
    }

    /// <summary>
    /// A ZIP local-file header or an OLE header is accepted. Fewer than 4 bytes returns false, and
    /// the caller then excludes the file.
    /// </summary>
    private static bool LooksLikeConvertiblePublisher(string path)
    {
        Span<byte> head = stackalloc byte[8];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);
        if (read < 4)
        {
            return false;
        }

        // ZIP package.
        if (head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04)
        {
            return true;
        }

        // OLE compound Publisher files are accepted as well.
        return read >= OleCompoundHeader.Length &&
               head[..OleCompoundHeader.Length].SequenceEqual(OleCompoundHeader);
    }

    /// <summary>
    /// Only the first three bytes are compared. A file shorter than three bytes returns false, so
    /// the .sdw is accepted.
    /// </summary>
    private static bool LooksLikeStarWriterGraphics(string path)
    {
        Span<byte> head = stackalloc byte[4];
        using var fs = File.OpenRead(path);
        var read = fs.Read(head);
        return read >= 3 && head[0] == 0x53 && head[1] == 0x57 && head[2] == 0x47;
    }

    /// <summary>
    /// length is the number of bytes actually read. Buffer bytes past it are never compared,
    /// because a prefix longer than the data fails first.
    /// </summary>
    private static bool HasPrefix(ReadOnlySpan<byte> buffer, int length, ReadOnlySpan<byte> prefix)
    {
        return length >= prefix.Length && buffer[..prefix.Length].SequenceEqual(prefix);
    }

    /// <summary>
    /// Tries every start offset within the read bytes: with 64 bytes read and a 16-byte needle,
    /// offsets 0 through 48 are compared.
    /// </summary>
    private static bool ContainsAscii(ReadOnlySpan<byte> buffer, int length, ReadOnlySpan<byte> ascii)
    {
        if (length < ascii.Length)
        {
            return false;
        }

        for (var i = 0; i <= length - ascii.Length; i++)
        {
            if (buffer.Slice(i, ascii.Length).SequenceEqual(ascii))
            {
                return true;
            }
        }

        return false;
    }
}
