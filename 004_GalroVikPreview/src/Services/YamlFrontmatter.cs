namespace GalroVik.Preview.Services;

/// <summary>
/// Splits a Markdown source that starts with a <c>---</c> fenced block into its frontmatter and body
/// parts. The opening fence must be the very first thing in the document, and the closing fence is
/// the next line that reads <c>---</c>. CRLF and LF line endings are both accepted.
/// </summary>
internal static class YamlFrontmatter
{
    /// <summary>
    /// True when <paramref name="text"/> has a properly-fenced YAML frontmatter block at its head.
    /// On success, <paramref name="frontmatter"/> is the YAML content (between the fences, with the
    /// fences themselves stripped) and <paramref name="body"/> is the remaining Markdown.
    /// </summary>
    public static bool TrySplit(string text, out string frontmatter, out string body)
    {
        frontmatter = "";
        body = "";
        if (!TryGetOpeningFenceEnd(text, out int contentStart))
            return false;

        if (!TryFindClosingFence(text, contentStart, out int contentEnd, out int bodyStart))
            return false;

        // Only CR and LF are trimmed; "---\n---\n" gives an empty frontmatter and still returns
        // true.
        frontmatter = text[contentStart..contentEnd].Trim('\r', '\n');
        body = text[bodyStart..].TrimStart('\r', '\n');
        return true;
    }

    /// <summary>True when the line, trimmed of surrounding whitespace, equals the YAML closing fence.</summary>
    private static bool IsFenceLine(string line)
        => line.Trim().Equals("---", StringComparison.Ordinal);

    /// <summary>
    /// True when the text opens with <c>---</c> and a line ending; <paramref name="contentStart"/> is
    /// then the index just after that line ending.
    /// </summary>
    private static bool TryGetOpeningFenceEnd(string text, out int contentStart)
    {
        contentStart = 0;
        // The opening fence must be exactly three dashes at index 0, directly followed by a line
        // ending; "--- " or "----" is rejected.
        if (text.Length < 4 || text[0] != '-' || text[1] != '-' || text[2] != '-')
            return false;
        // After "---\n" content starts at index 4; after "---\r\n" it starts at 5.
        if (text[3] == '\n') { contentStart = 4; return true; }
        if (text.Length >= 5 && text[3] == '\r' && text[4] == '\n') { contentStart = 5; return true; }
        return false;
    }

    /// <summary>
    /// Walks line by line from <paramref name="searchFrom"/> looking for the closing fence. On
    /// success, <paramref name="contentEnd"/> is where the YAML ends and <paramref name="bodyStart"/>
    /// is where the Markdown body begins.
    /// </summary>
    private static bool TryFindClosingFence(string text, int searchFrom, out int contentEnd, out int bodyStart)
    {
        contentEnd = 0;
        bodyStart = 0;
        int line = searchFrom;
        while (line <= text.Length)
        {
            int nextNewline = text.IndexOf('\n', line);
            string word;
            int next;
            if (nextNewline < 0)
            {
                // A final line without a newline can close the block; the body is then empty.
                word = text[line..];
                next = text.Length;
            }
            else
            {
                word = text[line..nextNewline];
                if (word.EndsWith('\r'))
                    word = word[..^1];
                next = nextNewline + 1;
            }
            // IsFenceLine trims, so an indented or space-padded "---" closes the block, unlike the
            // opening fence.
            if (IsFenceLine(word))
            {
                // contentEnd is the start of the fence line, so the YAML keeps its last line
                // ending until the Trim in TrySplit.
                contentEnd = line;
                bodyStart = next;
                return true;
            }
            if (nextNewline < 0)
                break;
            line = next;
        }
        return false;
    }
}
