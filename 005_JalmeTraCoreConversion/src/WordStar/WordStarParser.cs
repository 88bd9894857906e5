using System.Text;

namespace JalmeTra.Core.Conversion.WordStar;

/// <summary>
/// Reads WordStar documents (CP/M and DOS, 3.x to 7.x). Text is 7-bit with the high bit set on
/// some characters (the last letter of a word, soft spaces, the soft carriage return 0x8D that
/// ends a wrapped line); CR LF ends a paragraph. Lines starting with a dot are dot commands
/// (page layout) and carry no text. ^B, ^S and ^Y toggle bold, underline and italic, ^D
/// double-strike (shown bold). WordStar 5+ files may open with a 128-byte header (0x1D 0x7D),
/// mark extended characters as ESC c FS, and embed commands as 0x1D, a 16-bit length, data.
/// ^Z ends the text.
/// </summary>
internal static class WordStarParser
{
    public static readonly string[] Extensions =
        [".ws", ".ws2", ".ws3", ".ws4", ".ws5", ".ws6", ".ws7", ".ws8", ".wsd", ".wst"];

    private const byte Bold = 0x02;
    private const byte DoubleStrike = 0x04;
    private const byte Underline = 0x13;
    private const byte Italic = 0x19;
    private const byte Header5 = 0x1D;

    private static readonly Encoding DosCodePage = CodePagesEncodingProvider.Instance.GetEncoding(437)!;

    public static bool HasWordStar5Header(ReadOnlySpan<byte> data) =>
        data.Length >= 128 && data[0] == Header5 && data[1] == 0x7D;

    public static List<IReadOnlyList<TextRun>> Parse(byte[] data)
    {
        var paragraphs = new List<IReadOnlyList<TextRun>>();
        var runs = new List<TextRun>();
        var text = new StringBuilder();
        bool bold = false, doubleStrike = false, underline = false, italic = false, lineStart = true;

        void Flush()
        {
            if (text.Length > 0)
                runs.Add(new TextRun(text.ToString(), bold || doubleStrike, italic, underline));
            text.Clear();
        }

        void EndParagraph()
        {
            Flush();
            paragraphs.Add(runs);
            runs = [];
        }

        var pos = HasWordStar5Header(data) ? 128 : 0;
        while (pos < data.Length)
        {
            var b = data[pos];
            if (b == 0x1A)
                break;

            // A dot command fills its whole line.
            if (lineStart && (b & 0x7F) == '.')
            {
                while (pos < data.Length && data[pos] != 0x0A)
                    pos++;
                pos++;
                continue;
            }

            lineStart = false;
            pos++;
            switch (b)
            {
                case Bold: Flush(); bold = !bold; continue;
                case DoubleStrike: Flush(); doubleStrike = !doubleStrike; continue;
                case Underline: Flush(); underline = !underline; continue;
                case Italic: Flush(); italic = !italic; continue;
                case 0x0D:
                    if (pos < data.Length && data[pos] == 0x0A)
                        pos++;
                    EndParagraph();
                    lineStart = true;
                    continue;
                case 0x8D:
                    // Soft return: the line wrapped inside the paragraph.
                    if (pos < data.Length && data[pos] is 0x0A or 0x8A)
                        pos++;
                    if (text.Length > 0 && text[^1] != ' ' && text[^1] != '-')
                        text.Append(' ');
                    lineStart = true;
                    continue;
                case 0x0A:
                    lineStart = true;
                    continue;
                case 0x0C:
                    EndParagraph();
                    lineStart = true;
                    continue;
                case 0x09:
                    text.Append('\t');
                    continue;
                case 0x0F:
                    text.Append(' ');
                    continue;
                case 0x1B:
                    // WordStar 5+ extended character: ESC, the character, FS.
                    if (pos + 1 < data.Length && data[pos + 1] == 0x1C)
                    {
                        text.Append(DosCodePage.GetString(data, pos, 1));
                        pos += 2;
                    }
                    continue;
                case Header5:
                    if (pos + 2 <= data.Length)
                        pos += 2 + BitConverter.ToUInt16(data, pos);
                    continue;
                case 0x1E:
                case 0x1F:
                    // Soft hyphens: shown only where WordStar broke the line.
                    continue;
            }

            var c = (char)(b & 0x7F);
            if (c >= ' ' && c < 0x7F)
                text.Append(c);
        }

        if (text.Length > 0 || runs.Count > 0)
            EndParagraph();
        while (paragraphs.Count > 0 && paragraphs[^1].All(r => string.IsNullOrWhiteSpace(r.Text)))
            paragraphs.RemoveAt(paragraphs.Count - 1);
        return paragraphs;
    }
}
