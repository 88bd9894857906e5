namespace JalmeTra.Core.Conversion;

/// <summary>One point of a chart series: seconds since the run started and the value then.</summary>
public readonly record struct ConversionChartPoint(double ElapsedSeconds, double Value);

/// <summary>Files of one type (input extension label) and their count.</summary>
public readonly record struct ConversionTypeCount(string Type, int Count);

/// <summary>Files of one size bucket: how many were queued and how many are done.</summary>
public readonly record struct ConversionSizeBucketCount(string Label, int Queued, int Completed);

/// <summary>The size buckets the progress charts group source files into.</summary>
public static class ConversionSizeBuckets
{
    public static readonly string[] All = ["< 100 KB", "100 KB - 1 MB", "1 - 10 MB", "10 - 100 MB", "> 100 MB"];

    public static string For(long bytes) => bytes switch
    {
        < 100 * 1024 => All[0],
        < 1024 * 1024 => All[1],
        < 10L * 1024 * 1024 => All[2],
        < 100L * 1024 * 1024 => All[3],
        _ => All[4],
    };
}

/// <summary>Chart data of a conversion run at one moment, for the progress panel.</summary>
public class ConversionChartSnapshot
{
    public IReadOnlyList<ConversionChartPoint> RateFilesPerMinute { get; init; } = [];
    public IReadOnlyList<ConversionChartPoint> RateMovingAverage { get; init; } = [];
    public IReadOnlyList<ConversionChartPoint> FilesCompletedPerWindow { get; init; } = [];
    public IReadOnlyList<ConversionChartPoint> CompletedOverTime { get; init; } = [];
    public double ElapsedSeconds { get; init; }
    public IReadOnlyList<ConversionSizeBucketCount> SizeBuckets { get; init; } = [];
    public IReadOnlyList<ConversionTypeCount> CompletedByType { get; init; } = [];
    public IReadOnlyList<ConversionTypeCount> RemainingByType { get; init; } = [];
    public int TotalFiles { get; init; }
    public int CompletedCount { get; init; }
    public int SuccessCount { get; init; }
    public int FailCount { get; init; }
    public int SkipCount { get; init; }
    public int TotalJobs { get; init; }
    public int CompletedJobs { get; init; }
    public int SuccessJobs { get; init; }
    public int FailJobs { get; init; }
    public int SkipJobs { get; init; }
    public int FormatCount { get; init; }
    public int ActiveFileFormatsCompleted { get; init; }
    public int ActiveFileFormatsTotal { get; init; }
    public long RemainingSourceBytes { get; init; }
    public long CompletedSourceBytes { get; init; }
    public long TotalSourceBytes { get; init; }
    public double LatestBytesPerSecond { get; init; }
    public IReadOnlyList<ConversionFormatSizeTotal> FormatSizeTotals { get; init; } = [];
}
