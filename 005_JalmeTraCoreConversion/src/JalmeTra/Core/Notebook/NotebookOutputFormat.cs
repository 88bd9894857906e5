namespace JalmeTra.Core.Notebook;

/// <summary>Table formats a Notebook export writes; combined with <c>|=</c>.</summary>
[Flags]
public enum NotebookOutputFormat
{
    None = 0,
    Csv = 1,
    Xlsx = 2,
    Sqlite = 4,
}
