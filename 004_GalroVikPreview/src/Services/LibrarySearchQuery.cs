/*
 * Holds one library search request: keyword text, FTS match mode, a title-only switch and two
 * optional filters, all fixed at initialization.
 */
namespace GalroVik.Preview.Services;

/// <summary>
/// 会话库检索查询（关键词 + FTS 模式 + 可选结构化过滤）。
/// </summary>
internal sealed class LibrarySearchQuery
{
    public string Text { get; init; } = "";

    public LibraryFtsMatchMode MatchMode { get; init; }

    /// <summary>仅匹配标题。</summary>
    public bool TitleOnly { get; init; }

    /// <summary>非空时按该扩展名过滤。</summary>
    public string? Extension { get; init; }

    /// <summary>非空时按相对路径前缀过滤。</summary>
    public string? RelativePathPrefix { get; init; }

    /// <summary>
    /// True when either filter has non-whitespace text, so a blank Extension or prefix counts as no
    /// filter.
    /// </summary>
    public bool HasStructuredFilters =>
        !string.IsNullOrWhiteSpace(Extension) || !string.IsNullOrWhiteSpace(RelativePathPrefix);
}
