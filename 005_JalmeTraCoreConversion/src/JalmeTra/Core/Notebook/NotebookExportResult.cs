/*
 * Outcome of a notebook export: data rows written, warnings and output file paths.
 */
namespace JalmeTra.Core.Notebook;

public sealed class NotebookExportResult
{
    public int RecordCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> OutputFiles { get; init; } = Array.Empty<string>();
}
