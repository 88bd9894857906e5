/*
 * Cuts a document down to at most maxChars characters for a question prompt. Select normalizes
 * line endings and returns short texts whole. Otherwise it looks up each word that Terms extracts
 * from the question and takes a window of 900 characters either side of each hit. Windows that
 * overlap or nearly touch are merged and joined in document order with an ellipsis line. When no
 * word is found, or no window fits, the start of the text is used instead.
 */
using System.Text;

namespace GalroVik.Preview.Services;

/// <summary>
/// Picks which parts of an indexed text file to show the model when the library is asked a question.
/// Prefer whole small files; for longer files, center windows on words from the user's prompt.
/// </summary>
internal static class LibraryAskExcerpt
{
    /// <summary>Upper size for sending a whole file in one request.</summary>
    public const int FullFileChars = 220_000;

    /// <summary>Total characters spent on centered question excerpts when a chosen file is huge.</summary>
    public const int QuestionBudgetChars = 360_000;

    public static string Select(string fullText, string question, int maxChars)
    {
        // CRLF and lone CR become LF before any measuring, so every length and offset below refers
        // to the normalized text.
        var text = (fullText ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (text.Length == 0 || maxChars <= 0)
        {
            return "";
        }

        if (text.Length <= maxChars)
        {
            return text;
        }

        var hits = new List<(int Start, int End)>();
        foreach (var term in Terms(question))
        {
            var index = 0;
            // The 48-hit cap counts hits across all terms together, so once early terms fill it,
            // later terms add nothing.
            while (index < text.Length && hits.Count < 48)
            {
                var hit = text.IndexOf(term, index, StringComparison.OrdinalIgnoreCase);
                if (hit < 0)
                {
                    break;
                }

                // For example, the term 'apple' found at 1000 gives the window 100..1905; windows
                // are clamped to the bounds of the text.
                hits.Add((Math.Max(0, hit - 900), Math.Min(text.Length, hit + term.Length + 900)));
                index = hit + term.Length;
            }
        }

        if (hits.Count == 0)
        {
            // The ellipsis is appended after the maxChars prefix, so this result is two characters
            // longer than maxChars.
            return text[..maxChars] + "\n…";
        }

        hits.Sort((a, b) => a.Start.CompareTo(b.Start));
        var merged = new List<(int Start, int End)> { hits[0] };
        for (var i = 1; i < hits.Count; i++)
        {
            var current = hits[i];
            var last = merged[^1];
            // Windows that overlap, or leave a gap of up to 120 characters, merge: (100,1905) and
            // (2000,3800) become (100,3800) because 2000 <= 2025.
            if (current.Start <= last.End + 120)
            {
                merged[^1] = (last.Start, Math.Max(last.End, current.End));
            }
            else
            {
                merged.Add(current);
            }
        }

        var sb = new StringBuilder();
        foreach (var (start, end) in merged)
        {
            var piece = text[start..end].Trim();
            if (piece.Length == 0)
            {
                continue;
            }

            var separator = sb.Length == 0 ? "" : "\n…\n";
            // Pieces are taken in document order, and assembly stops at the first one that does
            // not fit, so later, smaller pieces are not tried.
            if (sb.Length + separator.Length + piece.Length > maxChars)
            {
                break;
            }

            sb.Append(separator);
            sb.Append(piece);
        }

        // The prefix fallback also covers the case where even the first merged piece is longer
        // than maxChars.
        return sb.Length > 0 ? sb.ToString() : text[..maxChars] + "\n…";
    }

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "are", "but", "not", "you", "your", "this", "that", "with", "from", "have",
        "any", "these", "those", "does", "did", "talk", "about", "what", "when", "where", "which", "who", "how",
        "file", "files", "document", "documents", "mention", "mentions", "was", "were", "been",
        "into", "they", "them", "their", "there", "here", "just", "only"
    };

    /// <summary>
    /// Splits the question at every character that is not a letter or digit; 'Who wrote the Q3
    /// report?' yields 'wrote' and 'report', since 'Q3' is too short and 'who' and 'the' are stop
    /// words.
    /// </summary>
    private static List<string> Terms(string? question)
    {
        var list = new List<string>();
        var current = new StringBuilder();
        var text = question ?? "";
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(ch);
            }
            else
            {
                Flush(current, list);
            }
        }

        Flush(current, list);
        return list;
    }

    private static void Flush(StringBuilder current, List<string> list)
    {
        // Words shorter than three characters, stop words and case-insensitive repeats are
        // dropped; the first spelling seen is kept, in question order.
        if (current.Length >= 3)
        {
            var word = current.ToString();
            if (!StopWords.Contains(word) && list.All(existing => !existing.Equals(word, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(word);
            }
        }

        current.Clear();
    }
}
