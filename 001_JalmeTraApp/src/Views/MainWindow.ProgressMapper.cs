/*
 * Turns the progress of one conversion pass into a progress report for a run that converts the
 * same files to several formats in sequence, one pass per format. A caller invokes BeginPass with
 * the format's index, feeds each pass update through Map, and closes the pass with EndPass before
 * the next BeginPass. Counts, byte totals and chart series from finished passes are kept in the
 * prior fields, and the current pass's latest snapshot is kept in the pass fields; Map merges the
 * two on every update. Time series from later passes are shifted so they continue after earlier
 * ones. The file also nests a private three-member layout enum in MainWindow.
 */
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;

namespace JalmeTra.App.Views;

public partial class MainWindow
{
    private enum LayoutKind
    {
        Stacked,
        Columns,
        Split,
    }
}

internal sealed class MultiFormatProgressMapper
{
    private readonly int _fileCount;
    private readonly int _formatCount;
    private readonly long _totalSourceBytes;
    private readonly int? _totalJobsOverride;
    /// <summary>
    /// Expected job count for each format in pass order; BeginPass sums the entries before the
    /// current index to get the jobs already done.
    /// </summary>
    private readonly int[] _compatibleJobsPerFormat;
    private readonly string[] _formatLabels;
    /// <summary>
    /// Largest output byte total seen for each format label, seeded with zero for every configured
    /// label so each one shows in the totals.
    /// </summary>
    private readonly Dictionary<string, long> _bytesByFormat = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _priorCompletedByType = new(StringComparer.Ordinal);
    /// <summary>
    /// The pass dictionaries hold the latest snapshot of the running pass and are replaced on each
    /// Map, while the prior ones only grow as passes are folded in.
    /// </summary>
    private readonly Dictionary<string, int> _passCompletedByType = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _priorSizeCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passSizeCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passSizeQueued = new(StringComparer.Ordinal);
    private readonly List<ConversionChartPoint> _priorWindowRate = [];
    private readonly List<ConversionChartPoint> _priorCompletedOverTime = [];
    private readonly List<ConversionChartPoint> _priorRatePerMinute = [];
    private readonly List<ConversionChartPoint> _priorRateMovingAverage = [];
    /// <summary>
    /// Sum of the elapsed seconds of finished passes, used as the time offset for the running
    /// pass's chart points.
    /// </summary>
    private double _priorElapsedSeconds;
    /// <summary>
    /// Completions from finished passes, added to the running pass's CompletedOverTime values so
    /// that the curve keeps rising across passes.
    /// </summary>
    private int _priorCompletionsForRate;

    private int _formatIndex;
    private int _priorCompletedJobs;
    private int _priorSuccessJobs;
    private int _priorFailJobs;
    private int _priorSkipJobs;

    public MultiFormatProgressMapper(
        int fileCount,
        IReadOnlyList<string> formatLabels,
        long totalSourceBytes,
        int? totalJobs = null,
        IReadOnlyList<int>? compatibleJobsPerFormat = null)
    {
        // Blank labels are dropped, and the format count is at least 1 even with no labels, so
        // TotalJobs and the clamp in BeginPass stay valid.
        _fileCount = Math.Max(0, fileCount);
        _formatLabels = formatLabels.Where(static l => !string.IsNullOrWhiteSpace(l)).ToArray();
        _formatCount = Math.Max(1, _formatLabels.Length);
        _totalSourceBytes = Math.Max(0, totalSourceBytes);
        _totalJobsOverride = totalJobs is > 0 ? totalJobs : null;
        // A supplied list is used as given even if its length differs from the label count;
        // otherwise each format expects every file, e.g. 10 files and 3 formats give [10, 10, 10].
        _compatibleJobsPerFormat = compatibleJobsPerFormat is { Count: > 0 }
            ? compatibleJobsPerFormat.ToArray()
            : Enumerable.Repeat(_fileCount, _formatCount).ToArray();
        foreach (var label in _formatLabels)
            _bytesByFormat[label] = 0;
    }

    public int FormatCount => _formatCount;
    /// <summary>
    /// Without an override, 10 files and 3 formats give 30 jobs.
    /// </summary>
    public int TotalJobs => _totalJobsOverride ?? Math.Max(_fileCount * _formatCount, _fileCount);

    public void BeginPass(int formatIndex)
    {
        // Folds any pass counts still held before switching formats; after EndPass these are
        // already empty, so nothing is counted twice.
        FoldPassChartsIntoPrior();
        _formatIndex = Math.Clamp(formatIndex, 0, _formatCount - 1);
        _priorCompletedJobs = 0;
        // Jobs before this pass come from the expected counts, not from actual completions:
        // starting index 2 with [10, 8, 10] gives 18.
        for (var i = 0; i < _formatIndex && i < _compatibleJobsPerFormat.Length; i++)
            _priorCompletedJobs += _compatibleJobsPerFormat[i];
    }

    public void EndPass(ParallelConversionProgress passProgress)
    {
        var charts = passProgress.Charts;
        // A null snapshot adds nothing to the running success, fail and skip totals.
        _priorSuccessJobs += charts?.SuccessCount ?? 0;
        _priorFailJobs += charts?.FailCount ?? 0;
        _priorSkipJobs += charts?.SkipCount ?? 0;
        MergeFormatBytes(charts);
        // Counts are folded before the rate series, and both run after the byte merge, so the next
        // BeginPass starts from a complete prior state.
        FoldPassChartsIntoPrior();
        FoldPassRateSeriesIntoPrior(charts);
    }

    public ParallelConversionProgress Map(ParallelConversionProgress pass)
    {
        MergeFormatBytes(pass.Charts);
        CapturePassChartSeries(pass.Charts);

        var passCompleted = Math.Max(0, pass.CompletedCount);
        // Capped at TotalJobs: with 18 prior jobs and 5 done in this pass out of 30, this gives 23
        // and a percentage of (int)76.67 = 76.
        var completedJobs = Math.Min(TotalJobs, _priorCompletedJobs + passCompleted);
        var percent = TotalJobs > 0 ? (int)(100.0 * completedJobs / TotalJobs) : 0;

        var successJobs = _priorSuccessJobs + (pass.Charts?.SuccessCount ?? 0);
        var failJobs = _priorFailJobs + (pass.Charts?.FailCount ?? 0);
        var skipJobs = _priorSkipJobs + (pass.Charts?.SkipCount ?? 0);

        // These chart counts cover only the running pass, unlike the cumulative job counts above.
        var chartSuccess = pass.Charts?.SuccessCount ?? 0;
        var chartFail = pass.Charts?.FailCount ?? 0;
        var chartSkip = pass.Charts?.SkipCount ?? 0;
        var chartCompleted = pass.CompletedCount;
        var activeFormatsCompleted = pass.Charts?.ActiveFileFormatsCompleted ?? 0;
        var activeFormatsTotal = pass.Charts?.ActiveFileFormatsTotal ?? 0;
        // A missing or non-positive total is reported as 0 of 1, so the pair always has a positive
        // total.
        if (activeFormatsTotal <= 0)
        {
            activeFormatsTotal = 1;
            activeFormatsCompleted = 0;
        }

        // With a single format the pass's own message already describes the whole run, so it is
        // passed through.
        var statusMessage = _formatCount > 1
            ? string.Format(Strings.Progress_FileConversionsFormat, completedJobs, TotalJobs, percent)
            : pass.StatusMessage;
        var passCharts = pass.Charts;
        ConversionChartSnapshot? globalCharts = null;
        // Without a pass snapshot the result carries no charts at all.
        if (passCharts is not null)
        {
            var elapsedSeconds = _priorElapsedSeconds + Math.Max(0, passCharts.ElapsedSeconds);
            globalCharts = new ConversionChartSnapshot
            {
                RateFilesPerMinute = BuildCumulativeRateSeries(_priorRatePerMinute, passCharts.RateFilesPerMinute, offsetValue: false),
                RateMovingAverage = BuildCumulativeRateSeries(_priorRateMovingAverage, passCharts.RateMovingAverage, offsetValue: false),
                FilesCompletedPerWindow = BuildCumulativeRateSeries(_priorWindowRate, passCharts.FilesCompletedPerWindow, offsetValue: false),
                CompletedOverTime = BuildCumulativeRateSeries(_priorCompletedOverTime, passCharts.CompletedOverTime, offsetValue: true),
                ElapsedSeconds = elapsedSeconds,
                SizeBuckets = BuildCumulativeSizeBuckets(),
                CompletedByType = BuildCumulativeCompletedByType(),
                RemainingByType = passCharts.RemainingByType,
                TotalFiles = _fileCount > 0 ? _fileCount : passCharts.TotalFiles,
                CompletedCount = chartCompleted,
                SuccessCount = chartSuccess,
                FailCount = chartFail,
                SkipCount = chartSkip,
                TotalJobs = TotalJobs,
                CompletedJobs = completedJobs,
                SuccessJobs = successJobs,
                FailJobs = failJobs,
                SkipJobs = skipJobs,
                FormatCount = _formatCount,
                ActiveFileFormatsCompleted = activeFormatsCompleted,
                ActiveFileFormatsTotal = activeFormatsTotal,
                RemainingSourceBytes = passCharts.RemainingSourceBytes,
                CompletedSourceBytes = passCharts.CompletedSourceBytes,
                TotalSourceBytes = _totalSourceBytes > 0 ? _totalSourceBytes : passCharts.TotalSourceBytes,
                LatestBytesPerSecond = passCharts.LatestBytesPerSecond,
                FormatSizeTotals = BuildFormatSizeTotals(),
            };
        }

        return new ParallelConversionProgress
        {
            CompletedCount = chartCompleted,
            TotalFiles = _fileCount > 0 ? _fileCount : pass.TotalFiles,
            PercentComplete = percent,
            CompletedJobs = completedJobs,
            TotalJobs = TotalJobs,
            FormatCount = _formatCount,
            ActiveFileFormatsCompleted = activeFormatsCompleted,
            ActiveFileFormatsTotal = activeFormatsTotal,
            ThreadStatuses = pass.ThreadStatuses,
            StatusMessage = statusMessage,
            ActivityMessage = pass.ActivityMessage,
            LastCompletedSourcePath = pass.LastCompletedSourcePath,
            Charts = globalCharts,
        };
    }

    /// <summary>Folds the just-finished format's charts into the cumulative prior arrays before the next pass starts.</summary>
    private void FoldPassRateSeriesIntoPrior(ConversionChartSnapshot? charts)
    {
        if (charts is null) return;
        // The offset is read before this pass's elapsed time is added, so its points begin where
        // the previous pass ended.
        var passOffset = _priorElapsedSeconds;
        var passElapsed = Math.Max(0, charts.ElapsedSeconds);
        AppendOffsetSeries(_priorWindowRate, charts.FilesCompletedPerWindow, passOffset);
        AppendOffsetSeries(_priorCompletedOverTime, charts.CompletedOverTime, passOffset, offsetValue: true, _priorCompletionsForRate);
        AppendOffsetSeries(_priorRatePerMinute, charts.RateFilesPerMinute, passOffset);
        AppendOffsetSeries(_priorRateMovingAverage, charts.RateMovingAverage, passOffset);
        _priorElapsedSeconds += passElapsed;
        // Completions are counted from the outcome totals, falling back to CompletedCount when
        // those are all zero.
        var passCompletions = charts.SuccessCount + charts.FailCount + charts.SkipCount;
        if (passCompletions <= 0)
            passCompletions = charts.CompletedCount;
        _priorCompletionsForRate += Math.Max(0, passCompletions);
        TrimSeries(_priorWindowRate);
        TrimSeries(_priorCompletedOverTime);
        TrimSeries(_priorRatePerMinute);
        TrimSeries(_priorRateMovingAverage);
    }

    private IReadOnlyList<ConversionChartPoint> BuildCumulativeRateSeries(
        List<ConversionChartPoint> prior,
        IReadOnlyList<ConversionChartPoint>? pass,
        bool offsetValue)
    {
        // Returns an empty series only when both parts are empty.
        if (prior.Count == 0 && (pass is null || pass.Count == 0))
            return [];

        var merged = new List<ConversionChartPoint>(prior.Count + (pass?.Count ?? 0));
        merged.AddRange(prior);
        if (pass is not null)
        {
            var valueOffset = offsetValue ? _priorCompletionsForRate : 0;
            foreach (var point in pass)
                merged.Add(new ConversionChartPoint(point.ElapsedSeconds + _priorElapsedSeconds, point.Value + valueOffset));
        }

        // Trimmed copy only; the prior list is not changed here.
        TrimSeries(merged);
        return merged.ToArray();
    }

    private static void AppendOffsetSeries(
        List<ConversionChartPoint> dest,
        IReadOnlyList<ConversionChartPoint>? source,
        double elapsedOffset,
        bool offsetValue = false,
        int valueOffset = 0)
    {
        if (source is null || source.Count == 0) return;
        foreach (var pt in source)
            dest.Add(new ConversionChartPoint(pt.ElapsedSeconds + elapsedOffset, offsetValue ? pt.Value + valueOffset : pt.Value));
    }

    /// <summary>
    /// Keeps the newest 300 points by dropping from the front: 350 points lose their first 50.
    /// </summary>
    private static void TrimSeries(List<ConversionChartPoint> series)
    {
        const int MaxPoints = 300;
        var excess = series.Count - MaxPoints;
        if (excess > 0)
            series.RemoveRange(0, excess);
    }

    private void FoldPassChartsIntoPrior()
    {
        // Adds the pass counts to the prior totals and clears the pass dictionaries, so a second
        // call adds nothing.
        foreach (var (type, count) in _passCompletedByType)
            _priorCompletedByType[type] = _priorCompletedByType.GetValueOrDefault(type) + count;
        _passCompletedByType.Clear();
        foreach (var (label, count) in _passSizeCompleted)
            _priorSizeCompleted[label] = _priorSizeCompleted.GetValueOrDefault(label) + count;
        _passSizeCompleted.Clear();
        _passSizeQueued.Clear();
    }

    private void CapturePassChartSeries(ConversionChartSnapshot? charts)
    {
        if (charts is null) return;

        // Each snapshot replaces the pass values instead of adding to them, since a snapshot's
        // counts cover the whole pass so far.
        _passCompletedByType.Clear();
        foreach (var ct in charts.CompletedByType)
        {
            // Blank types and non-positive counts are skipped; negative bucket counts are clamped
            // to zero below.
            if (string.IsNullOrWhiteSpace(ct.Type) || ct.Count <= 0) continue;
            _passCompletedByType[ct.Type] = ct.Count;
        }

        _passSizeCompleted.Clear();
        _passSizeQueued.Clear();
        foreach (var b in charts.SizeBuckets)
        {
            if (string.IsNullOrWhiteSpace(b.Label)) continue;
            _passSizeCompleted[b.Label] = Math.Max(0, b.Completed);
            _passSizeQueued[b.Label] = Math.Max(0, b.Queued);
        }
    }

    private IReadOnlyList<ConversionTypeCount> BuildCumulativeCompletedByType()
    {
        var merged = new Dictionary<string, int>(_priorCompletedByType, StringComparer.Ordinal);
        foreach (var (type, count) in _passCompletedByType)
            merged[type] = merged.GetValueOrDefault(type) + count;
        // Zero entries are dropped; the list is sorted by count from high to low, with ties
        // ordered by type name using ordinal comparison.
        return merged
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new ConversionTypeCount(kv.Key, kv.Value))
            .ToArray();
    }

    private IReadOnlyList<ConversionSizeBucketCount> BuildCumulativeSizeBuckets()
    {
        // Known buckets come first in their defined order, followed by any other labels the pass
        // reported as queued.
        var buckets = ConversionSizeBuckets.All;
        var row = new List<ConversionSizeBucketCount>(buckets.Length);
        foreach (var label in buckets)
        {
            var prevDone = _priorSizeCompleted.GetValueOrDefault(label);
            var passDone = _passSizeCompleted.GetValueOrDefault(label);
            var passQueued = _passSizeQueued.GetValueOrDefault(label);
            // Work from finished passes counts as both queued and completed, so with 4 prior, 3
            // queued and 1 done now, the row is queued 7 and completed 5.
            var queued = prevDone + passQueued;
            var completed = prevDone + passDone;
            // Known buckets with nothing queued or completed are left out.
            if (queued <= 0 && completed <= 0) continue;
            row.Add(new ConversionSizeBucketCount(label, queued, completed));
        }

        foreach (var (label, queued) in _passSizeQueued)
        {
            if (buckets.Contains(label, StringComparer.Ordinal)) continue;
            var prevDone = _priorSizeCompleted.GetValueOrDefault(label);
            var passDone = _passSizeCompleted.GetValueOrDefault(label);
            row.Add(new ConversionSizeBucketCount(label, prevDone + queued, prevDone + passDone));
        }

        return row;
    }

    private void MergeFormatBytes(ConversionChartSnapshot? charts)
    {
        if (charts?.FormatSizeTotals is null) return;
        foreach (var row in charts.FormatSizeTotals)
        {
            // Source size is reported separately from _totalSourceBytes, so a pass's "Original"
            // row is ignored.
            if (string.Equals(row.Label, "Original", StringComparison.OrdinalIgnoreCase)) continue;
            if (row.Bytes <= 0) continue;
            // Match pass label to pipeline label case-insensitively.
            var key = _formatLabels.FirstOrDefault(l => string.Equals(l, row.Label, StringComparison.OrdinalIgnoreCase)) ?? row.Label;
            var prev = _bytesByFormat.GetValueOrDefault(key);
            // Keeps the largest value reported for a format instead of summing, so repeated
            // snapshots of the same pass don't add up.
            if (row.Bytes > prev)
                _bytesByFormat[key] = row.Bytes;
        }
    }

    private IReadOnlyList<ConversionFormatSizeTotal> BuildFormatSizeTotals()
    {
        // "Original" always comes first, followed by one row per configured label in order; byte
        // totals stored under labels that are not configured are not listed.
        var totals = new List<ConversionFormatSizeTotal>(_formatLabels.Length + 1)
        {
            new("Original", _totalSourceBytes),
        };
        foreach (var label in _formatLabels)
            totals.Add(new ConversionFormatSizeTotal(label, _bytesByFormat.GetValueOrDefault(label)));
        return totals;
    }
}
