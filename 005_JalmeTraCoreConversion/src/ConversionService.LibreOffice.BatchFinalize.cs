/*
 * Finishes one LibreOffice batch chunk. It runs the chunk as a batch up to two times, converts
 * whatever the batch left behind one file at a time, then closes progress for the files the batch
 * itself handled. Results and failures go into the shared ConversionResult under resultLock,
 * because several chunks can run at once. Files the batch converted are reported to the progress
 * tracker only after the fallback pass ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeTra.Core.Conversion;

public partial class ConversionService
{
    private async Task ProcessLibreOfficeChunkParallelAsync(
        List<LibreOfficeBatchItem> chunk,
        OutputFormat format,
        OutputMode mode,
        ConversionResult result,
        object resultLock,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken,
        bool preserveMetadata,
        ConversionTimingLog timing,
        int? jobsPerCompletion = null)
    {
        if (chunk.Count == 0)
        {
            return;
        }

        // Works on a copy so the caller's chunk stays intact; the full chunk is needed at the end
        // to tell batch-handled items from leftovers.
        var remaining = new List<LibreOfficeBatchItem>(chunk);
        var chunkAttempt = 0;
        // Attempt 1 runs with allowProfileResetRetry true. If it asks for a retry and items
        // remain, attempt 2 runs with it false. After that chunkAttempt is 2, so the loop stops
        // whatever the result.
        while (remaining.Count > 0 && chunkAttempt < 2)
        {
            chunkAttempt++;
            cancellationToken.ThrowIfCancellationRequested();
            var retry = await TryRunLibreOfficeChunkOnceAsync(
                remaining, format, mode, result, resultLock, progressTracker, progress,
                cancellationToken, preserveMetadata, timing, allowProfileResetRetry: chunkAttempt < 2).ConfigureAwait(false);

            // Takes the attempt's leftover list even when no retry is asked, so those items fall
            // through to the per-file pass below.
            remaining = retry.Remaining;
            if (!retry.RetryChunk)
            {
                break;
            }

            LogDebug($"[LO chunk] retrying {remaining.Count} file(s) on a fresh job dir (attempt {chunkAttempt + 1})");
        }

        // Leftover items are converted singly and in sequence, all on progress slot 0.
        foreach (var item in remaining)
        {
                cancellationToken.ThrowIfCancellationRequested();

                BeginProgressFile(progressTracker, progress, 0, item.File.RelativePath);

                // Stays Failed unless the conversion succeeds, so the finally block reports Failed
                // on errors and on cancellation.
                var fallbackOutcome = ConversionProgressOutcome.Failed;
                try
                {
                    var (fileSuccess, fileError, fileCreatedPaths) =
                        await WithProgressHeartbeatAsync(
                            ct => ConvertFileAsyncWithError(item.InputPath, item.OutputPath, format, ct, stage: "fallback"),
                            progressTracker,
                            progress,
                            cancellationToken).ConfigureAwait(false);

                    if (fileSuccess)
                    {
                        // Metadata is copied only when exactly one output file was made. Any
                        // failure there is ignored, and the file still counts as a success.
                        if (preserveMetadata && fileCreatedPaths.Count == 1)
                        {
                            try
                            {
                                var meta = Metadata.WpdMetadataExtractor.Extract(item.File.FullPath);
                                Metadata.WpdMetadataExtractor.PreserveMetadata(meta, fileCreatedPaths[0]);
                            }
                            catch { }
                        }

                        RecordConversionSuccesses(item.File, fileCreatedPaths, format, result, resultLock, mode, progressTracker);
                        fallbackOutcome = ConversionProgressOutcome.Success;
                    }
                    else
                    {
                        // A null error text gets a generic message so the failure entry always
                        // carries one.
                        var failMessage = fileError ?? "Conversion failed (unknown error)";
                        lock (resultLock)
                        {
                            result.FailedFiles.Add(CreateFailed(item.File, item.OutputPath, failMessage, item.EffectiveFormat));
                        }

                        LogConversion(item.File.FullPath, item.OutputPath, format, false, failMessage);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than recorded as a failure; the finally
                    // block still closes this file's progress.
                    throw;
                }
                catch (Exception ex)
                {
                    lock (resultLock)
                    {
                        result.FailedFiles.Add(CreateFailed(item.File, item.OutputPath, ex.Message, item.EffectiveFormat));
                    }

                    LogConversion(item.File.FullPath, item.OutputPath, format, false, ex.Message);
                    // In the fallback pass, only the exception path writes a timing record.
                    timing.WriteFile("fallback", item.Key.Family, item.Key.ConvertToToken, 1, -1, 0, 0, 0, false, ex.Message, item.InputPath);
                }
                finally
                {
                    FinishProgressFile(progressTracker, progress, 0, item.File.FullPath, item.SourceBytes, fallbackOutcome, jobsPerCompletion);
                }
        }

        // Items the batch handled are closed on slot -1 with a Success outcome. This runs only if
        // the fallback loop ended without throwing.
        foreach (var item in chunk.Where(c => !remaining.Contains(c)))
        {
            FinishProgressFile(progressTracker, progress, -1, item.File.FullPath, item.SourceBytes, ConversionProgressOutcome.Success, jobsPerCompletion);
        }
    }
}
