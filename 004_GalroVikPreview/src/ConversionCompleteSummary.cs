using System;
using System.Collections.Generic;

namespace GalroVik.Preview;

/// <summary>
/// Summary for the post-conversion dialog: batch outcome plus stats for the active pipeline.
/// </summary>
public sealed class ConversionCompleteSummary
{
    /// <summary>Successful output paths for incremental RAG indexing; may be empty when failures exist or indexing is handled elsewhere.</summary>
    public IReadOnlyList<string> SuccessfulOutputPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Expected to be at least the sum of success, failure and skipped counts; not enforced here.
    /// </summary>
    public int TotalCount { get; init; }

    public int SuccessCount { get; init; }

    public int FailureCount { get; init; }

    public int SkippedCount { get; init; }

    public TimeSpan Elapsed { get; init; }

    /// <summary>Approximate input file bytes for the batch (sum of source file lengths).</summary>
    public long InputBytes { get; init; }

    /// <summary>Sum of output file sizes for successful items; 0 when not measured (e.g. multi-folder).</summary>
    public long OutputBytes { get; init; }

    /// <summary>
    /// Zero or negative totals give 0 instead of dividing by zero; e.g. 3 of 4 gives 75.
    /// </summary>
    public double SuccessRatePercent => TotalCount <= 0 ? 0 : (SuccessCount * 100.0 / TotalCount);

    /// <summary>Top-level output directory for CSV export and “Open folder”.</summary>
    public string? OutputFolder { get; init; }
}
