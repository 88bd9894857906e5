using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalmeTra.Core.Conversion;

public partial class ConversionService
{
    /// <summary>
    /// One attempt at a LibreOffice batch chunk. Returns which items still need to be retried.
    /// </summary>
    private async Task<LibreOfficeChunkAttemptResult> TryRunLibreOfficeChunkOnceAsync(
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
        bool allowProfileResetRetry)
    {
        // Works OLE recovery jobs collected during the chunk run are processed after it finishes.
        var deferredOleRecovery = new List<WorksOleRecoveryJob>();
        // The core attempt fills deferredOleRecovery instead of running recovery inline.
        var retry = await TryRunLibreOfficeChunkCoreAsync(
            chunk, format, mode, result, resultLock, progressTracker, progress, cancellationToken,
            preserveMetadata, timing, allowProfileResetRetry, deferredOleRecovery).ConfigureAwait(false);

        // Recovery runs sequentially after the attempt and does not change the returned Remaining
        // list. An exception here escapes the whole attempt.
        foreach (var job in deferredOleRecovery)
        {
            LogDebug("OLE recovery (chunk): rebuilding " + Path.GetFileName(job.OutputPath) + " via patched DOCX");
            await ConvertWorksWithOleRecoveryAsync(job.InputPath, job.OutputPath, job.Format, cancellationToken).ConfigureAwait(false);
        }

        return retry;
    }
}
