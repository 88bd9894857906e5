namespace JalmeTra.Core.DataPerfect;

/// <summary>One exported table: a DataPerfect panel, a notebook, or a spreadsheet sheet.</summary>
public sealed class DataPerfectTableData
{
    public string Name { get; init; } = "";
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string[]> Rows { get; init; } = Array.Empty<string[]>();
}
