namespace JalmeTra.Core.DataPerfect;

/// <summary>Table formats a DataPerfect export writes; combined with <c>|=</c>.</summary>
[Flags]
public enum DataPerfectOutputFormat
{
    None = 0,
    Csv = 1,
    Xlsx = 2,
    Sqlite = 4,
}
