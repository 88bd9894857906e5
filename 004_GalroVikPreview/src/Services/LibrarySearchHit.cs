namespace GalroVik.Preview.Services;

/// <summary>
/// 会话库全文检索的一条结果。
/// </summary>
internal sealed record LibrarySearchHit(
    string RelativePath,
    string AbsolutePath,
    string Title,
    string Extension,
    string Snippet);
