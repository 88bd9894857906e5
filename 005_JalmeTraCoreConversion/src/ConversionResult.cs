namespace JalmeTra.Core.Conversion;

/// <summary>Outcome of a conversion run: what was written, what failed and what was skipped.</summary>
public class ConversionResult
{
    public List<ConversionFileResult> SuccessfulFiles { get; } = new();
    public List<(WpdFileInfo File, string OutputPath, string Error)> FailedFiles { get; } = new();
    public List<(WpdFileInfo File, string Reason)> SkippedFiles { get; } = new();

    public int SuccessCount => SuccessfulFiles.Count;
    public int FailureCount => FailedFiles.Count;
    public int SkippedCount => SkippedFiles.Count;
    public int TotalCount => SuccessCount + FailureCount + SkippedCount;

    /// <summary>Bytes of the converted sources, each source counted once.</summary>
    public long TotalInputSize => SuccessfulFiles.Select(f => f.SourceFile).Distinct().Sum(f => f.FileSize);
    public long TotalOutputSize => SuccessfulFiles.Sum(f => f.OutputFileSize);

    public string? Error { get; set; }
}

/// <summary>One written output.</summary>
public class ConversionFileResult
{
    public required WpdFileInfo SourceFile { get; init; }
    public required string OutputPath { get; init; }
    public string OutputFileName => Path.GetFileName(OutputPath);
    public long OutputFileSize { get; init; }
}
