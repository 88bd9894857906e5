/*
 * Runs a batch conversion where most files go to LibreOffice in grouped chunks and the rest are
 * converted one per task, with at most four running at once. ConvertParallelCoreAsync screens each
 * reserved output path for existing outputs, missing archive extractions, archive copies and
 * up-to-date outputs, then routes the file either into a LibreOffice chunk or to
 * ProcessFileParallelAsync. All workers share one ConversionResult guarded by one lock object and
 * one ParallelProgressTracker, and each route ends a file through FinishProgressFile. A fresh
 * timing log is swapped into _activeTimingLog for the batch and the previous one is restored
 * afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeTra.Core.Conversion;

public partial class ConversionService
{
    private async Task<ConversionResult> ConvertParallelCoreAsync(
        List<WpdFileInfo> files,
        OutputFormat format,
        OutputMode mode,
        string? outputDirectory,
        string rootPath,
        bool keepFolderStructure,
        ConflictResolution conflictResolution,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken,
        string? filenamePattern,
        bool preserveMetadata,
        int batchFormatIndex = 0,
        int batchFormatCount = 1)
    {
        var result = new ConversionResult();
        // Files rejected here are already recorded in result. With nothing convertible, the method
        // returns before any progress report, output reservation or timing log swap.
        var convertible = PartitionForConversion(files, format, result);
        var total = convertible.Count;
        if (total == 0)
        {
            return result;
        }

        var resultLock = new object();
        // Total bytes are summed first because the tracker takes the batch total when it is built.
        var batchBytesTotal = 0L;
        foreach (var cf in convertible)
        {
            batchBytesTotal += LibreOfficeBatchPlanner.ResolveSourceBytes(cf, ResolveInputPathForConversion(cf));
        }

        // The same 4 sizes the semaphore and the tracker's slots and is the modulus in
        // ProcessFileParallelAsync, so changing one means checking the others.
        const int maxParallelism = 4;
        var progressTracker = new ParallelProgressTracker(total, maxParallelism, batchBytesTotal, 1, null);
        progressTracker.SetOutputFormats([format.GetChartLabel()]);
        // Each file's expected byte count is registered before the first progress report.
        foreach (var cf in convertible)
        {
            var inputPath = ResolveInputPathForConversion(cf);
            progressTracker.RegisterExpected(inputPath, LibreOfficeBatchPlanner.ResolveSourceBytes(cf, inputPath));
        }

        progress?.Report(progressTracker.GetProgress());

        // Gates only the per-file tasks; LibreOffice chunk tasks never acquire it.
        var semaphore = new SemaphoreSlim(maxParallelism, maxParallelism);

        // A null output path in the reserved pairs marks a file that is skipped as already
        // existing.
        var reserved = ReserveBatchOutputPaths(
            convertible, format, mode, outputDirectory, rootPath,
            keepFolderStructure, conflictResolution, filenamePattern);

        EnsureProfilePool();
        // The previous log is kept so the finally block can restore it even when a task throws.
        var previousTiming = _activeTimingLog;
        var timingDir = ConversionTimingLog.GetDirectory(_product);
        var timing = new ConversionTimingLog(timingDir, "lo-batch-v4", null);
        _activeTimingLog = timing;
        var batchWall = System.Diagnostics.Stopwatch.StartNew();
        var loItems = new List<LibreOfficeBatchItem>();

        var skipTasks = new List<Task>();
        // Reset per batch so slot numbering for per-file tasks starts over.
        _threadIndexCounter = 0;

        try
        {
            foreach (var (file, outputPath) in reserved)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (outputPath is null)
                {
                    lock (resultLock)
                    {
                        result.SkippedFiles.Add(CreateSkipped(file, "File already exists", ResolveEffectiveFormat(format, file.FullPath)));
                    }

                    // Skipped files are closed at once on slot 0 and never start a slot.
                    FinishProgressFile(progressTracker, progress, 0, file.FullPath,
                        LibreOfficeBatchPlanner.ResolveSourceBytes(file, ResolveInputPathForConversion(file)),
                        ConversionProgressOutcome.Skipped);
                    continue;
                }

                var inputPath = ResolveInputPathForConversion(file);
                // An archive file whose extracted copy is missing fails before any conversion is
                // tried.
                if (file.IsFromArchive && !File.Exists(inputPath))
                {
                    var failMessage =
                        $"Extracted file is missing. Try scanning the source folder again, or confirm the archive \"{Path.GetFileName(file.SourceArchivePath)}\" is still available.";
                    lock (resultLock)
                    {
                        result.FailedFiles.Add(CreateFailed(file, outputPath, failMessage, ResolveEffectiveFormat(format, file.FullPath)));
                    }

                    LogConversion(file.FullPath, outputPath, format, false, failMessage);
                    FinishProgressFile(progressTracker, progress, 0, file.FullPath,
                        LibreOfficeBatchPlanner.ResolveSourceBytes(file, inputPath),
                        ConversionProgressOutcome.Failed);
                    continue;
                }

                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    // Per-file tasks started earlier in this loop may reach the same directory.
                    // The second check inside the lock re-tests after waiting.
                    lock (resultLock)
                    {
                        if (!Directory.Exists(outputDir))
                        {
                            Directory.CreateDirectory(outputDir);
                        }
                    }
                }

                // When this returns true the file is finished here whether or not the copy worked;
                // copied tells which outcome to record.
                if (TryCopyArchivePassthrough(file, inputPath, outputPath, format,
                        out var copied, out var copyError))
                {
                    if (copied)
                    {
                        RecordConversionSuccesses(file, [outputPath], format, result, resultLock, mode, progressTracker);
                    }
                    else
                    {
                        var copyFailMessage = copyError ?? "Could not copy the file out of the archive.";
                        lock (resultLock)
                        {
                            result.FailedFiles.Add(CreateFailed(file, outputPath, copyFailMessage, ResolveEffectiveFormat(format, file.FullPath)));
                        }

                        LogConversion(file.FullPath, outputPath, format, false, copyFailMessage);
                    }

                    FinishProgressFile(progressTracker, progress, 0, file.FullPath,
                        LibreOfficeBatchPlanner.ResolveSourceBytes(file, inputPath),
                        copied ? ConversionProgressOutcome.Success : ConversionProgressOutcome.Failed);
                    continue;
                }

                // Up-to-date outputs are skipped and still get a timing record tagged up_to_date.
                if (LibreOfficeBatchPlanner.IsOutputUpToDate(inputPath, outputPath))
                {
                    var skippedEffective = ResolveEffectiveFormat(format, file.FullPath);
                    lock (resultLock)
                    {
                        result.SkippedFiles.Add(CreateSkipped(file,
                            "Already up to date — output is newer or same as source.",
                            skippedEffective));
                    }

                    var wpFamilySkip = FormatRegistry.GetFamily(inputPath);
                    timing.WriteFile("single", wpFamilySkip, OutputFormatExtensions.GetConvertToToken(skippedEffective, wpFamilySkip), 1, -1, 0, 0, 0, true, "up_to_date", inputPath);
                    FinishProgressFile(progressTracker, progress, 0, file.FullPath,
                        LibreOfficeBatchPlanner.ResolveSourceBytes(file, inputPath),
                        ConversionProgressOutcome.Skipped);
                    continue;
                }

                // SQLite output and files not handled directly by LibreOffice fall back to single-file conversion.
                var effectiveFormat = ResolveEffectiveFormat(format, file.FullPath);
                // SQLite output, or an input that LibreOfficeBatchPlanner does not treat as a
                // direct LibreOffice engine file, goes to a per-file task instead of a chunk.
                var useBatch = effectiveFormat != OutputFormat.Sqlite
                    && LibreOfficeBatchPlanner.IsDirectLibreOfficeEngine(_product, inputPath);
                if (useBatch)
                {
                    loItems.Add(new LibreOfficeBatchItem
                    {
                        File = file,
                        InputPath = inputPath,
                        OutputPath = outputPath,
                        EffectiveFormat = effectiveFormat,
                        Key = LibreOfficeBatchPlanner.BuildKey(_product, inputPath, effectiveFormat),
                        StagingExtension = LibreOfficeBatchPlanner.GetStagingExtension(_product, inputPath),
                        SourceBytes = LibreOfficeBatchPlanner.ResolveSourceBytes(file, inputPath)
                    });
                    // Batch items are only collected here; their chunks start after the loop.
                    continue;
                }

                // Starts immediately and runs alongside the rest of this loop, throttled by the
                // semaphore.
                skipTasks.Add(ProcessFileParallelAsync(file, outputPath, format, mode, semaphore, result, resultLock, progressTracker, progress, cancellationToken, preserveMetadata));
            }

            var chunks = LibreOfficeBatchPlanner.GroupAndChunk(loItems);
            LogDebug($"LibreOffice batch plan: {loItems.Count} LO file(s) in {chunks.Count} chunk(s); {skipTasks.Count} non-LO task(s)");
            // No jobsPerCompletion is passed, so chunk items complete through the plain
            // CompleteFile path.
            var loTasks = chunks.Select(chunk => ProcessLibreOfficeChunkParallelAsync(chunk, format, mode, result, resultLock, progressTracker, progress, cancellationToken, preserveMetadata, timing)).ToList();
            var allFileTasks = skipTasks.Concat(loTasks);
            // If any task throws, including on cancellation, the exception leaves after the
            // finally block restores the timing log, and MarkAllCompleted is skipped.
            await Task.WhenAll(allFileTasks).ConfigureAwait(false);
            timing.WriteBatchSummary(total, loItems.Count, chunks.Count, batchWall.ElapsedMilliseconds, maxParallelism);
            LogDebug("Conversion timing log: " + timing.LogFilePath);
        }
        finally
        {
            _activeTimingLog = previousTiming;
        }

        // A final report is made after every task has returned.
        progressTracker.MarkAllCompleted();
        progress?.Report(progressTracker.GetProgress());

        return result;
    }

    /// <summary>
    /// Marks the slot as working on one file with a single format and pushes an update.
    /// </summary>
    private void BeginProgressFile(
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        int threadIndex,
        string fileName)
    {
        progressTracker.StartFile(threadIndex, fileName, 1);
        progress?.Report(progressTracker.GetProgress());
    }

    /// <summary>
    /// Marks the file's only format as done, then completes the file. With jobsPerCompletion set, a
    /// positive value first completes that many jobs; the file is then completed with
    /// incrementJobs, even for zero or negative values. Without a value, the plain CompleteFile
    /// path is used.
    /// </summary>
    private void FinishProgressFile(
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        int threadIndex,
        string? completedSourcePath,
        long sourceBytes,
        ConversionProgressOutcome outcome,
        int? jobsPerCompletion = null)
    {
        progressTracker.ReportFileFormatProgress(1, 1);
        // The interim report lets listeners see the format finished before the file is counted
        // complete.
        progress?.Report(progressTracker.GetProgress());

        if (jobsPerCompletion.HasValue)
        {
            if (jobsPerCompletion.Value > 0)
            {
                progressTracker.CompleteJobs(jobsPerCompletion.Value, outcome);
            }

            progressTracker.CompleteFile(threadIndex, completedSourcePath, sourceBytes, outcome, incrementJobs: true);
        }
        else
        {
            progressTracker.CompleteFile(threadIndex, completedSourcePath, sourceBytes, outcome);
        }

        progress?.Report(progressTracker.GetProgress());
    }

    private async Task ProcessFileParallelAsync(
        WpdFileInfo file,
        string outputPath,
        OutputFormat format,
        OutputMode mode,
        SemaphoreSlim semaphore,
        ConversionResult result,
        object resultLock,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken,
        bool preserveMetadata = false)
    {
        // The wait sits outside the try. A cancellation while queued throws with no permit held,
        // so nothing is released and no progress is reported for the file.
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Round-robin display slot: after the reset, the first task gets 1 % 4 = 1, the fourth 4 %
        // 4 = 0, and the fifth 5 % 4 = 1 again.
        var threadIndex = Interlocked.Increment(ref _threadIndexCounter) % 4;

        // Default outcome — staying Failed unless a success path is confirmed below.
        var outcome = ConversionProgressOutcome.Failed;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Starts after the permit is held, so queued files never show as in progress.
            BeginProgressFile(progressTracker, progress, threadIndex, file.RelativePath);

            LogDebug($"[Thread {threadIndex}] Converting: {file.FullPath}");

            var inputPath = ResolveInputPathForConversion(file);
            if (file.IsFromArchive && !File.Exists(inputPath))
            {
                var failMessage =
                    $"Extracted file is missing. Try scanning the source folder again, or confirm the archive \"{Path.GetFileName(file.SourceArchivePath)}\" is still available.";
                lock (resultLock)
                {
                    result.FailedFiles.Add(CreateFailed(file, outputPath, failMessage, ResolveEffectiveFormat(format, file.FullPath)));
                }

                LogConversion(file.FullPath, outputPath, format, false, failMessage);
                outcome = ConversionProgressOutcome.Failed;
                // Returning inside the try still runs the finally block, which reports the Failed
                // outcome and releases the permit.
                return;
            }

            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            {
                lock (resultLock)
                {
                    if (!Directory.Exists(outputDir))
                    {
                        Directory.CreateDirectory(outputDir);
                    }
                }
            }

            if (TryCopyArchivePassthrough(file, inputPath, outputPath, format,
                    out var copied, out var copyError))
            {
                if (copied)
                {
                    RecordConversionSuccesses(file, [outputPath], format, result, resultLock, mode, progressTracker);
                    outcome = ConversionProgressOutcome.Success;
                }
                else
                {
                    var copyFailMessage = copyError ?? "Could not copy the file out of the archive.";
                    lock (resultLock)
                    {
                        result.FailedFiles.Add(CreateFailed(file, outputPath, copyFailMessage, ResolveEffectiveFormat(format, file.FullPath)));
                    }

                    LogConversion(file.FullPath, outputPath, format, false, copyFailMessage);
                    outcome = ConversionProgressOutcome.Failed;
                }

                return;
            }

            // The heartbeat wrapper keeps progress reports flowing while a single long conversion
            // runs.
            var (success, error, createdPaths) =
                await WithProgressHeartbeatAsync(
                    ct => ConvertFileAsyncWithError(inputPath, outputPath, format, ct, stage: "single"),
                    progressTracker,
                    progress,
                    cancellationToken).ConfigureAwait(false);

            if (success)
            {
                // Metadata is copied only when exactly one output was created; errors are
                // swallowed and the success still counts.
                if (preserveMetadata && createdPaths.Count == 1)
                {
                    try
                    {
                        var meta = Metadata.WpdMetadataExtractor.Extract(file.FullPath);
                        Metadata.WpdMetadataExtractor.PreserveMetadata(meta, createdPaths[0]);
                    }
                    catch
                    {
                    }
                }

                RecordConversionSuccesses(file, createdPaths, format, result, resultLock, mode, progressTracker);
                outcome = ConversionProgressOutcome.Success;
            }
            else
            {
                var failMessage = error ?? "Conversion failed (unknown error)";
                lock (resultLock)
                {
                    result.FailedFiles.Add(CreateFailed(file, outputPath, failMessage, ResolveEffectiveFormat(format, file.FullPath)));
                }

                LogConversion(file.FullPath, outputPath, format, false, failMessage);
                outcome = ConversionProgressOutcome.Failed;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not recorded in result, but the finally block still closes the file
            // with the default Failed outcome before the exception propagates.
            throw;
        }
        catch (Exception ex)
        {
            lock (resultLock)
            {
                result.FailedFiles.Add(CreateFailed(file, outputPath, ex.Message, ResolveEffectiveFormat(format, file.FullPath)));
            }

            LogConversion(file.FullPath, outputPath, format, false, ex.Message);
            outcome = ConversionProgressOutcome.Failed;
        }
        finally
        {
            // Runs on every path after the permit is acquired, so each started file is closed in
            // the tracker and its permit returned.
            FinishProgressFile(
                progressTracker,
                progress,
                threadIndex,
                file.FullPath,
                LibreOfficeBatchPlanner.ResolveSourceBytes(file, ResolveInputPathForConversion(file)),
                outcome);

            semaphore.Release();
        }
    }
}
