/*
 * Keeps the counters for one conversion batch behind a single lock, so worker threads can report
 * while the UI polls GetProgress. Totals are fixed in the constructor. RegisterExpected records
 * how many completions each path still owes. StartFile and the LibreOffice chunk calls mark worker
 * slots busy, CompleteJobs and CompleteFile advance the job and file counts, and each finished
 * file appends chart points. GetProgress copies everything into a fresh snapshot, and only
 * MarkAllCompleted lets the percentage reach 100.
 */
using System.Diagnostics;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Thread-safe progress of one conversion batch. Files are source files; jobs are file × format
/// pairs. Workers report through it and <see cref="GetProgress"/> turns the counts into the
/// snapshot the progress bar and charts show.
/// </summary>
public sealed class ParallelProgressTracker
{
    /// <summary>
    /// Guards every mutable field; each public method holds it for its whole body.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Starts at construction; chart points and the byte rate use its elapsed seconds.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly int _totalFiles;
    private readonly long _totalSourceBytes;
    private readonly int _formatSlices;
    /// <summary>
    /// Denominator of the percentage in GetProgress.
    /// </summary>
    private readonly int _totalJobs;
    /// <summary>
    /// One status per worker slot; SetThread replaces entries whole.
    /// </summary>
    private readonly ThreadStatus[] _threads;
    /// <summary>
    /// The number of completions each path still owes before it counts as a finished file. Its keys
    /// also feed RemainingByType, and paths compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, int> _pendingByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The source size from a path's first registration; CompleteFile uses it in place of the size
    /// it is given.
    /// </summary>
    private readonly Dictionary<string, long> _bytesByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _completedByType = new(StringComparer.Ordinal);
    /// <summary>
    /// Each registered path is counted once here, in its size bucket, at its first registration.
    /// </summary>
    private readonly Dictionary<string, int> _queuedBySize = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _completedBySize = new(StringComparer.Ordinal);
    /// <summary>
    /// Output bytes per chart label, summed over RecordFormatOutputBytes calls.
    /// </summary>
    private readonly Dictionary<string, long> _outputBytesByFormat = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Chart series: each finished file appends one point to each series, except the per-window
    /// series, which merges completions within one window.
    /// </summary>
    private readonly List<ConversionChartPoint> _completedOverTime = [];
    private readonly List<ConversionChartPoint> _ratePerMinute = [];
    private readonly List<ConversionChartPoint> _rateMovingAverage = [];
    private readonly List<ConversionChartPoint> _perWindow = [];
    private List<string> _formatLabels = [];
    private int _completedFiles, _successFiles, _failFiles, _skipFiles;
    private int _completedJobs, _successJobs, _failJobs, _skipJobs;
    /// <summary>
    /// Format progress of the file most recently started; StartFile resets it.
    /// </summary>
    private int _activeFormatsCompleted, _activeFormatsTotal;
    private long _completedBytes;
    /// <summary>
    /// The fraction of one job credited to the running file between completions, from 0 to 0.9; any
    /// counted job resets it to 0.
    /// </summary>
    private double _pulse;
    private bool _allDone;
    private string? _lastCompletedPath;
    private string _activity = "";

    /// <summary>
    /// Width in seconds of each point in the per-window chart.
    /// </summary>
    private const double WindowSeconds = 10;

    /// <summary>
    /// Negative totals clamp to 0, and formatSlices and maxParallelism to at least 1. Without
    /// expectedConversionJobs, the job total is files × formats; for example, 12 files and 3
    /// formats give 36. An explicit count is used as given, and a total of 0 or less keeps the
    /// percentage at 0 until MarkAllCompleted.
    /// </summary>
    public ParallelProgressTracker(int totalFiles, int maxParallelism, long totalSourceBytes, int formatSlices, int? expectedConversionJobs)
    {
        _totalFiles = Math.Max(0, totalFiles);
        _totalSourceBytes = Math.Max(0, totalSourceBytes);
        _formatSlices = Math.Max(1, formatSlices);
        _totalJobs = expectedConversionJobs ?? _totalFiles * _formatSlices;
        _threads = Enumerable.Range(0, Math.Max(1, maxParallelism))
            .Select(i => new ThreadStatus { ThreadIndex = i, State = WorkerThreadState.Idle })
            .ToArray();
    }

    /// <summary>
    /// Sets which labels appear, in this order, in FormatSizeTotals after the Original entry; a
    /// label without recorded bytes shows 0.
    /// </summary>
    public void SetOutputFormats(IEnumerable<string> chartLabels)
    {
        lock (_lock) _formatLabels = chartLabels.ToList();
    }

    /// <summary>A file (or one of its LibreOffice jobs) the batch will complete later.</summary>
    public void RegisterExpected(string path, long sourceBytes)
    {
        lock (_lock)
        {
            var pending = _pendingByPath.GetValueOrDefault(path);
            _pendingByPath[path] = pending + 1;
            if (pending > 0) return;
            _bytesByPath[path] = sourceBytes;
            var bucket = ConversionSizeBuckets.For(sourceBytes);
            _queuedBySize[bucket] = _queuedBySize.GetValueOrDefault(bucket) + 1;
        }
    }

    /// <summary>
    /// Resets the active file's format counts and the pulse, so the bar's fractional part starts
    /// fresh for this file. A formatCount of 0 or less becomes 1.
    /// </summary>
    public void StartFile(int threadIndex, string path, int formatCount)
    {
        lock (_lock)
        {
            SetThread(threadIndex, WorkerThreadState.Working, Path.GetFileName(path));
            _activeFormatsCompleted = 0;
            _activeFormatsTotal = Math.Max(1, formatCount);
            _pulse = 0;
            _activity = "Converting " + Path.GetFileName(path);
        }
    }

    public void BeginLibreOfficeChunk(int workerId, IReadOnlyList<string> inputPaths)
    {
        lock (_lock)
        {
            // One path shows its file name; several paths show a count such as "3 files".
            var label = inputPaths.Count == 1 ? Path.GetFileName(inputPaths[0]) : $"{inputPaths.Count} files";
            SetThread(workerId, WorkerThreadState.Working, label);
            _activity = "Converting " + label;
        }
    }

    public void EndLibreOfficeChunk(int workerId)
    {
        lock (_lock) SetThread(workerId, WorkerThreadState.Idle, null);
    }

    /// <summary>Moves the running file's share of the bar a little, up to most of one job.</summary>
    public void PulseActiveFileProgress(double percentOfFile)
    {
        // percentOfFile is a percentage, so 25 adds 0.25 of a job. The 0.9 cap keeps the pulse
        // below one whole job until the job is counted.
        lock (_lock) _pulse = Math.Min(0.9, _pulse + percentOfFile / 100d);
    }

    public void ReportFileFormatProgress(int formatsCompleted, int formatsTotal)
    {
        lock (_lock)
        {
            // Stored as given, unlike in StartFile, where the total is raised to at least 1.
            _activeFormatsCompleted = formatsCompleted;
            _activeFormatsTotal = formatsTotal;
        }
    }

    /// <summary>
    /// Counts jobs without touching the file totals; a count of 0 or less does nothing.
    /// </summary>
    public void CompleteJobs(int count, ConversionProgressOutcome outcome)
    {
        lock (_lock) AddJobs(count, outcome);
    }

    /// <summary>
    /// Ends a file on a worker slot. Without either flag the completion is one job not yet
    /// counted. <paramref name="countedAsFileDone"/>: the caller counted the file's jobs and the file
    /// is done. <paramref name="incrementJobs"/>: the caller counted this job; the file is done once
    /// every job registered for its path has completed.
    /// </summary>
    public void CompleteFile(int threadIndex, string? path, long sourceBytes, ConversionProgressOutcome outcome,
        bool countedAsFileDone = false, bool incrementJobs = false)
    {
        lock (_lock)
        {
            SetThread(threadIndex, WorkerThreadState.Idle, null);
            // Only when neither flag is set does this call count a job itself.
            if (!countedAsFileDone && !incrementJobs)
                AddJobs(1, outcome);

            var key = path ?? "";
            // Trace for a path registered 3 times: the first two calls lower its count to 2 and
            // then 1 and return, and the third removes the path and counts the file.
            // countedAsFileDone skips this check and finishes the file at once. An unregistered
            // path, or a null one keyed as empty, finishes on its first call.
            if (!countedAsFileDone && _pendingByPath.TryGetValue(key, out var pending) && pending > 1)
            {
                _pendingByPath[key] = pending - 1;
                return;
            }

            _pendingByPath.Remove(key);
            // The registered size wins over the sourceBytes argument, so the completed bytes and
            // size bucket match what RegisterExpected counted.
            if (_bytesByPath.Remove(key, out var registeredBytes))
                sourceBytes = registeredBytes;
            _completedFiles++;
            _completedBytes += Math.Max(0, sourceBytes);
            // The outcome of the call that finishes the file decides its file tally; the outcomes
            // of earlier jobs count only in the job tallies.
            switch (outcome)
            {
                case ConversionProgressOutcome.Success: _successFiles++; break;
                case ConversionProgressOutcome.Skipped: _skipFiles++; break;
                default: _failFiles++; break;
            }

            _lastCompletedPath = path;
            // The type label comes from the extension; a null path gives "Other".
            var type = TypeLabel(key);
            _completedByType[type] = _completedByType.GetValueOrDefault(type) + 1;
            var bucket = ConversionSizeBuckets.For(sourceBytes);
            _completedBySize[bucket] = _completedBySize.GetValueOrDefault(bucket) + 1;
            AddChartPoints();
        }
    }

    public void RecordFormatOutputBytes(string chartLabel, long bytes, string outputPath)
    {
        // A negative byte count adds 0.
        lock (_lock) _outputBytesByFormat[chartLabel] = _outputBytesByFormat.GetValueOrDefault(chartLabel) + Math.Max(0, bytes);
    }

    /// <summary>
    /// Sets every worker slot idle and lets GetProgress report 100 percent and an empty activity
    /// message.
    /// </summary>
    public void MarkAllCompleted()
    {
        lock (_lock)
        {
            _allDone = true;
            foreach (var t in _threads.Select((_, i) => i))
                SetThread(t, WorkerThreadState.Idle, null);
        }
    }

    public ParallelConversionProgress GetProgress()
    {
        lock (_lock)
        {
            // Trace: with 36 jobs, 9 done and a pulse of 0.5, the result is 9.5 × 100 / 36 = 26.4,
            // truncated to 26. The clamp stops at 99 even when every job is counted, so 100
            // appears only after MarkAllCompleted.
            var percent = _allDone || _totalJobs <= 0
                ? (_allDone ? 100 : 0)
                : (int)Math.Clamp((_completedJobs + _pulse) * 100d / _totalJobs, 0, 99);
            var elapsed = _clock.Elapsed.TotalSeconds;
            var status = $"{_completedFiles} of {_totalFiles} files";
            // Lists and dictionaries are copied into new arrays, so the snapshot does not change
            // as workers report. Size buckets keep ConversionSizeBuckets.All order and appear only
            // if something was queued or completed in them. The byte rate is completed bytes over
            // total elapsed time, not a recent rate.
            return new ParallelConversionProgress
            {
                CompletedCount = _completedFiles,
                TotalFiles = _totalFiles,
                PercentComplete = percent,
                CompletedJobs = _completedJobs,
                TotalJobs = _totalJobs,
                FormatCount = _formatSlices,
                ActiveFileFormatsCompleted = _activeFormatsCompleted,
                ActiveFileFormatsTotal = _activeFormatsTotal,
                LastCompletedSourcePath = _lastCompletedPath,
                ThreadStatuses = _threads.Select(t => new ThreadStatus { ThreadIndex = t.ThreadIndex, State = t.State, CurrentFile = t.CurrentFile }).ToArray(),
                StatusMessage = status,
                ActivityMessage = _allDone ? "" : _activity,
                Charts = new ConversionChartSnapshot
                {
                    RateFilesPerMinute = _ratePerMinute.ToArray(),
                    RateMovingAverage = _rateMovingAverage.ToArray(),
                    FilesCompletedPerWindow = _perWindow.ToArray(),
                    CompletedOverTime = _completedOverTime.ToArray(),
                    ElapsedSeconds = elapsed,
                    SizeBuckets = ConversionSizeBuckets.All
                        .Select(b => new ConversionSizeBucketCount(b, _queuedBySize.GetValueOrDefault(b), _completedBySize.GetValueOrDefault(b)))
                        .Where(b => b.Queued > 0 || b.Completed > 0)
                        .ToArray(),
                    CompletedByType = _completedByType.Select(kv => new ConversionTypeCount(kv.Key, kv.Value)).ToArray(),
                    RemainingByType = _pendingByPath.Keys.GroupBy(TypeLabel)
                        .Select(g => new ConversionTypeCount(g.Key, g.Count())).ToArray(),
                    TotalFiles = _totalFiles,
                    CompletedCount = _completedFiles,
                    SuccessCount = _successFiles,
                    FailCount = _failFiles,
                    SkipCount = _skipFiles,
                    TotalJobs = _totalJobs,
                    CompletedJobs = _completedJobs,
                    SuccessJobs = _successJobs,
                    FailJobs = _failJobs,
                    SkipJobs = _skipJobs,
                    FormatCount = _formatSlices,
                    ActiveFileFormatsCompleted = _activeFormatsCompleted,
                    ActiveFileFormatsTotal = _activeFormatsTotal,
                    RemainingSourceBytes = Math.Max(0, _totalSourceBytes - _completedBytes),
                    CompletedSourceBytes = _completedBytes,
                    TotalSourceBytes = _totalSourceBytes,
                    LatestBytesPerSecond = elapsed > 0 ? _completedBytes / elapsed : 0,
                    FormatSizeTotals = new[] { new ConversionFormatSizeTotal("Original", _totalSourceBytes) }
                        .Concat(_formatLabels.Select(l => new ConversionFormatSizeTotal(l, _outputBytesByFormat.GetValueOrDefault(l))))
                        .ToArray(),
                },
            };
        }
    }

    /// <summary>
    /// The caller holds the lock. Resetting the pulse folds the running file's fractional credit
    /// into the whole job just counted. Any outcome other than Success or Skipped counts as a
    /// failure.
    /// </summary>
    private void AddJobs(int count, ConversionProgressOutcome outcome)
    {
        if (count <= 0) return;
        _completedJobs += count;
        _pulse = 0;
        switch (outcome)
        {
            case ConversionProgressOutcome.Success: _successJobs += count; break;
            case ConversionProgressOutcome.Skipped: _skipJobs += count; break;
            default: _failJobs += count; break;
        }
    }

    private void SetThread(int index, WorkerThreadState state, string? file)
    {
        // Negative indexes are ignored; larger ones wrap onto existing slots, so index 5 with 4
        // slots updates slot 1.
        if (index < 0) return;
        var slot = index % _threads.Length;
        _threads[slot] = new ThreadStatus { ThreadIndex = slot, State = state, CurrentFile = file };
    }

    /// <summary>
    /// Runs once per finished file, under the lock.
    /// </summary>
    private void AddChartPoints()
    {
        var elapsed = _clock.Elapsed.TotalSeconds;
        _completedOverTime.Add(new ConversionChartPoint(elapsed, _completedFiles));
        // This is the rate over the whole batch, so 30 files after 120 s give 15 per minute. The
        // moving average then averages the last five such points, or fewer at the start.
        var rate = elapsed > 0 ? _completedFiles / (elapsed / 60d) : 0;
        _ratePerMinute.Add(new ConversionChartPoint(elapsed, rate));
        var recent = _ratePerMinute.TakeLast(5).ToList();
        _rateMovingAverage.Add(new ConversionChartPoint(elapsed, recent.Average(p => p.Value)));
        // Completions are counted in fixed windows; the point of the current window grows.
        var windowEnd = Math.Ceiling(Math.Max(elapsed, 0.001) / WindowSeconds) * WindowSeconds;
        // Example with 10 s windows: completions at 3 s and 7 s both land in the point at 10,
        // which becomes 2, and one at 12 s starts a point at 20. Windows with no completions get
        // no point. The 0.001 floor puts a completion at 0 s into the first window rather than at
        // 0.
        if (_perWindow.Count > 0 && _perWindow[^1].ElapsedSeconds == windowEnd)
            _perWindow[^1] = _perWindow[^1] with { Value = _perWindow[^1].Value + 1 };
        else
            _perWindow.Add(new ConversionChartPoint(windowEnd, 1));
    }

    /// <summary>
    /// "report.docx" gives "DOCX"; a path without an extension gives "Other".
    /// </summary>
    private static string TypeLabel(string path)
    {
        var ext = Path.GetExtension(path);
        return string.IsNullOrEmpty(ext) ? "Other" : ext.TrimStart('.').ToUpperInvariant();
    }
}
