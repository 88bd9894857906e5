using System.Text.RegularExpressions;

namespace GalroVik.Preview.Services;

/// <summary>
/// Deterministic candidate terms for the tag index: words and two-word phrases, lower-cased, without
/// stop words and numbers.
/// </summary>
internal static partial class LibraryTagTermExtractor
{
    private const int MinWordLength = 3;
    private const int MaxWordLength = 40;

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "are", "but", "not", "you", "all", "any", "can", "had", "her", "was", "one",
        "our", "out", "has", "him", "his", "how", "its", "may", "new", "now", "old", "see", "two", "way",
        "who", "did", "get", "let", "put", "say", "she", "too", "use", "with", "this", "that", "from",
        "they", "will", "would", "there", "their", "what", "about", "which", "when", "were", "been",
        "have", "more", "some", "than", "then", "them", "these", "those", "into", "only", "other",
        "such", "also", "each", "over", "very", "just", "your", "upon", "most", "much", "many", "could",
        "should", "being", "where", "while", "after", "before", "because", "between", "through", "under",
        "again", "here", "does", "done", "both", "same", "well", "even", "every", "like", "make", "made",
        "must", "page", "file", "document", "untitled", "copy",
    };

    [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}'_-]*")]
    private static partial Regex WordPattern();

    /// <summary>Words and phrases of the title (with the file name) and of the body, as one set.</summary>
    public static HashSet<string> ExtractTerms(string titleAndFileName, string? body)
    {
        var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddTerms(terms, titleAndFileName ?? "");
        AddTerms(terms, body ?? "");
        return terms;
    }

    /// <summary>
    /// Rarer terms weigh more: ln(1 + 1/df), and a phrase half as much again as a word. Two files
    /// sharing a word found in only those two weigh 0.405.
    /// </summary>
    public static double TermWeight(string term, int docFrequency)
    {
        var weight = Math.Log(1d + 1d / Math.Max(1, docFrequency));
        return term.Contains(' ') ? weight * 1.5 : weight;
    }

    private static void AddTerms(HashSet<string> terms, string text)
    {
        string? previous = null;
        var previousEnd = -1;
        foreach (Match match in WordPattern().Matches(text))
        {
            var word = match.Value.Trim('\'', '-', '_').ToLowerInvariant();
            if (!IsWord(word))
            {
                previous = null;
                continue;
            }

            terms.Add(word);
            // A phrase joins two words that stand one space apart, so the phrase can be found in
            // the text as it is.
            if (previous != null && match.Index == previousEnd + 1 && text[previousEnd] == ' ')
                terms.Add(previous + " " + word);

            previous = word == match.Value.ToLowerInvariant() ? word : null;
            previousEnd = match.Index + match.Length;
        }
    }

    private static bool IsWord(string word) =>
        word.Length is >= MinWordLength and <= MaxWordLength
        && word.Any(char.IsLetter)
        && !StopWords.Contains(word);
}
