/*
 * Plans and runs a batch conversion of source files into several output formats at once, returning
 * one ConversionResult that holds skips, failures and successes. The main method first drops
 * archive and excluded entries, then walks the files and formats one at a time to decide skips,
 * claim conflict-free output paths, and route the work: native SAM/SAMNA or .sam/.sm sources,
 * LibreOffice-engine items grouped into chunks, or generic per-file work items. Per-file items run
 * in Task.Run tasks that wait on a four-slot semaphore, while chunk tasks start directly; all of
 * them share the result object, guarded by one lock object, and one progress tracker. The per-file
 * methods count the format jobs they report so that any shortfall is topped up later, and the
 * service's active timing log is swapped in for the batch and restored afterwards.
 */
using System.Buffers;
using System.Diagnostics;
using JalmeTra.Core.Metadata;
using JalmeTra.Core.Native.Sam;

namespace JalmeTra.Core.Conversion;

public partial class ConversionService : IDisposable
{
    // -----------------------------------------------------------------------
    // Parallel multi-format conversion engine.
    // Source files run concurrently, gated by a semaphore; LibreOffice-backed
    // jobs are grouped into chunks.
    // -----------------------------------------------------------------------
    private async Task<ConversionResult> ConvertParallelMultiFormatCoreAsync(
        List<WpdFileInfo> files, List<OutputFormat> formats,
        OutputMode mode, string outputDirectory, string rootPath,
        bool keepFolderStructure, ConflictResolution conflictResolution,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken,
        string? filenamePattern = null, bool preserveMetadata = false)
    {
        // Every task started below writes into this one result object, so its lists are changed
        // only while resultLock is held.
        var result = new ConversionResult();
        // Both partition steps receive the result, so files they remove can be recorded there; the
        // lists they return replace the input.
        files = PartitionUnextractedArchives(files, result);

        files = PartitionExcludedFiles(files, result);

        // When nothing is left after partitioning, the method returns before any progress tracker
        // or timing log is created.
        if (files.Count == 0)
            return result;

        // This one object guards the result lists in every task, and also the directory creation
        // in the per-file processor.
        var resultLock = new object();

        // Pre-compute output paths and resolve conflicts serially (deterministic).
        // usedOutputPaths tracks all paths already claimed by earlier files in this
        // batch, so "Keep Both" can generate " (2)", " (3)" … suffixes even though
        // conversion tasks are still pending and the files don't exist on disk yet.
        var usedOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Files with native or generic conversion become one work item each, holding all of their
        // format jobs.
        var fileConversions = new List<ParallelFileWorkItem>();
        // LibreOffice-routed work is held as one item per file-and-format pair.
        var loItems = new List<LibreOfficeBatchItem>();
        // Sums source sizes only for files that keep at least one format job, and counts each file
        // once however many formats it has.
        long totalSourceBytes = 0;

        // The index is 1-based because it is incremented before use; skipped files still advance
        // it, so pattern numbering follows each file's place in the list.
        int fileIndex = 0;
        foreach (var file in files)
        {
            fileIndex++;
            // The resolved input path is used for sniffing, sizing and up-to-date checks, while
            // file.FullPath is used for the format checks and for result records.
            string inputPath = ResolveInputPathForConversion(file);
            long sourceBytes = LibreOfficeBatchPlanner.ResolveSourceBytes(file, inputPath);

            var formatJobs = new List<ParallelFormatJob>();
            foreach (var format in formats)
            {
                // The source-already-matches check uses this effective format, but the registry
                // check and GetOutputPath use the requested format.
                var effectiveFormat = ResolveEffectiveFormat(format, file.FullPath);

                // Source already in the target format: nothing to convert.
                if (OutputFormatExtensions.InputAlreadyMatchesTarget(file.FullPath, effectiveFormat)
                    && !file.IsFromArchive)
                {
                    // Only this format is skipped; the loop goes on to the file's other formats.
                    // Archive-extracted sources never take this skip.
                    lock (resultLock)
                    {
                        result.SkippedFiles.Add(CreateSkipped(file,
                            AlreadyTargetFormatReason,
                            effectiveFormat));
                    }
                    continue;
                }

                // Skip targets the source's format family cannot produce.
                if (_product.UseFormatRegistry && format != OutputFormat.Same
                    && !FormatRegistry.SupportsOutputTarget(file.FullPath, format))
                {
                    // This registry check runs only when the product enables the registry and the
                    // requested format is not Same.
                    lock (resultLock)
                    {
                        result.SkippedFiles.Add(CreateSkipped(file,
                            FormatRegistry.UnsupportedTargetReason(
                                FormatRegistry.GetFamily(file.FullPath), format),
                            format));
                    }
                    continue;
                }

                // fileIndex is passed so that a filename pattern can number outputs by the file's
                // position in the batch.
                var outputPath = GetOutputPath(file, format, mode, outputDirectory,
                    rootPath, keepFolderStructure, filenamePattern, fileIndex);
                // The planned path is checked against paths already claimed in this batch, not
                // only against the disk; null means the conflict policy chose to skip this output.
                outputPath = ResolveConflictPrecomputed(outputPath, conflictResolution,
                    usedOutputPaths, file.FullPath);

                if (outputPath == null)
                {
                    lock (resultLock)
                    {
                        result.SkippedFiles.Add(CreateSkipped(file,
                            "File already exists", effectiveFormat));
                    }
                    continue;
                }

                // The set ignores case, so "A.docx" and "a.docx" collide. The path stays claimed
                // even if the up-to-date check below skips it.
                usedOutputPaths.Add(outputPath);

                // A skip here needs an existing output that is not older than its input.
                if (LibreOfficeBatchPlanner.IsOutputUpToDate(inputPath, outputPath))
                {
                    lock (resultLock)
                    {
                        result.SkippedFiles.Add(CreateSkipped(file,
                            "Already up to date — output is newer or same as source.", effectiveFormat));
                    }
                    continue;
                }

                // The job keeps the requested format, which is passed to the writers and logs, and
                // the effective format, which goes into result records.
                formatJobs.Add(new ParallelFormatJob(format, effectiveFormat, outputPath));
            }

            // A file whose every format was skipped adds no bytes and creates no work.
            if (formatJobs.Count == 0)
                continue;

            totalSourceBytes += sourceBytes;

            // Native routing: SAMNA or SAM by content sniff, or a .sam/.sm extension. The "? true
            // :" form acts as an OR. The same test is repeated in the counting below and in the
            // format worker.
            if (SamnaWordConverter.SniffIsSamnaWord(inputPath) || SamConverter.SniffIsSam(inputPath) ? true : IsAmiProFamilyExtension(inputPath))
            {
                // Native SAM/SAMNA: single parse, then fan out to all
                // requested target writers inside ConvertFileFormatsParallelWorkerAsync.
                fileConversions.Add(
                    new ParallelFileWorkItem(file, inputPath, sourceBytes, formatJobs));
                continue;
            }

            // A single Sqlite target keeps the whole file off the LibreOffice route. Otherwise one
            // item is added per format job, so a file with three formats yields three items that
            // share InputPath and SourceBytes.
            if (formatJobs.All(j => j.EffectiveFormat != OutputFormat.Sqlite)
                && LibreOfficeBatchPlanner.IsDirectLibreOfficeEngine(_product, inputPath))
            {
                foreach (var job in formatJobs)
                {
                    loItems.Add(new LibreOfficeBatchItem
                    {
                        File = file,
                        InputPath = inputPath,
                        OutputPath = job.OutputPath,
                        EffectiveFormat = job.EffectiveFormat,
                        Key = LibreOfficeBatchPlanner.BuildKey(_product, inputPath, job.EffectiveFormat),
                        StagingExtension = LibreOfficeBatchPlanner.GetStagingExtension(_product, inputPath),
                        SourceBytes = sourceBytes
                    });
                }

                continue;
            }

            // All remaining files take the generic route, where each format goes through
            // ConvertFileAsyncWithError in turn.
            fileConversions.Add(new ParallelFileWorkItem(file, inputPath, sourceBytes, formatJobs));
        }

        // The method returns early only if nothing was queued, skipped or failed. If skips exist
        // but no work does, it still goes on to report progress and write a timing summary.
        if (fileConversions.Count == 0 && loItems.Count == 0
            && result.SkippedFiles.Count == 0 && result.FailedFiles.Count == 0)
            return result;

        // Example: 2 native items, 1 generic item, and 4 LibreOffice items from 2 files give 2 + 2
        // = 4 against fileConversions.Count 3, so progressFileCount is 4.
        int amiProSourceCount = fileConversions.Count(w =>
            SamnaWordConverter.SniffIsSamnaWord(w.InputPath) || SamConverter.SniffIsSam(w.InputPath) || IsAmiProFamilyExtension(w.InputPath));

        int loSourceCount = loItems
            .Select(i => i.InputPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        int progressFileCount = Math.Max(amiProSourceCount + loSourceCount, fileConversions.Count);
        // Example: two native files with three formats each (6), plus 4 LibreOffice items, give 10
        // expected job completions.
        int expectedJobs = fileConversions.Sum(w => w.FormatJobs.Count) + loItems.Count;

        // totalFiles and formatSlices are clamped to at least 1 so the tracker never gets zero.
        // maxParallelism 4 matches the semaphore size below.
        var progressTracker = new ParallelProgressTracker(
            totalFiles: Math.Max(progressFileCount, 1),
            maxParallelism: 4,
            totalSourceBytes: totalSourceBytes,
            formatSlices: Math.Max(1, formats.Count),
            expectedConversionJobs: expectedJobs);

        // Chart labels come from the requested formats, and RecordFormatOutputSizes uses the same
        // GetChartLabel values.
        progressTracker.SetOutputFormats(formats.Select(f => f.GetChartLabel()));

        // Work items register under FullPath, but LibreOffice items register under InputPath and
        // once per item, so a multi-format file registers once for each of its formats.
        foreach (var work in fileConversions)
            progressTracker.RegisterExpected(work.File.FullPath, work.SourceBytes);
        foreach (var item in loItems)
            progressTracker.RegisterExpected(item.InputPath, item.SourceBytes);

        // An initial snapshot is reported before any task starts.
        progress?.Report(progressTracker.GetProgress());

        // Called before any chunk task is started.
        EnsureProfilePool();

        // The previous log is kept so that the finally block can restore it, whether the batch
        // ends normally, fails or is cancelled.
        var previousTiming = _activeTimingLog;
        var timing = new ConversionTimingLog(
            ConversionTimingLog.GetDirectory(_product),
            "lo-batch-v4");
        _activeTimingLog = timing;

        var batchWall = Stopwatch.StartNew();
        // Only the per-file tasks acquire this semaphore; the chunk tasks below are not passed it.
        int maxParallel = 4;
        var semaphore = new SemaphoreSlim(maxParallel, maxParallel);
        // The counter is reset so the first file's slot index is 1, and later files cycle through
        // 2, 3, 0, 1.
        _threadIndexCounter = 0;

        var tasks = new List<Task>();
        try
        {
            foreach (var work in fileConversions)
            {
                // Cancellation is checked between task creations; tasks already created keep
                // running until they see the token.
                cancellationToken.ThrowIfCancellationRequested();

                // Each task waits on the semaphore inside ProcessFileMultiFormatParallelAsync, so
                // at most four files convert at a time.
                tasks.Add(Task.Run(async () =>
                {
                    await ProcessFileMultiFormatParallelAsync(work, mode,
                        semaphore, result, resultLock, progressTracker,
                        progress, cancellationToken, preserveMetadata).ConfigureAwait(false);
                }, cancellationToken));
            }

            // LibreOffice-backed jobs are grouped and run chunk by chunk.
            if (loItems.Count > 0)
            {
                var chunks = LibreOfficeBatchPlanner.GroupAndChunk(loItems);
                LogDebug($"LibreOffice multi-format batch: {loItems.Count} LO job(s) in {chunks.Count} chunk(s)");

                foreach (var chunk in chunks)
                {
                    // Each chunk's format is taken from its first item, so this relies on
                    // GroupAndChunk returning no empty chunk.
                    var format = chunk[0].EffectiveFormat;
                    // Chunk tasks are started directly and joined through the same list, so they
                    // run alongside the per-file tasks.
                    tasks.Add(ProcessLibreOfficeChunkParallelAsync(chunk, format, mode,
                        result, resultLock, progressTracker, progress, cancellationToken,
                        preserveMetadata, timing, jobsPerCompletion: 1));
                }
            }

            // If any task throws, including by cancellation, the summary and the final progress
            // report are skipped, but the finally block still restores the timing log.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // GroupAndChunk is called again only to count chunks for the summary; 4 records the
            // parallelism used.
            timing.WriteBatchSummary(
                progressFileCount,
                loItems.Count,
                loItems.Count > 0 ? LibreOfficeBatchPlanner.GroupAndChunk(loItems).Count : 0,
                batchWall.ElapsedMilliseconds,
                4);
            LogDebug($"Conversion timing log: {timing.LogFilePath}");
        }
        finally
        {
            _activeTimingLog = previousTiming;
        }

        // Final progress report.
        progressTracker.MarkAllCompleted();
        // The final snapshot is sent after MarkAllCompleted, so the tracker shows the batch as
        // finished.
        progress?.Report(progressTracker.GetProgress());

        return result;
    }

    /// <summary>
    /// Processes a single file, converting it to all requested output formats.
    /// </summary>
    private async Task ProcessFileMultiFormatParallelAsync(
        ParallelFileWorkItem item,
        OutputMode mode,
        SemaphoreSlim semaphore,
        ConversionResult result, object resultLock,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken, bool preserveMetadata = false)
    {
        // Waiting happens before the try block: if cancellation fires here, no slot was taken, and
        // the finally block that releases one never runs.
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Must be assigned BEFORE the try block — catch/finally may reference it.
        int threadIndex = Interlocked.Increment(ref _threadIndexCounter) % 4;
        // Failed is the default outcome, so an exception or cancellation before assignment reports
        // this file as failed. The thread index is an atomic increment mod 4, giving slots 1, 2,
        // 3, 0 in turn.
        var progressOutcome = ConversionProgressOutcome.Failed;
        var file = item.File;
        string inputPath = item.InputPath;
        long sourceBytes = item.SourceBytes;
        // Counts job completions already sent to the tracker, so the finally block tops up only
        // the rest.
        int jobsReported = 0;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The tracker slot is claimed here and released in the finally block by CompleteFile.
            progressTracker.StartFile(threadIndex, file.FullPath, item.FormatJobs.Count);

            progress?.Report(progressTracker.GetProgress());

            LogDebug($"[Thread {threadIndex}] Converting: {file.FullPath} ({item.FormatJobs.Count} format(s))");

            // Archive-extracted file can have vanished between scan and conversion.
            if (file.IsFromArchive && !File.Exists(inputPath))
            {
                // Every format job of this file fails with the same message, naming the source
                // archive.
                string msg = $"Extracted file is missing. Try scanning the source folder again, or confirm the archive \"{Path.GetFileName(file.SourceArchivePath)}\" is still available.";
                // The lock covers both the result entries and the log calls for all jobs.
                lock (resultLock)
                {
                    foreach (var job in item.FormatJobs)
                    {
                        result.FailedFiles.Add(CreateFailed(file, job.OutputPath,
                            msg, job.EffectiveFormat));
                        LogConversion(file.FullPath, job.OutputPath, job.Format, false, msg);
                    }
                }

                // One failed completion is reported per job, so jobsReported reaches the job count
                // and the finally top-up does nothing.
                foreach (var _ in item.FormatJobs)
                {
                    progressTracker.CompleteJobs(1, ConversionProgressOutcome.Failed);
                    jobsReported++;
                    progressTracker.ReportFileFormatProgress(jobsReported, item.FormatJobs.Count);
                    progress?.Report(progressTracker.GetProgress());
                }

                progressOutcome = ConversionProgressOutcome.Failed;
                // Returning still runs the finally block, which completes the file and releases
                // the semaphore.
                return;
            }

            // Ensure an output directory exists (dedup lock guards concurrent Directory.CreateDirectory)
            string? outputDir = Path.GetDirectoryName(item.FormatJobs[0].OutputPath);
            // Only the first job's output directory is created here. The second check inside the
            // lock keeps two tasks from both creating the same directory.
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            {
                lock (resultLock)
                {
                    if (!Directory.Exists(outputDir))
                        Directory.CreateDirectory(outputDir);
                }
            }

            // Convert to each requested format.
            var (anySuccess, anyFailure, jobsReported2) = await ConvertFileFormatsParallelWorkerAsync(
                file, inputPath, item.FormatJobs, mode,
                result, resultLock, preserveMetadata,
                progressTracker, progress, cancellationToken).ConfigureAwait(false);

            // The worker's count replaces the local one, so the finally block tops up only jobs
            // the worker did not report.
            jobsReported = jobsReported2;

            // Any success makes the file a success, even with other failures. Example: with 3
            // jobs, 1 ok and 2 failed, the outcome is Success. With no success, it is Failed.
            progressOutcome = anyFailure && !anySuccess
                ? ConversionProgressOutcome.Failed
                : anySuccess
                    ? ConversionProgressOutcome.Success
                    : ConversionProgressOutcome.Failed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, but the finally block still reports the owed jobs as
            // Failed and releases the semaphore.
            throw;
        }
        catch (Exception ex)
        {
            lock (resultLock)
            {
                foreach (var job in item.FormatJobs)
                {
                    // Any other exception records every format job of this file as failed, with
                    // the exception message.
                    result.FailedFiles.Add(CreateFailed(file, job.OutputPath, ex.Message, job.EffectiveFormat));
                    LogConversion(file.FullPath, job.OutputPath, job.Format, false, ex.Message);
                }
            }
            progressOutcome = ConversionProgressOutcome.Failed;
        }
        finally
        {
            // Any format jobs that did not report completion (cancellation
            // or exception before the per-job loop ran) still owe their slice.
            while (jobsReported < item.FormatJobs.Count)
            {
                // Each owed job is reported with the file's overall outcome.
                progressTracker.CompleteJobs(1, progressOutcome);
                jobsReported++;
                progressTracker.ReportFileFormatProgress(jobsReported, item.FormatJobs.Count);
            }

            progressTracker.CompleteFile(threadIndex, file.FullPath, sourceBytes,
                progressOutcome, countedAsFileDone: true);
            progress?.Report(progressTracker.GetProgress());
            // The release comes last in the finally block, so a slot is freed however the method
            // exits.
            semaphore.Release();
        }
    }

    /// <summary>
    /// Converts one source file to each requested format in turn. Ami Pro family
    /// sources are parsed once and fanned out to all formats.
    /// </summary>
    private async Task<(bool anySuccess, bool anyFailure, int jobsReported)> ConvertFileFormatsParallelWorkerAsync(
        WpdFileInfo file,
        string inputPath,
        List<ParallelFormatJob> formatJobs,
        OutputMode mode,
        ConversionResult result, object resultLock,
        bool preserveMetadata,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Native Ami Pro family: one parse fans out across every format writer.
        if (SamnaWordConverter.SniffIsSamnaWord(inputPath) || SamConverter.SniffIsSam(inputPath) ? true : IsAmiProFamilyExtension(inputPath))
        {
            // Native sources are handed off entirely, and that path's success flags and job count
            // are returned.
            return await ConvertAmiProFormatsAsync(
                file, inputPath, formatJobs, mode, result, resultLock,
                preserveMetadata, progressTracker, progress, cancellationToken).ConfigureAwait(false);
        }

        bool anySuccess = false;
        bool anyFailure = false;
        int jobsReported = 0;

        // Formats of one file convert one after another; parallelism comes only from running
        // several files at once.
        foreach (var job in formatJobs)
        {
            // Checked before each format, so a cancel stops the remaining formats of this file.
            cancellationToken.ThrowIfCancellationRequested();

            var (ok, errorMessage, written) =
                await ConvertFileAsyncWithError(inputPath, job.OutputPath, job.Format,
                    cancellationToken, stage: "single").ConfigureAwait(false);

            if (ok)
            {
                // Metadata is copied only when the conversion wrote exactly one file; outputs
                // split over several files get none.
                if (preserveMetadata && written.Count == 1)
                {
                    try
                    {
                        var md = WpdMetadataExtractor.Extract(file.FullPath);
                        WpdMetadataExtractor.PreserveMetadata(md, written[0]);
                    }
                    catch
                    {
                        /* metadata is best-effort */
                    }
                }

                // All written paths are recorded as successes for this job's requested format.
                RecordConversionSuccesses(file, written, job.Format, result, resultLock, mode, progressTracker);

                anySuccess = true;
                progressTracker.CompleteJobs(1, ConversionProgressOutcome.Success);
            }
            else
            {
                // Falls back to a fixed message when the converter gives no error text.
                string errMsg = errorMessage ?? "Conversion failed (unknown error)";
                lock (resultLock)
                {
                    result.FailedFiles.Add(CreateFailed(file, job.OutputPath, errMsg, job.EffectiveFormat));
                }

                LogConversion(file.FullPath, job.OutputPath, job.Format, false, errMsg);
                anyFailure = true;
                progressTracker.CompleteJobs(1, ConversionProgressOutcome.Failed);
            }

            // Each job counts once, success or failure, and progress is reported after every
            // format.
            jobsReported++;
            progressTracker.ReportFileFormatProgress(jobsReported, formatJobs.Count);
            progress?.Report(progressTracker.GetProgress());
        }

        return (anySuccess, anyFailure, jobsReported);
    }

    /// <summary>
    /// Parses an Ami Pro family source once and fans out to every requested format.
    /// </summary>
    private async Task<(bool anySuccess, bool anyFailure, int jobsReported)> ConvertAmiProFormatsAsync(
        WpdFileInfo file,
        string inputPath,
        List<ParallelFormatJob> formatJobs,
        OutputMode mode,
        ConversionResult result, object resultLock,
        bool preserveMetadata,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The embedded-graphics and PDF-renderer settings come from this service's properties.
        var samOptions = new SamConvertOptions
        {
            IncludeEmbeddedGraphics = SamIncludeEmbeddedGraphics,
            PdfRenderer = PdfRenderer
        };

        // Requests carry the requested format, not the effective one, paired with the claimed
        // output path.
        var requests = formatJobs.Select(j => (j.Format, j.OutputPath)).ToList();
        LogDebug($"ConvertAmiProFormatsAsync: single-parse fan-out for {Path.GetFileName(inputPath)} → " +
                 string.Join(", ", formatJobs.Select(j => j.Format)));

        // DebugLog is a static member on SamConverter, so it is set to this service's logger for
        // the call and put back in the finally block.
        var previousDebugLog = SamConverter.DebugLog;
        SamConverter.DebugLog = LogDebug;
        try
        {
            // This counter is captured by both callbacks and later handed to
            // FinishAmiProFormatsAsync, so the jobs they report are not counted twice.
            int jobsReported = 0;
            // A SAMNA sniff selects the SAMNA converter; a SAM sniff or a .sam/.sm extension falls
            // through to SamConverter.
            SamMultiConvertResult many = SamnaWordConverter.SniffIsSamnaWord(inputPath)
                ? await SamnaWordConverter.ConvertManyAsync(
                        inputPath,
                        requests,
                        samOptions,
                        cancellationToken,
                        onJobProgress: (completed, _) =>
                        {
                            // Reports one success for each job finished since the last callback.
                            // Example: completed values 1 then 3 add one completion and then two,
                            // leaving jobsReported at 3.
                            for (int i = jobsReported; i < completed; i++)
                            {
                                progressTracker.CompleteJobs(1, ConversionProgressOutcome.Success);
                                jobsReported++;
                                progressTracker.ReportFileFormatProgress(jobsReported, formatJobs.Count);
                                progress?.Report(progressTracker.GetProgress());
                            }
                        })
                    .ConfigureAwait(false)
                : await SamConverter.ConvertManyAsync(
                        inputPath,
                        requests,
                        samOptions,
                        cancellationToken,
                        onJobProgress: (completed, _) =>
                        {
                            // Same catch-up loop as the SAMNA callback, sharing the same captured
                            // counter.
                            for (int i = jobsReported; i < completed; i++)
                            {
                                progressTracker.CompleteJobs(1, ConversionProgressOutcome.Success);
                                jobsReported++;
                                progressTracker.ReportFileFormatProgress(jobsReported, formatJobs.Count);
                                progress?.Report(progressTracker.GetProgress());
                            }
                        })
                    .ConfigureAwait(false);

            // Only logging happens here; results are recorded in FinishAmiProFormatsAsync.
            if (!many.Success)
            {
                LogDebug("ConvertAmiProFormatsAsync: FAILED " + Path.GetFileName(inputPath) + " — " +
                         (many.Error ?? "unknown error"));
            }
            else
            {
                LogDebug($"ConvertAmiProFormatsAsync: OK {Path.GetFileName(inputPath)} — " +
                         $"wrote {many.Written.Count}/{formatJobs.Count} format(s): " +
                         string.Join(", ", many.Written.Select(w => w.Item1)));
            }

            // The count already reported by the callbacks is passed on, so the finish step
            // continues from it.
            return await FinishAmiProFormatsAsync(
                    file, inputPath, formatJobs, mode, result, resultLock,
                    preserveMetadata, progressTracker, progress, many, jobsReported, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            SamConverter.DebugLog = previousDebugLog;
        }
    }

    private async Task<(bool anySuccess, bool anyFailure, int jobsReported)> FinishAmiProFormatsAsync(
        WpdFileInfo file,
        string inputPath,
        List<ParallelFormatJob> formatJobs,
        OutputMode mode,
        ConversionResult result, object resultLock,
        bool preserveMetadata,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        SamMultiConvertResult many,
        int jobsReported,
        CancellationToken cancellationToken)
    {
        // When the whole native conversion failed, every format job is recorded as failed with one
        // message.
        if (!many.Success)
        {
            string errMsg = many.Error ?? "Conversion failed (unknown error)";
            lock (resultLock)
            {
                foreach (var job in formatJobs)
                {
                    result.FailedFiles.Add(CreateFailed(file, job.OutputPath, errMsg, job.EffectiveFormat));
                    LogConversion(file.FullPath, job.OutputPath, job.Format, false, errMsg);
                }
            }

            // Only jobs the callbacks did not already report are completed here, as failures.
            while (jobsReported < formatJobs.Count)
            {
                progressTracker.CompleteJobs(1, ConversionProgressOutcome.Failed);
                jobsReported++;
                progressTracker.ReportFileFormatProgress(jobsReported, formatJobs.Count);
                progress?.Report(progressTracker.GetProgress());
            }

            return (false, true, jobsReported);
        }

        bool anySuccess = false;
        bool anyFailure = false;

        // Formats the native writer produced, used below to find jobs left without output.
        var writtenFormats = new HashSet<OutputFormat>(many.Written.Select(w => w.Item1));
        foreach (var (format, path) in many.Written)
        {
            // Metadata is extracted from the source again for each written output, and any failure
            // is ignored.
            if (preserveMetadata)
            {
                try
                {
                    var md = WpdMetadataExtractor.Extract(file.FullPath);
                    WpdMetadataExtractor.PreserveMetadata(md, path);
                }
                catch
                {
                    /* metadata is best-effort */
                }
            }

            // Each written path is recorded as its own success, and its size goes to the format's
            // chart slice.
            RecordConversionSuccesses(file, new[] { path }, format, result, resultLock, mode, progressTracker);
            RecordFormatOutputSizes(progressTracker, format, new[] { path });
            anySuccess = true;
        }

        // Tops up success completions the callbacks did not send, capped at the job count.
        // Example: 3 jobs, 1 reported, 2 written adds one more, so jobsReported becomes 2.
        int successJobs = Math.Min(many.Written.Count, formatJobs.Count);
        while (jobsReported < successJobs)
        {
            progressTracker.CompleteJobs(1, ConversionProgressOutcome.Success);
            jobsReported++;
            progressTracker.ReportFileFormatProgress(jobsReported, formatJobs.Count);
            progress?.Report(progressTracker.GetProgress());
        }

        // EPUB is finished here only when the native result asks for an office export from its
        // intermediate DOCX.
        int epubIdx = formatJobs.FindIndex(j => j.Format == OutputFormat.Epub);
        if (epubIdx >= 0 && many.EpubNeedsOfficeExport)
        {
            var epubJob = formatJobs[epubIdx];
            string? docx = many.EpubSourceDocxPath;
            // Without a usable intermediate DOCX, the EPUB job is recorded as failed.
            if (string.IsNullOrEmpty(docx) || !File.Exists(docx))
            {
                string errMsg = "EPUB export could not find the intermediate DOCX from the native SAM convert.";
                lock (resultLock)
                    result.FailedFiles.Add(CreateFailed(file, epubJob.OutputPath, errMsg, epubJob.EffectiveFormat));
                LogConversion(file.FullPath, epubJob.OutputPath, OutputFormat.Epub, false, errMsg);
                anyFailure = true;
                progressTracker.CompleteJobs(1, ConversionProgressOutcome.Failed);
            }
            else
            {
                try
                {
                    // The intermediate DOCX, not the original source, is converted to the EPUB
                    // job's output path.
                    var (ok, errorMessage, written) = await ConvertFileAsyncWithError(
                        docx, epubJob.OutputPath, OutputFormat.Epub, cancellationToken,
                        stage: "single").ConfigureAwait(false);

                    if (ok)
                    {
                        // If the converter reports no paths, the planned output path is recorded
                        // instead.
                        var epubPaths = written.Count > 0
                            ? written
                            : new[] { epubJob.OutputPath };
                        RecordConversionSuccesses(file, epubPaths, OutputFormat.Epub, result, resultLock, mode, progressTracker);
                        RecordFormatOutputSizes(progressTracker, OutputFormat.Epub, epubPaths);
                        anySuccess = true;
                        progressTracker.CompleteJobs(1, ConversionProgressOutcome.Success);
                    }
                    else
                    {
                        string errMsg = errorMessage ?? "EPUB export failed";
                        lock (resultLock)
                            result.FailedFiles.Add(CreateFailed(file, epubJob.OutputPath, errMsg, epubJob.EffectiveFormat));
                        LogConversion(file.FullPath, epubJob.OutputPath, OutputFormat.Epub, false, errMsg);
                        anyFailure = true;
                        progressTracker.CompleteJobs(1, ConversionProgressOutcome.Failed);
                    }
                }
                finally
                {
                    // The temporary DOCX is deleted whether or not the EPUB export worked.
                    TryDeleteTempFile(many.TempDocxOwnedByCaller);
                }
            }

            // The EPUB job is counted once here, whichever branch ran.
            jobsReported++;
            progressTracker.ReportFileFormatProgress(jobsReported, formatJobs.Count);
            progress?.Report(progressTracker.GetProgress());
        }
        else if (many.TempDocxOwnedByCaller != null)
        {
            // The temporary DOCX is still deleted when no EPUB export was needed.
            TryDeleteTempFile(many.TempDocxOwnedByCaller);
        }

        // EPUB is skipped because it was handled above. A job counts as produced if its requested
        // format, effective format or output path (ignoring case) appears among the written
        // outputs.
        foreach (var job in formatJobs)
        {
            if (job.Format == OutputFormat.Epub)
                continue;
            if (writtenFormats.Contains(job.Format) || writtenFormats.Contains(job.EffectiveFormat)
                || many.Written.Any(w => string.Equals(w.Item2, job.OutputPath, StringComparison.OrdinalIgnoreCase)))
                continue;

            string errMsg = "Native SAM writer did not produce this format.";
            lock (resultLock)
                result.FailedFiles.Add(CreateFailed(file, job.OutputPath, errMsg, job.EffectiveFormat));
            LogConversion(file.FullPath, job.OutputPath, job.Format, false, errMsg);
            anyFailure = true;
            progressTracker.CompleteJobs(1, ConversionProgressOutcome.Failed);
            // Each missing output adds one failed completion and a progress report.
            jobsReported++;
            progressTracker.ReportFileFormatProgress(jobsReported, formatJobs.Count);
            progress?.Report(progressTracker.GetProgress());
        }

        return (anySuccess, anyFailure, jobsReported);
    }

    /// <summary>
    /// Attributes bytes on disk to their chart slice.
    /// </summary>
    private static void RecordFormatOutputSizes(
        ParallelProgressTracker progressTracker,
        OutputFormat format,
        IReadOnlyList<string> outputPaths)
    {
        // The label matches the slice labels that SetOutputFormats registered from the same
        // formats.
        string label = format.GetChartLabel();
        foreach (var path in outputPaths)
        {
            // The size stays 0 when the file is missing or cannot be read, and zero sizes are not
            // recorded.
            long size = 0;
            try
            {
                if (File.Exists(path))
                    size = new FileInfo(path).Length;
            }
            catch
            {
                /* best-effort */
            }

            if (size > 0)
                progressTracker.RecordFormatOutputBytes(label, size, path);
        }
    }

    /// <summary>
    /// True when <paramref name="path"/> has an Ami Pro family extension (.sam, .sm).
    /// </summary>
    private static bool IsAmiProFamilyExtension(string path)
    {
        // The extension includes its dot and is compared ignoring case, so ".SAM" matches; any
        // other extension, or none, returns false.
        string ext = Path.GetExtension(path);
        return ext.Equals(".sam", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".sm", StringComparison.OrdinalIgnoreCase);
    }
}
