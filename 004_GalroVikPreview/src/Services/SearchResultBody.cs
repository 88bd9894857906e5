/*
 * Holds one value's search result: the file label, its passages and the terms used. Count, pager
 * and paging answers come from SearchResultLayout at its default page size of 3.
 */
namespace GalroVik.Preview.Services;

/// <summary>One stored index value on its page.</summary>
internal sealed class SearchResultBody
{
    public SearchResultBody(
        string fileLabel,
        IReadOnlyList<SearchResultPassage> passages,
        IReadOnlyList<string> terms)
    {
        FileLabel = fileLabel;
        Passages = passages;
        Terms = terms;
    }

    public string FileLabel { get; }

    public IReadOnlyList<SearchResultPassage> Passages { get; }

    public IReadOnlyList<string> Terms { get; }

    public string CountLabel => SearchResultLayout.CountLabel(Passages.Count);

    public bool CanPage => SearchResultLayout.ShowsPager(Passages.Count);

    /// <summary>
    /// Returns an empty list for a negative or past-the-end page. Sizes other than 1, 3 or 5 become
    /// 5.
    /// </summary>
    public IReadOnlyList<SearchResultPassage> Page(
        int page,
        int lines = SearchResultLayout.PageSize)
        => SearchResultLayout.Page(Passages, page, lines);
}

/// <summary>
/// <see cref="HitLine"/> is the zero-based line that holds the match.
/// </summary>
internal sealed class SearchResultPassage
{
    public SearchResultPassage(
        IReadOnlyList<string> lines,
        string findText,
        int hitLine = 0)
    {
        Lines = lines;
        FindText = findText;
        // HitLine defaults to 0, which Collect relies on for single-line passages.
        HitLine = hitLine;
    }

    public IReadOnlyList<string> Lines { get; }

    public string FindText { get; }

    public int HitLine { get; }
}
