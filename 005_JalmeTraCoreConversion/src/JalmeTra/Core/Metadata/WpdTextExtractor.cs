namespace JalmeTra.Core.Metadata;

/// <summary>
/// Extracts plain text content from WordPerfect documents (WP5.1+ and WP6).
/// </summary>
public static class WpdTextExtractor
{
    private static readonly byte[] WpcMagic = [0xFF, 0x57, 0x50, 0x43]; // "\xFFWPC"

    // WP6 fixed-length function presence sizes (codes 0xF0-0xFE, index 0-14)
    private static readonly byte[] Wp6FixedLengthSizes =
    [
        4,  // F0 Justification Change
        5,  // F1 Display Pitch
        3,  // F2 Left Margin Release
        3,  // F3 Center End
        3,  // F4 Flush Right
        3,  // F5 HPgmRet
        4,  // F6 HLine
        4,  // F7 Open Style
        4,  // F8 PgNum
        5,  // F9 UnusedDataPF
        5,  // FA UnusedDataLineIndex
        6,  // FB UnusedData1
        6,  // FC UnusedData2
        8,  // FD UnusedData3
        8,  // FE UnusedData4
    ];

    /// <summary>
    /// Extracts text from a WPD file on disk.
    /// </summary>
    public static string? ExtractText(string filePath, int maxChars = 500_000)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // Files under 16 bytes are rejected before reading, the same minimum the byte overload
            // checks.
            if (!fileInfo.Exists || fileInfo.Length < 16) // minimum header size
                return null;

            // The whole file is read into memory. Any I/O error returns null, like an unrecognized
            // file.
            var data = File.ReadAllBytes(filePath);
            return ExtractText(data, maxChars);
        }
        catch { return null; }
    }

    /// <summary>
    /// Extracts text from raw WPD file bytes (WP5.1+ and WP6).
    /// </summary>
    public static string? ExtractText(byte[] data, int maxChars = 500_000)
    {
        if (data.Length < 16)
            return null;

        // Verify magic
        if (data[0] != WpcMagic[0] || data[1] != WpcMagic[1] ||
            data[2] != WpcMagic[2] || data[3] != WpcMagic[3])
            return null;

        // Text block offset (bytes 4-7, little-endian uint32)
        var textOffset = BitConverter.ToUInt32(data, 4);
        // The offset must lie past the 16-byte header and inside the data. The int casts below
        // rely on it being less than data.Length.
        if (textOffset >= data.Length || textOffset < 16)
            return null;

        // Detect WP6: document type byte (offset 10) >= 2
        var isWp6 = data[10] >= 2;

        if (isWp6)
            return ExtractWp6(data, (int)textOffset, maxChars);

        // WP5.1 path
        var sb = new System.Text.StringBuilder();

        var pos = (int)textOffset;
        var consecutiveNewlines = 0;

        // maxChars is checked only before each token, so output can overshoot it by one token's
        // characters. A newline adds Environment.NewLine.
        while (pos < data.Length && sb.Length < maxChars)
        {
            // Branches test byte values from high to low, and each relies on the ones above having
            // excluded higher values. Reordering them changes which handler a byte reaches.
            var b = data[pos];

            // Function groups: 0xD0+ - skip them
            if (b >= 0xD0)
            {
                pos = SkipFunctionGroup(data, pos);
                continue;
            }

            // Character set markers: 0xC0-0xCF followed by byte value
            if (b >= 0xC0)
            {
                pos = HandleCharacterSet(data, pos, b, sb, ref consecutiveNewlines);
                continue;
            }

            // Null padding
            if (b == 0x00)
            {
                pos++;
                continue;
            }

            // Control characters (0x01-0x1F)
            if (b <= 0x1F)
            {
                pos = HandleFunctionCode(data, pos, b, sb, ref consecutiveNewlines);
                continue;
            }

            // ASCII printable (0x20-0x7F)
            if (b <= 0x7F)
            {
                sb.Append((char)b);
                consecutiveNewlines = 0;
                pos++;
                continue;
            }

            // Extended chars (0x80-0xBF) - most are in function marker ranges
            pos = HandleExtendedChar(data, pos, b, sb, ref consecutiveNewlines);
        }

        var result = sb.ToString().TrimEnd();
        // Whitespace-only output returns null, the same as an unreadable file.
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// WP6 text extraction with per-character encoding maps.
    /// </summary>
    private static string? ExtractWp6(byte[] data, int pos, int maxChars)
    {
        var sb = new System.Text.StringBuilder();
        var consecutiveNewlines = 0;

        while (pos < data.Length && sb.Length < maxChars)
        {
            var b = data[pos];

            // --- Single-byte control codes (0x00-0x1F) ---
            if (b == 0x00)
            {
                // Null padding
                pos++;
                continue;
            }

            // Codes 0x01-0x20 are consumed one byte each. Only codes that have a set 1 entry
            // produce output.
            if (b <= 0x20)
            {
                // DSpace (0x20) and CRTab (0x1F) — map through character sets
                var charVal = MapWpCharacter(charSet: 1, b); // Typographic
                if (charVal is { } ch)
                {
                    sb.Append(ch);
                    consecutiveNewlines = 0;
                }
                pos++;
                continue;
            }

            // --- Printable ASCII (0x21-0x7E) ---
            if (b <= 0x7E)
            {
                sb.Append((char)b);
                consecutiveNewlines = 0;
                pos++;
                continue;
            }

            // --- Single-byte function codes (0x7F-0xCF) ---
            if (b <= 0xCF)
            {
                // Always advances exactly one byte. Codes without a case produce nothing.
                pos = HandleWp6SingleByteFunction(b, sb, ref consecutiveNewlines, pos);
                continue;
            }

            // --- Function groups (0xD0-0xE2) ---
            if (b <= 0xE2)
            {
                pos = SkipFunctionGroup(data, pos);
                continue;
            }

            // --- Variable-length function groups (0xE3-0xEF) ---
            if (b <= 0xEF)
            {
                var next = SkipFunctionGroup(data, pos);
                // Keeps the cursor moving forward even if the skip returned a position at or
                // before pos.
                pos = next > pos ? next : pos + 1;
                continue;
            }

            // --- Extended character (0xF0) ---
            if (b == 0xF0)
            {
                pos = HandleWp6ExtendedCharacter(data, pos, sb, ref consecutiveNewlines);
                continue;
            }

            // --- Fixed-length functions (0xF1-0xFE) ---
            if (b <= 0xFE)
            {
                // 0xF0 is handled above, so only indices 1 to 14 are read here. The table still
                // starts at 0xF0 so that b - 0xF0 indexes it directly.
                var size = Wp6FixedLengthSizes[b - 0xF0];
                // A size running past the end clamps to data.Length, which ends the loop.
                pos = pos + size <= data.Length ? pos + size : data.Length;
                continue;
            }

            // Unknown — skip
            pos++;
        }

        var result = sb.ToString().TrimEnd();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    private static int HandleWp6SingleByteFunction(byte b,
        System.Text.StringBuilder sb, ref int consecutiveNewlines, int pos)
    {
        switch (b)
        {
            // Space-equivalents
            case 0x80: // Indent
            case 0x81: // End Indent
                sb.Append(' ');
                consecutiveNewlines = 0;
                break;

            // Dash family (codes 130-133)
            case 0x82:
            case 0x83:
            case 0x84: // Hyphen
            case 0x85: // HyphenEOP
                sb.Append('-');
                consecutiveNewlines = 0;
                break;

            // Line functions — map to single newline
            case 0x87: // BackIndent
            case 0xB4: // Margin Set
            case 0xB5: // Margin Release
            case 0xB6: // Left Tab
            case 0xB7: // Right Tab
            case 0xB8: // Center Tab
            case 0xB9: // Decimal Tab
            case 0xBA: // Formula Tab
            case 0xBB: // Set Tab
            case 0xBC: // Clear Tab
            case 0xBD: // Clear All Tabs
            case 0xBE: // Clear Tabs
            case 0xBF: // Tab To Typed Column
            case 0xC0: // Width/Columns
            case 0xC1: // Column On
            case 0xC2: // Column Off
            case 0xC3: // Column End
            case 0xC4: // Blank
            case 0xC5: // Reset Line Numbering
            case 0xC7: // Overstrike
            case 0xC8: // Justification On
            case 0xC9: // Justification Off
            case 0xCA: // Full Justification
            case 0xCB: // Center Justification
            case 0xCC: // Right Justification
            case 0xCD: // Normal Justification
            case 0xCE: // Line Height
            case 0xCF: // Edit
                AppendNewline(sb, ref consecutiveNewlines, 3);
                break;

            case 0xC6: // Tab
                sb.Append('\t');
                consecutiveNewlines = 0;
                break;

            // Hard return — no output
            case 0x86:
                break;
        }
        return pos + 1;
    }

    /// <summary>
    /// Reads the 4-byte form: F0, code, charSet, F0. With fewer than four bytes left it returns
    /// data.Length and extraction stops. Unmapped codes still emit printable ASCII.
    /// </summary>
    private static int HandleWp6ExtendedCharacter(byte[] data, int pos,
        System.Text.StringBuilder sb, ref int consecutiveNewlines)
    {
        // 4-byte code: 0xF0 code charSet 0xF0
        if (pos + 3 >= data.Length)
            return data.Length;

        var code = data[pos + 1];
        var charSet = data[pos + 2];
        var mapped = MapWpCharacter(charSet, code);

        if (mapped is { } ch)
        {
            sb.Append(ch);
            consecutiveNewlines = 0;
        }
        else if (code is >= 0x20 and <= 0x7E)
        {
            sb.Append((char)code);
            consecutiveNewlines = 0;
        }

        return pos + 4;
    }

    /// <summary>
    /// Two-byte form: a prefix from C0 to CF selects set prefix - 0xC0, and the next byte is the
    /// code. For example, C4 17 is set 4, code 0x17 (en dash). 0xC0 with four bytes available is
    /// read as the 4-byte form; near the end it falls back to the 2-byte form with set 0.
    /// </summary>
    private static int HandleCharacterSet(byte[] data, int pos, byte prefix,
        System.Text.StringBuilder sb, ref int consecutiveNewlines)
    {
        // A prefix in the last byte has no code byte, so only the prefix is skipped.
        if (pos + 1 >= data.Length)
            return pos + 1;

        // 0xC0 is a 4-byte extended character: 0xC0 code charSet 0xC0
        var isExtended = prefix == 0xC0 && pos + 3 < data.Length;
        var charSet = isExtended ? data[pos + 2] : prefix - 0xC0;
        var decoderByte = data[pos + 1];

        // Try to decode the character
        var mapped = MapWpCharacter(charSet, decoderByte);

        if (mapped is { } ch)
        {
            sb.Append(ch);
            consecutiveNewlines = 0;
        }
        else if (decoderByte is >= 0x20 and <= 0x7E)
        {
            // Printable ASCII character
            sb.Append((char)decoderByte);
            consecutiveNewlines = 0;
        }

        return isExtended ? pos + 4 : pos + 2; // Skip the whole sequence
    }

    /// <summary>
    /// Maps a WP character set + code point to a Unicode character.
    /// Based on WP 5.1 and WP 6.0 character set tables.
    /// </summary>
    private static char? MapWpCharacter(int charSet, byte code)
    {
        // Null means there is no mapping. Callers then fall back to printable ASCII or drop the
        // code.
        return charSet switch
        {
            // Set 0: CP437 equivalent — standard ASCII printable
            0 when code is >= 0x20 and <= 0x7E => (char)code,

            // Set 1: Typographic/Windows-1252
            1 => code switch
            {
                // Accented uppercase (code = CP1252 - 100)
                0x1C => 'À', 0x1D => 'Á', 0x1E => 'Â', 0x1F => 'Ã',
                0x20 => 'Ä', 0x21 => 'Å', 0x22 => 'Æ', 0x23 => 'Ç',
                0x24 => 'È', 0x25 => 'É', 0x26 => 'Ê', 0x27 => 'Ë',
                0x28 => 'Ì', 0x29 => 'Í', 0x2A => 'Î', 0x2B => 'Ï',
                0x2C => 'Ð', 0x2D => 'Ñ', 0x2E => 'Ò', 0x2F => 'Ó',
                0x30 => 'Ô', 0x31 => 'Õ', 0x32 => 'Ö',
                0x34 => 'Ø', 0x35 => 'Ù', 0x36 => 'Ú', 0x37 => 'Û',
                0x38 => 'Ü', 0x39 => 'Ý',
                // Accented lowercase
                0x3C => 'à', 0x3D => 'á', 0x3E => 'â', 0x3F => 'ã',
                0x40 => 'ä', 0x41 => 'å', 0x42 => 'æ', 0x43 => 'ç',
                0x44 => 'è', 0x45 => 'é', 0x46 => 'ê', 0x47 => 'ë',
                0x48 => 'ì', 0x49 => 'í', 0x4A => 'î', 0x4B => 'ï',
                0x4C => 'ð', 0x4D => 'ñ', 0x4E => 'ò', 0x4F => 'ó',
                0x50 => 'ô', 0x51 => 'õ', 0x52 => 'ö',
                0x54 => 'ø', 0x55 => 'ù', 0x56 => 'ú', 0x57 => 'û',
                0x58 => 'ü', 0x59 => 'ý', 0x5A => 'ÿ', 0x5B => 'ß',
                _ => null
            },

            // Set 4: Typographic symbols
            4 => code switch
            {
                0x13 => '\u2018', // Left single quote
                0x14 => '\u2019', // Right single quote
                0x15 => '\u201C', // Left double quote
                0x16 => '\u201D', // Right double quote
                0x17 => '\u2013', // En dash
                0x18 => '\u2014', // Em dash
                0x21 => '…',      // Ellipsis
                0x33 => '©',      // Copyright
                0x34 => '®',      // Registered
                0x35 => '™',      // Trademark
                _ => null
            },

            // Set 6: Multinational symbols
            6 => code switch
            {
                0x18 => '°', // Degree
                0x19 => '±', // Plus-minus
                0x1A => '×', // Multiply
                0x1B => '÷', // Divide
                _ => null
            },

            _ => null
        };
    }

    /// <summary>
    /// Skips a WP function group using its embedded length (offset +2, little-endian uint16).
    /// Falls back to scanning if length seems invalid.
    /// </summary>
    private static int SkipFunctionGroup(byte[] data, int pos)
    {
        // A group header is four bytes with the length at pos+2. Fewer bytes remaining ends
        // extraction.
        if (pos + 4 > data.Length)
            return data.Length;

        // The length counts from the marker byte itself. For example, D4 xx 0A 00 gives 10, so the
        // next token starts at pos + 10.
        var length = BitConverter.ToUInt16(data, pos + 2);

        // Validate length: must be at least 5 (marker + length + marker) and within bounds
        if (length < 5 || pos + length > data.Length)
        {
            // Fallback: scan for ending marker (same byte value)
            var marker = data[pos];
            // The fallback scan stops 512 bytes after pos. If no matching end byte is found, only
            // the marker byte is skipped, and the following bytes are read as text.
            for (var i = pos + 4; i < Math.Min(pos + 512, data.Length); i++)
            {
                if (data[i] == marker)
                    return i + 1;
            }
            return pos + 1;
        }

        return pos + length;
    }

    private static int HandleFunctionCode(byte[] data, int pos, byte code,
        System.Text.StringBuilder sb, ref int consecutiveNewlines)
    {
        switch (code)
        {
            case 0x0A: // Hard Return
                AppendNewline(sb, ref consecutiveNewlines, maxConsecutive: 3);
                return pos + 1;

            case 0x0B: // Soft Return
                AppendNewline(sb, ref consecutiveNewlines, maxConsecutive: 3);
                return pos + 1;

            case 0x0C: // Hard Page
                AppendNewline(sb, ref consecutiveNewlines, maxConsecutive: 2);
                sb.AppendLine(); // Extra newline for page break
                // After a page break the counter is at least 3 (0 becomes 1 in AppendNewline, then
                // +2 gives 3). Following hard or soft returns, capped at 3, add nothing until text
                // resets it.
                consecutiveNewlines += 2;
                return pos + 1;

            case 0x0D: // Soft Page
                AppendNewline(sb, ref consecutiveNewlines, maxConsecutive: 2);
                return pos + 1;

            case 0x09: // Tab
                sb.Append('\t');
                consecutiveNewlines = 0;
                return pos + 1;

            case 0x01: // Attribute On (1 byte code)
            case 0x02: // Attribute Off (1 byte code)
            case 0x03: // Font Change (3 bytes)
            case 0x04: // Paper Size
            case 0x05: // Margin Left (2 bytes)
            case 0x06: // Margin Right (2 bytes)
            case 0x07: // Justification
            case 0x08: // Line Spacing (2 bytes)
                // Skip these and their parameters
                return pos + 1; // Parameters will be treated as regular bytes

            default:
                return pos + 1;
        }
    }

    private static int HandleExtendedChar(byte[] data, int pos, byte b,
        System.Text.StringBuilder sb, ref int consecutiveNewlines)
    {
        switch (b)
        {
            case 0x80: // Indent
                sb.Append(' ');
                consecutiveNewlines = 0;
                return pos + 1;

            case 0x81:
            case 0x82:
            case 0x83:
                sb.Append('-');
                consecutiveNewlines = 0;
                return pos + 1;

            case 0x84:
                sb.Append('—');
                consecutiveNewlines = 0;
                return pos + 1;

            case 0x85: // Decimal Align
                return pos + 1;

            case 0x86: // Hard Return
            case 0x87: // Soft Return
                AppendNewline(sb, ref consecutiveNewlines, maxConsecutive: 3);
                return pos + 1;

            case 0x88: // Soft Page
            case 0x89: // Hard Page
                // These page codes emit a space, not a line break.
                sb.Append(' ');
                consecutiveNewlines = 0;
                return pos + 1;

            default:
                // Bytes 0x90-0xBF are emitted as the char with the same code point. Bytes
                // 0x8A-0x8F produce nothing.
                if (b is >= 0x90 and <= 0xBF)
                {
                    // Extended printable character
                    sb.Append((char)b);
                    consecutiveNewlines = 0;
                }
                return pos + 1;
        }
    }

    private static void AppendNewline(System.Text.StringBuilder sb, ref int consecutiveNewlines, int maxConsecutive)
    {
        // Every handler that appends visible text resets the counter to 0, so the cap limits only
        // runs of blank lines. AppendLine adds Environment.NewLine.
        if (consecutiveNewlines < maxConsecutive)
        {
            sb.AppendLine();
            consecutiveNewlines++;
        }
    }
}
