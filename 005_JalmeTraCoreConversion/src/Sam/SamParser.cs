using System.Text;

namespace JalmeTra.Core.Conversion.Sam;

/// <summary>
/// Reads Ami Pro (.sam) documents: text files that open with a "[ver]" line and the format
/// version, followed by bracketed sections ([sty], [tag], [fnt], ...). The document text is the
/// [edoc] section: paragraphs are runs of lines ended by an empty line, a leading "@Style@" names
/// the paragraph style, lines starting with '&gt;' hold layout data, and "&lt;...&gt;" codes carry the
/// attributes (&lt;+!&gt;/&lt;-!&gt; bold, &lt;+"&gt;/&lt;-"&gt; italic, &lt;+#&gt;, &lt;+$&gt;, &lt;+)&gt; underline) and escapes
/// ("&lt;&lt;" for '&lt;', "&lt;;&gt;" for '&gt;', "&lt;[&gt;" for '[', "@@" for '@').
/// </summary>
internal static class SamParser
{
    private static readonly Encoding WindowsCodePage = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    /// <summary>True when the file opens with "[ver]" and a format version on the next line.</summary>
    public static bool SniffIsSam(string path)
    {
        var lines = WindowsCodePage.GetString(LegacyContentSignatures.ReadHead(path, 64)).TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
        return lines.Length >= 2 && lines[0].TrimEnd() == "[ver]" && int.TryParse(lines[1].Trim(), out var version) && version > 0;
    }

    public static List<IReadOnlyList<TextRun>> Parse(byte[] data)
    {
        var lines = WindowsCodePage.GetString(data).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var paragraphs = new List<IReadOnlyList<TextRun>>();
        var pending = new List<string>();
        var inBody = false;
        foreach (var line in lines)
        {
            if (line.StartsWith('['))
            {
                if (inBody)
                    break;
                inBody = line.TrimEnd() == "[edoc]";
                continue;
            }

            if (!inBody)
                continue;
            if (line.Length == 0)
            {
                paragraphs.Add(ParseParagraph(string.Join(" ", pending)));
                pending.Clear();
            }
            else if (line[0] != '>')
            {
                pending.Add(line);
            }
        }

        if (pending.Count > 0)
            paragraphs.Add(ParseParagraph(string.Join(" ", pending)));
        while (paragraphs.Count > 0 && paragraphs[^1].All(r => string.IsNullOrWhiteSpace(r.Text)))
            paragraphs.RemoveAt(paragraphs.Count - 1);
        return paragraphs;
    }

    private static List<TextRun> ParseParagraph(string source)
    {
        var runs = new List<TextRun>();
        var text = new StringBuilder();
        bool bold = false, italic = false, underline = false;
        void Flush()
        {
            if (text.Length > 0)
                runs.Add(new TextRun(text.ToString(), bold, italic, underline));
            text.Clear();
        }

        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            if (c == '<' && i + 1 < source.Length && source[i + 1] == '<')
            {
                text.Append('<');
                i++;
            }
            else if (c == '<')
            {
                var end = source.IndexOf('>', i + 1);
                if (end < 0)
                    break;
                var tag = source[(i + 1)..end];
                i = end;
                switch (tag)
                {
                    case ";": text.Append('>'); break;
                    case "[": text.Append('['); break;
                    case "+!" or "-!": Flush(); bold = tag[0] == '+'; break;
                    case "+\"" or "-\"": Flush(); italic = tag[0] == '+'; break;
                    case "+#" or "-#" or "+$" or "-$" or "+)" or "-)": Flush(); underline = tag[0] == '+'; break;
                }
            }
            else if (c == '@' && i + 1 < source.Length && source[i + 1] == '@')
            {
                text.Append('@');
                i++;
            }
            else if (c == '@' && runs.Count == 0 && text.Length == 0)
            {
                // The paragraph's style name: "@Body Text@".
                var end = source.IndexOf('@', i + 1);
                i = end < 0 ? source.Length : end;
            }
            else
            {
                text.Append(c);
            }
        }

        Flush();
        return runs;
    }
}
