/*
 * Holds a DataPerfect export's outcome: panel and record counts, warnings, and the written output
 * files.
 */
namespace JalmeTra.Core.DataPerfect;

public sealed class DataPerfectExportResult
{
    public int PanelCount { get; init; }
    public int RecordCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> OutputFiles { get; init; } = Array.Empty<string>();
}
