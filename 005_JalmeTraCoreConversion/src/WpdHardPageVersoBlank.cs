using UglyToad.PdfPig;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// PDF-measured hard-page truth. The render PDF's pages say whether a hard page
/// truly opened on the RIGHT side of a printed spread.
/// </summary>

internal static class WpdHardPageVersoBlank
{
    /// <summary>
    /// The left-edge cutoff, in inches, between verso and recto pages. The line
    /// is learned from the render's quartile left edges, so it is not the paper's
    /// half width. When too few pages qualify or the two sides are indistinguishable,
    /// it falls back to halfway between the declared inner and outer widths.
    /// </summary>
    internal static double FacingCutoff(
        IReadOnlyList<PageSample> pages, double innerInches, double outerInches)
    {
        // Only text pages whose edge lies between 0.30 and 2.00 inches are sampled, so blank pages
        // (edge 0) and stray far-right edges never move the cutoff.
        var rightEdgesOfLeftPages = pages
            .Where(page => page.HasText && page.LeftInches is > 0.30 and < 2.00)
            .Select(page => page.LeftInches)
            .OrderBy(left => left)
            .ToList();
        // Fewer than eight usable edges cannot give stable quartiles, so the declared margins
        // decide.
        if (rightEdgesOfLeftPages.Count < 8)
            return (innerInches + outerInches) / 2;

        // The lower and upper quartiles stand for the two sides; with 12 edges these are items 3
        // and 9 of the sorted list.
        var narrowestVerso = rightEdgesOfLeftPages[rightEdgesOfLeftPages.Count / 4];
        var widestRecto = rightEdgesOfLeftPages[rightEdgesOfLeftPages.Count * 3 / 4];
        // A gap under 0.15 inches means every page has about the same edge, so the midpoint of the
        // quartiles would be noise and the declared midpoint is used instead. For example,
        // quartiles of 0.75 and 1.25 give a cutoff of 1.00.
        return widestRecto - narrowestVerso < 0.15
            ? (innerInches + outerInches) / 2
            : (narrowestVerso + widestRecto) / 2;
    }

    /// <summary>
    /// This uses only the declared margins and ignores any measured cutoff; a left edge exactly on
    /// the midpoint counts as verso.
    /// </summary>
    public static bool IsRecto(double leftInches, double innerInches, double outerInches)
    {
        // The page's left-margin edge splits the two widths: closer to the wider
        // outer margin means the page starts a spread (a right-hand page).
        var cutoff = (innerInches + outerInches) / 2;
        return leftInches > cutoff;
    }

    /// <summary>
    /// Declared hard odd-page chapter titles whose opening page, and the text page
    /// before it, both measure as recto-side pages by PDF evidence.
    /// </summary>
    public static IReadOnlyList<string> HardPageChaptersNeedingBlankVerso(
        IReadOnlyList<PageSample> pages, double innerInches, double outerInches,
        IReadOnlyList<WpdForcedBreak> breaks)
    {
        var titles = new List<string>();
        // Two pages are the least needed to pair an opening with the page before it, so shorter
        // input returns an empty list.
        if (pages.Count < 2 || breaks.Count == 0)
            return titles;

        // The facing cut is measured from this PDF: the digital printing process
        // mirrors the edition's declared margins, so half the spread width is not
        // the line between verso and recto.
        var cut = FacingCutoff(pages, innerInches, outerInches);
        // The loop starts at 1 because each opening page is compared with the page just before it.
        for (var index = 1; index < pages.Count; index++)
        {
            var opening = pages[index];
            var closing = pages[index - 1];
            // Blank pages have a left edge of 0, which would always measure as verso, so they are
            // skipped rather than judged.
            if (!opening.HasText || !closing.HasText)
                continue;
            // Both the opening page and the page before it must measure as
            // recto-side pages.
            if (opening.LeftInches <= cut || closing.LeftInches <= cut)
                continue;

            foreach (var chapter in breaks)
            {
                // Only non-trailing hard breaks of the odd-page kind qualify; soft or even-page
                // breaks never need a blank verso here.
                if (!chapter.IsHardPage || chapter.IsTrailing ||
                    chapter.BreakKind != WpdPageBreakKind.OddPage)
                {
                    continue;
                }
                // A title is listed once even when several pages open with the same text, and the
                // ordinal comparison keeps the check culture-independent.
                if (PageOpensWith(opening.NormalizedText, chapter.FollowingTextNormalized) &&
                    !titles.Contains(chapter.FollowingTextNormalized, StringComparer.Ordinal))
                {
                    titles.Add(chapter.FollowingTextNormalized);
                }
            }
        }

        return titles;
    }

    /// <summary>
    /// Chapters whose PDF has an unnumbered blank page after a left-hand text page
    /// and before their recto opening.
    /// </summary>
    public static IReadOnlyList<string> ChaptersWhoseBlankFollowsALeftPage(
        IReadOnlyList<PageSample> pages, double innerInches, double outerInches,
        IReadOnlyList<WpdForcedBreak> breaks)
    {
        var titles = new List<string>();
        // At least three pages are needed to hold a text page, a blank and an opening.
        if (pages.Count < 3 || breaks.Count == 0)
            return titles;

        var cut = FacingCutoff(pages, innerInches, outerInches);
        // The loop stops one before the end, so a blank on the last page, which has no opening
        // after it, is never examined.
        for (var index = 1; index < pages.Count - 1; index++)
        {
            if (pages[index].HasText || !pages[index - 1].HasText)
                continue;
            // A blank after a recto-side page does not count as a blank verso.
            if (pages[index - 1].LeftInches > cut)
                continue;

            // A run of several blanks is walked to the first text page after it; when no text page
            // follows, the run is ignored.
            var openingIndex = index + 1;
            while (openingIndex < pages.Count && !pages[openingIndex].HasText)
                openingIndex++;
            if (openingIndex >= pages.Count || pages[openingIndex].LeftInches <= cut)
                continue;

            foreach (var chapter in breaks)
            {
                // A soft odd-page break qualifies only when it declares at least one unnumbered
                // blank before it; an empty title could never be matched.
                if (chapter.IsTrailing || string.IsNullOrEmpty(chapter.FollowingTextNormalized) ||
                    chapter.BreakKind != WpdPageBreakKind.OddPage ||
                    (!chapter.IsHardPage && chapter.UnnumberedBlanksBefore <= 0))
                {
                    continue;
                }
                if (!PageOpensWith(pages[openingIndex].NormalizedText, chapter.FollowingTextNormalized))
                    continue;
                if (titles.Contains(chapter.FollowingTextNormalized, StringComparer.Ordinal))
                    continue;
                titles.Add(chapter.FollowingTextNormalized);
            }
        }

        return titles;
    }

    internal static bool Matches(string normalizedText, string followingNormalized)
    {
        return PageOpensWith(normalizedText, followingNormalized);
    }

    /// <summary>
    /// The heading match is looser than the page match, because a heading may be shorter than the
    /// text that follows it.
    /// </summary>
    internal static bool HeadingMatches(string headingNormalized, string followingNormalized)
    {
        if (PageOpensWith(headingNormalized, followingNormalized))
            return true;
        // Otherwise only a short heading that the following text starts with can match.
        if (string.IsNullOrEmpty(headingNormalized) || headingNormalized.Length > 48)
            return false;
        // A following text of "Chapter 12" must not match the heading "Chapter 1", which is why a
        // digit just after the prefix rejects the match.
        if (!followingNormalized.StartsWith(headingNormalized, StringComparison.Ordinal))
            return false;
        // A digit right after the heading's end rejects the match.
        if (followingNormalized.Length > headingNormalized.Length &&
            char.IsDigit(followingNormalized[headingNormalized.Length]))
        {
            return false;
        }
        // A heading of six or more characters is trusted; a shorter one only when
        // it is the whole following text or ends in a digit.
        return headingNormalized.Length >= 6 ||
               followingNormalized.Length == headingNormalized.Length ||
               char.IsDigit(headingNormalized[^1]);
    }

    /// <summary>
    /// One PDF page in document order: whether it has enough letters to count as
    /// text, its body-text left edge in inches from the page's left, and the
    /// normalized visible text.
    /// </summary>
    internal readonly record struct PageSample(
        bool HasText, double LeftInches, string NormalizedText);

    internal static List<PageSample> ReadPdfPages(string pdfPath)
    {
        var pages = new List<PageSample>();
        using var document = PdfDocument.Open(pdfPath);
        foreach (var page in document.GetPages())
        {
            var letters = page.Letters;
            // Twelve letters is the limit below which a page counts as blank; such a page keeps an
            // edge of 0 and empty text, and every caller checks HasText first.
            if (letters.Count < 12)
            {
                // Pages with fewer than 12 letters count as blank.
                pages.Add(new PageSample(false, 0, ""));
                continue;
            }
            // The 10th-percentile left edge is the page's body-text flush edge.
            var lefts = letters.Select(letter => letter.BoundingBox.Left).OrderBy(x => x).ToList();
            // PDF units are points, 72 to the inch. The 10th percentile ignores a few outlying
            // glyphs such as hanging numbers: with 200 letters it takes the 20th smallest left
            // edge.
            var edgeInches = lefts[lefts.Count / 10] / 72.0;
            var normalized = WpdHardBreakReader.NormalizeVisibleText(page.Text);
            pages.Add(new PageSample(true, edgeInches, normalized));
        }
        return pages;
    }

    /// <summary>
    /// True when the beginning of a PDF page's text contains the start of the chapter title
    /// (the page number may sit at the other end of the line, so only the page's beginning is compared).
    /// </summary>
    private static bool PageOpensWith(string pageNormalized, string followingNormalized)
    {
        if (string.IsNullOrEmpty(pageNormalized) || string.IsNullOrEmpty(followingNormalized))
            return false;
        // Only the title's first 16 characters are looked for, within the page's first 80.
        var compareLength = Math.Min(followingNormalized.Length, 16);
        var probe = followingNormalized[..compareLength];
        // A title longer than 16 characters is matched on its first 16 only, so long titles
        // tolerate differences in their later wrapping.
        var head = pageNormalized.Length > 80 ? pageNormalized[..80] : pageNormalized;
        return head.Contains(probe, StringComparison.Ordinal);
    }
}
