/*
 * Turns one stored text value and a search query into result cards. Build extracts the query terms
 * and finds matches that start on a word boundary. It groups nearby matches into clusters. A
 * single cluster becomes a multi-line sentence context, while several clusters become one windowed
 * line each, and Needle supplies a highlight phrase for every passage. The public paging helpers
 * keep no state and normalise page sizes to 1, 3 or 5 before slicing the passage lists that
 * SearchResultBody holds.
 */
namespace GalroVik.Preview.Services;

/// <summary>
/// Pure helpers that turn one chunk/index content value into page cards.
/// </summary>
internal static class SearchResultLayout
{
    /// <summary>
    /// Default passages per page. Every paging helper runs it through NormalizeLines, so only 1, 3
    /// or 5 take effect.
    /// </summary>
    public const int PageSize = 3;
    public const int MaxLines = 5;
    /// <summary>
    /// Caps the passages built per value in Collect, and also serves as Needle's leftward character
    /// limit.
    /// </summary>
    public const int MaxPassages = 24;

    /// <summary>
    /// A match whose start lies more than this many characters past the previous match's end begins
    /// a new cluster.
    /// </summary>
    private const int ClusterGap = 180;
    /// <summary>
    /// LineChars caps a rendered line before an ellipsis is added. ContextBefore and ContextAfter
    /// set how far WindowLine reaches around a match, and NeedleChars caps the highlight phrase
    /// length.
    /// </summary>
    private const int LineChars = 360;
    private const int ContextBefore = 96;
    private const int ContextAfter = 260;
    private const int NeedleChars = 64;

    public static SearchResultBody Build(
        string title,
        string relativePath,
        string content,
        string query)
    {
        // Null content becomes empty, so Collect returns no passages instead of failing.
        var text = content ?? "";
        var terms = SearchTerms(query);
        var passages = Collect(text, terms);
        var file = AskCitationLayout.FileLabel(title, relativePath ?? "");
        return new SearchResultBody(file, passages, terms);
    }

    /// <summary>
    /// N0 adds group separators for the current culture, so 1234 gives "1,234 passages" under
    /// en-US, and 0 gives "0 passages".
    /// </summary>
    public static string CountLabel(int count)
        => count == 1 ? "1 passage" : $"{count:N0} passages";

    // Supported: 1, 3, 5. Anything else means 5.
    public static int NormalizeLines(int lines) => lines switch
    {
        1 => 1,
        3 => 3,
        5 => 5,
        _ => MaxLines
    };

    /// <summary>
    /// True when the passages don't fit on one page. At the default size of 3, four or more
    /// passages show a pager.
    /// </summary>
    public static bool ShowsPager(int count, int lines = PageSize)
        => count > NormalizeLines(lines);

    public static bool ShowsPrevious(int page) => page > 0;

    /// <summary>
    /// Example with 7 passages and size 3: on page 1, 6 &lt; 7 gives true; on page 2, 9 &lt; 7
    /// gives false.
    /// </summary>
    public static bool ShowsNext(int count, int page, int lines = PageSize)
        => (page + 1) * NormalizeLines(lines) < count;

    public static string NextLabel(int count, int page, int lines = PageSize)
    {
        lines = NormalizeLines(lines);
        // rest counts the passages after the current page. With count 7 and size 3, page 0 leaves
        // 4 and shows "Next 3", page 1 leaves 1 and shows "Next 1", and page 2 shows "Next 0".
        var rest = count - (page + 1) * lines;
        return rest < 1 ? "Next 0" : "Next " + Math.Min(lines, rest);
    }

    public static IReadOnlyList<SearchResultPassage> Page(
        IReadOnlyList<SearchResultPassage> passages,
        int page,
        int lines = PageSize)
    {
        lines = NormalizeLines(lines);
        // Negative pages and empty lists yield an empty array rather than an error.
        if (page < 0 || passages.Count == 0)
        {
            return Array.Empty<SearchResultPassage>();
        }

        var start = page * lines;
        if (start >= passages.Count)
        {
            return Array.Empty<SearchResultPassage>();
        }

        // Example: 7 passages, size 3, page 2 gives start 6 and count min(3, 1) = 1, so the last
        // page holds one passage.
        var count = Math.Min(lines, passages.Count - start);
        var slice = new SearchResultPassage[count];
        for (var i = 0; i < count; i++)
        {
            slice[i] = passages[start + i];
        }

        return slice;
    }

    /// <summary>
    /// Picks at most <paramref name="count"/> lines around the hit so every
    /// passage has the same card height. Short contexts are unchanged.
    /// </summary>
    public static IReadOnlyList<string> TakeLines(
        IReadOnlyList<string> lines,
        int hitLine,
        int count)
    {
        count = NormalizeLines(count);
        // Lists no longer than the normalised count are returned as the same instance.
        if (lines.Count <= count)
        {
            return lines;
        }

        // An out-of-range hit index falls back to the first line.
        if (hitLine < 0 || hitLine >= lines.Count)
        {
            hitLine = 0;
        }

        // Keep the hit close to the middle when there is room.
        var start = Math.Max(0, hitLine - (count - 1) / 2);
        if (start + count > lines.Count)
        {
            start = lines.Count - count;
        }

        var output = new string[count];
        for (var i = 0; i < count; i++)
        {
            output[i] = lines[start + i];
        }

        return output;
    }

    /// <summary>
    /// Drops stop words among single-word terms but keeps any term containing a space. If that
    /// leaves nothing, it falls back to every non-empty parsed term, so a query made only of stop
    /// words still finds matches.
    /// </summary>
    private static IReadOnlyList<string> SearchTerms(string? query)
    {
        var parsed = SearchSnippetHighlight.ExtractTerms(query);
        var kept = new List<string>();
        foreach (var term in parsed)
        {
            if (term.Contains(' ') || !LibraryIndexService.IsFtsStopWord(term))
            {
                kept.Add(term);
            }
        }

        if (kept.Count == 0)
        {
            foreach (var term in parsed)
            {
                if (term.Length > 0)
                {
                    kept.Add(term);
                }
            }
        }

        return kept;
    }

    /// <summary>
    /// Start is the match index. End is exclusive and extends to the end of the matched word.
    /// </summary>
    private readonly record struct MatchSpan(int Start, int End);

    private static List<SearchResultPassage> Collect(
        string text,
        IReadOnlyList<string> terms)
    {
        if (text.Length == 0 || terms.Count == 0)
        {
            return new List<SearchResultPassage>();
        }

        var spans = FindSpans(text, terms);
        if (spans.Count == 0)
        {
            return new List<SearchResultPassage>();
        }

        // Spans arrive sorted and non-overlapping, so each is compared only with the last span of
        // the newest cluster. For spans 10-15, 100-105 and 400-410, 100-15 = 85 stays in one
        // cluster and 400-105 = 295 > 180 opens a second.
        var clusters = new List<List<MatchSpan>>();
        foreach (var span in spans)
        {
            if (clusters.Count == 0
                || span.Start - clusters[^1][^1].End > ClusterGap)
            {
                clusters.Add(new List<MatchSpan> { span });
            }
            else
            {
                clusters[^1].Add(span);
            }
        }

        var output = new List<SearchResultPassage>(Math.Min(
            clusters.Count,
            MaxPassages));
        // A single cluster gets the multi-line sentence context around its first match, with
        // HitLine marking the line that holds it.
        if (clusters.Count == 1)
        {
            var first = clusters[0][0];
            var block = ContextLines(text, first.Start, first.End);
            output.Add(new SearchResultPassage(
                block.Lines,
                Needle(text, first.Start, first.End),
                block.HitLine));
            return output;
        }

        foreach (var cluster in clusters)
        {
            // At most MaxPassages (24) passages are built.
            if (output.Count >= MaxPassages)
            {
                break;
            }

            // With several clusters, only the first span of each cluster anchors its one-line
            // window.
            var span = cluster[0];
            var lines = WindowLine(text, span.Start, span.End - span.Start);
            // A cluster whose window is empty is skipped without counting toward the cap.
            if (lines.Length == 0)
            {
                continue;
            }

            output.Add(new SearchResultPassage(
                new[] { lines },
                Needle(text, span.Start, span.End)));
        }

        return output;
    }

    /// <summary>
    /// Searches each term ignoring case and keeps only matches that start at a word boundary. The
    /// span then runs to the end of the word, so "index" found in "indexing" covers the whole word.
    /// Resuming at index + term.Length means overlapping occurrences of the same term are not
    /// reported.
    /// </summary>
    private static List<MatchSpan> FindSpans(
        string text,
        IReadOnlyList<string> terms)
    {
        var raw = new List<MatchSpan>();
        foreach (var term in terms)
        {
            if (term.Length == 0)
            {
                continue;
            }

            var from = 0;
            while (from < text.Length)
            {
                var index = text.IndexOf(
                    term,
                    from,
                    StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }

                // Never snap inside a word.
                if (IsStartBoundary(text, index))
                {
                    raw.Add(new MatchSpan(
                        index,
                        WordEnd(text, index, term.Length)));
                }

                from = index + term.Length;
            }
        }

        // Sorting by start, with longer spans first at equal starts, lets the merge pass keep the
        // widest span at each position.
        raw.Sort((a, b) =>
        {
            var byStart = a.Start.CompareTo(b.Start);
            return byStart == 0 ? b.End.CompareTo(a.End) : byStart;
        });

        var merged = new List<MatchSpan>();
        foreach (var span in raw)
        {
            // A span starting inside the previously kept span is dropped, leaving an ordered,
            // non-overlapping list.
            if (merged.Count > 0 && span.Start < merged[^1].End)
            {
                continue;
            }

            merged.Add(span);
        }

        return merged;
    }

    private readonly record struct Slice(int Start, int End);

    private readonly record struct ContextBlock(
        IReadOnlyList<string> Lines,
        int HitLine);

    private static ContextBlock ContextLines(string text, int start, int end)
    {
        // Only 1200 characters on either side are split into sentences, so the first and last
        // slices may begin or end mid-sentence.
        var windowStart = Math.Max(0, start - 1200);
        var windowEnd = Math.Min(text.Length, end + 1200);
        var slices = Sentences(text, windowStart, windowEnd);

        if (slices.Count == 0)
        {
            return new ContextBlock(
                new[] { WindowLine(text, start, end - start) },
                0);
        }

        // If no slice contains start, owner stays 0 and no line is marked as the hit.
        var owner = 0;
        for (var i = 0; i < slices.Count; i++)
        {
            if (start >= slices[i].Start && start < slices[i].End)
            {
                owner = i;
                break;
            }
        }

        // Aims for two sentences before the owner, then shifts back so five show when available.
        // With 10 slices and owner 9, first is 7 and last is 10, giving only 3, so first becomes
        // 5. Slices 5-9 are used and the hit is the fifth line.
        var first = Math.Max(0, owner - 2);
        var last = Math.Min(slices.Count, first + MaxLines);
        if (last - first < MaxLines)
        {
            first = Math.Max(0, last - MaxLines);
        }

        var lines = new List<string>();
        var hitLine = 0;
        for (var i = first; i < last; i++)
        {
            var isOwnedHit = start >= slices[i].Start
                && start < slices[i].End;

            // The owning sentence is windowed around the match within that sentence's bounds.
            // Other sentences are collapsed whole and cut at LineChars below.
            var value = isOwnedHit
                ? WindowLine(
                    text,
                    start,
                    end - start,
                    slices[i].Start,
                    slices[i].End)
                : Collapse(
                    text.Substring(
                        slices[i].Start,
                        slices[i].End - slices[i].Start));
            // Empty lines are skipped before hitLine is recorded, so hitLine indexes the returned
            // list rather than the slice range.
            if (value.Length == 0)
            {
                continue;
            }

            if (!isOwnedHit && value.Length > LineChars)
            {
                value = value[..LineChars].TrimEnd() + "…";
            }

            if (isOwnedHit)
            {
                hitLine = lines.Count;
            }

            lines.Add(value);
        }

        return lines.Count > 0
            ? new ContextBlock(lines, hitLine)
            : new ContextBlock(
                new[] { WindowLine(text, start, end - start) },
                0);
    }

    /// <summary>
    /// Splits [windowStart, windowEnd) into slices. A slice ends at a newline, which it excludes,
    /// or at '.', '!' or '?' followed by whitespace or the window end, which it includes.
    /// Whitespace after a break is skipped, so blank lines produce no slices; "Hi. Yo\nok" gives
    /// "Hi.", "Yo" and "ok".
    /// </summary>
    private static List<Slice> Sentences(
        string text,
        int windowStart,
        int windowEnd)
    {
        var slices = new List<Slice>();
        var sliceStart = windowStart;
        for (var i = windowStart; i < windowEnd; i++)
        {
            var hardBreak = text[i] == '\n';
            var softBreak = text[i] is '.' or '!' or '?'
                && (i + 1 >= windowEnd || char.IsWhiteSpace(text[i + 1]));
            if (!hardBreak && !softBreak)
            {
                continue;
            }

            var sliceEnd = hardBreak ? i : i + 1;
            if (sliceEnd > sliceStart)
            {
                slices.Add(new Slice(sliceStart, sliceEnd));
            }

            var next = sliceEnd;
            while (next < windowEnd && char.IsWhiteSpace(text[next]))
            {
                next++;
            }

            sliceStart = next;
            // Set to next - 1 because the loop's increment then lands on next.
            i = next - 1;
        }

        // Text after the last break becomes a final slice.
        if (sliceStart < windowEnd)
        {
            slices.Add(new Slice(sliceStart, windowEnd));
        }

        return slices;
    }

    /// <summary>
    /// Cuts a window reaching about ContextBefore characters before and ContextAfter after the
    /// match. The window comes from the match's newline-delimited line, or from [boundStart,
    /// boundEnd) when those bounds are not -1.
    /// </summary>
    private static string WindowLine(
        string text,
        int start,
        int length,
        int boundStart = -1,
        int boundEnd = -1)
    {
        var lineStart = boundStart >= 0
            ? boundStart
            : LineStart(text, start);
        var lineEnd = boundEnd >= 0
            ? boundEnd
            : LineEnd(text, start);
        var from = Math.Max(lineStart, start - ContextBefore);
        var to = Math.Min(
            lineEnd,
            start + Math.Max(length, 1) + ContextAfter);

        // Widen left to a space so the window does not start mid-word, unless that would grow it
        // past LineChars.
        while (from > lineStart
            && to - from < LineChars
            && !char.IsWhiteSpace(text[from]))
        {
            from--;
        }

        // Skips whitespace at the left edge so the window starts on a visible character.
        while (from < to && char.IsWhiteSpace(text[from]))
        {
            from++;
        }

        // Widens right to the next whitespace under the same LineChars limit.
        while (to < lineEnd
            && to - from < LineChars
            && !char.IsWhiteSpace(text[to]))
        {
            to++;
        }

        var window = Collapse(text.Substring(from, to - from));
        // An over-long collapsed window is cut and gets only a trailing ellipsis, even if its left
        // side was also cut.
        if (window.Length > LineChars)
        {
            return window[..LineChars].TrimEnd() + "…";
        }

        // Ellipses mark only the ends that stop short of the line bounds.
        if (from > lineStart)
        {
            window = "…" + window;
        }

        if (to < lineEnd && window.Length > 0)
        {
            window += "…";
        }

        return window;
    }

    /// <summary>
    /// Phrase for FindText: the matched word plus nearby words on its line,
    /// stopping at a '…' after the match. No mid-word starts.
    /// </summary>
    private static string Needle(string text, int start, int wordEnd)
    {
        // The uint cast sends both a negative start and a start past the end to the empty result.
        if ((uint)start >= (uint)text.Length)
        {
            return "";
        }

        // Forces at least one character of match and keeps the end inside the text.
        wordEnd = Math.Clamp(wordEnd, start + 1, text.Length);

        var lineStart = LineStart(text, start);
        var lineEnd = LineEnd(text, start);
        // A '…' after the match on the same line ends the phrase there.
        var ellipsis = text.IndexOf('…', lineStart, Math.Max(0, lineEnd - lineStart));
        if (ellipsis > start)
        {
            lineEnd = ellipsis;
        }

        if (wordEnd > lineEnd)
        {
            wordEnd = lineEnd;
        }

        if (wordEnd <= start)
        {
            return "";
        }

        var leftStart = start;
        // Steps left one whitespace-separated word at a time while the phrase starts no more than
        // 24 characters before the match. In "the quick brown fox" with "fox" at 16, it takes
        // "brown" (10), "quick" (4) and "the" (0).
        while (leftStart > lineStart)
        {
            var index = leftStart;
            while (index > lineStart && char.IsWhiteSpace(text[index - 1]))
            {
                index--;
            }

            while (index > lineStart && !char.IsWhiteSpace(text[index - 1]))
            {
                index--;
            }

            if (index == leftStart || start - index > MaxPassages)
            {
                break;
            }

            leftStart = index;
        }

        var rightEnd = wordEnd;
        // Adds whole words on the right while the phrase stays within NeedleChars (64) characters
        // of its left end.
        while (rightEnd < lineEnd)
        {
            var index = rightEnd;
            while (index < lineEnd && char.IsWhiteSpace(text[index]))
            {
                index++;
            }

            while (index < lineEnd && !char.IsWhiteSpace(text[index]))
            {
                index++;
            }

            if (index == rightEnd || index - leftStart > NeedleChars)
            {
                break;
            }

            rightEnd = index;
        }

        while (leftStart < start && char.IsWhiteSpace(text[leftStart]))
        {
            leftStart++;
        }

        while (rightEnd > wordEnd && char.IsWhiteSpace(text[rightEnd - 1]))
        {
            rightEnd--;
        }

        // Falls back to the bare match when the trimmed phrase is empty.
        return rightEnd > leftStart
            ? text.Substring(leftStart, rightEnd - leftStart)
            : text.Substring(start, wordEnd - start);
    }

    /// <summary>
    /// Searches back from index - 1, so a newline at index itself belongs to the previous line.
    /// Returns the position after the found newline, or 0.
    /// </summary>
    private static int LineStart(string text, int index)
    {
        var newline = text.LastIndexOf('\n', Math.Max(0, index - 1));
        return newline >= 0 ? newline + 1 : 0;
    }

    /// <summary>
    /// Returns the next newline at or after index, or the text length.
    /// </summary>
    private static int LineEnd(string text, int index)
    {
        var newline = text.IndexOf('\n', index);
        return newline >= 0 ? newline : text.Length;
    }

    /// <summary>
    /// Ends at least one character past start, then continues over letters and digits.
    /// </summary>
    private static int WordEnd(string text, int start, int length)
    {
        var index = Math.Min(text.Length, start + Math.Max(1, length));
        while (index < text.Length && IsWordChar(text[index]))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// A match starts a word when it sits at index 0 or follows a character that is neither a
    /// letter nor a digit.
    /// </summary>
    private static bool IsStartBoundary(string text, int index)
        => index == 0 || !IsWordChar(text[index - 1]);

    private static bool IsWordChar(char value) => char.IsLetterOrDigit(value);

    /// <summary>
    /// Replaces each whitespace run with one space and drops leading and trailing whitespace, so "
    /// a \n b  " becomes "a b".
    /// </summary>
    private static string Collapse(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        var previousSpace = false;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character))
            {
                previousSpace = builder.Length > 0;
                continue;
            }

            if (previousSpace)
            {
                builder.Append(' ');
                previousSpace = false;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }
}
