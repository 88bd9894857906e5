/*
 * Immutable record bundling listed files, page count, kind, status-date details and an error
 * value.
 */
namespace GalroVik.Preview.Services;

public sealed record ShellPages(
    IReadOnlyList<string> Files,
    int PageCount,
    string Kind,
    IReadOnlyList<(string Status, string Date)> Details,
    ShellPagesError Error);
