/*
 * Converts one chunk of files that share a LibreOffice batch key inside a single rented
 * LibreOffice profile, moves each produced file to its output path, and reports which files still
 * need single-file conversion. TryRunLibreOfficeChunkCoreAsync rents a lease, stages the inputs
 * into the lease's work directory, calls ConvertChunkWithPostProcessingAsync, then finalizes each
 * output in place. That helper sends spreadsheet PDF through an XLSX hop and WPD documents through
 * an ODT hop with layout repairs, merging the separate soffice runs with CombineInvokeResults.
 * Every soffice call is wrapped in WithProgressHeartbeatAsync so progress keeps moving while
 * LibreOffice runs. Works word-processor inputs get OLE image recovery either at once (DOCX) or
 * through a deferred list that ConvertWorksWithOleRecoveryAsync can rebuild from.
 */
using System.Diagnostics;
using JalmeTra.Core.Metadata;

namespace JalmeTra.Core.Conversion;

public partial class ConversionService
{
    /// <summary>
    /// Also reused as the cap on blank-verso re-export passes in
    /// ReexportAfterHardPageVersoBlanksAsync.
    /// </summary>
    public const int LibreOfficeBatchChunkSize = 12;

    /// <summary>Returns files that still need single-file LibreOffice conversion.</summary>
    private async Task<LibreOfficeChunkAttemptResult> TryRunLibreOfficeChunkCoreAsync(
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
        bool allowProfileResetRetry,
        List<WorksOleRecoveryJob> deferredOleRecovery)
    {
        var pool = EnsureProfilePool();
        // Stays null if renting throws, which is why the catch and finally blocks use
        // null-conditional access and log worker -1.
        LibreOfficeProfileLease? lease = null;
        var wall = Stopwatch.StartNew();
        // Both timers start at zero, so failure records written before staging or soffice finish
        // report 0 for that stage.
        long stageMs = 0;
        long sofficeMs = 0;
        var key = chunk[0].Key;
        // Starts as the whole chunk, so any early return or exception hands every file to the
        // per-file fallback; it is narrowed only after the finalize loop.
        var remaining = new List<LibreOfficeBatchItem>(chunk);

        try
        {
            lease = await pool.RentAsync(cancellationToken).ConfigureAwait(false);
            LogDebug($"[LO chunk] worker {lease.WorkerId}: {chunk.Count} file(s), token={key.ConvertToToken}, job={lease.WorkDir}");
            // Paired with EndLibreOfficeChunk in the finally block, which runs only when a lease
            // was obtained.
            progressTracker.BeginLibreOfficeChunk(
                lease.WorkerId,
                chunk.Select(c => c.InputPath).ToList());
            progress?.Report(progressTracker.GetProgress());

            var sw = Stopwatch.StartNew();
            // Indexed in step with chunk: the finalize loop reads stagedNames[i] for chunk[i]. The
            // list is also passed to MakeStagedFileName so it can detect stems already taken.
            var stagedNames = new List<string>(chunk.Count);
            try
            {
                for (var i = 0; i < chunk.Count; i++)
                {
                    var item = chunk[i];
                    // Staged names keep the input's own stem, in a folder named from the chunk
                    // index; a stem that two inputs share is staged under the index instead.
                    var stagedName = LibreOfficeBatchPlanner.MakeStagedFileName(i, item.InputPath, item.StagingExtension, stagedNames);
                    var stagedPath = Path.Combine(lease.WorkDir, stagedName);
                    LibreOfficeJobStaging.StageWithRetry(item.InputPath, stagedPath, LogDebug);
                    // Companion files are staged under the same stem as the main file, so
                    // LibreOffice finds them beside the staged input.
                    SpreadsheetCompanionFiles.StageFormattingCompanions(
                        item.InputPath,
                        Path.GetFileNameWithoutExtension(stagedName),
                        Path.GetDirectoryName(stagedPath)!,
                        LogDebug);
                    // Added only after staging succeeds, so the list never names a file that was
                    // not staged.
                    stagedNames.Add(stagedName);
                }
            }
            catch (Exception ex)
            {
                stageMs = sw.ElapsedMilliseconds;
                // Sharing violations get their own reason prefix so they can be told apart from
                // other staging errors in the timing log.
                var reason = LibreOfficeJobStaging.IsSharingViolation(ex)
                    ? $"access_denied:{ex.Message}"
                    : $"stage_failed:{ex.Message}";
                LogDebug($"[LO chunk] worker {lease.WorkerId}: stage failed — {reason}");
                // A failed stage may leave partial files in the work directory, so the lease is
                // marked for reset before it goes back to the pool.
                lease.RequestReset();
                foreach (var item in chunk)
                {
                    timing.WriteFile("chunk", key.Family, key.ConvertToToken, chunk.Count, lease.WorkerId, wall.ElapsedMilliseconds, 0, stageMs,
                        false, reason, item.InputPath);
                }

                // Unlike the timeout and start-error paths, this one lets the caller retry with a
                // reset profile when allowed.
                return new LibreOfficeChunkAttemptResult(remaining, allowProfileResetRetry);
            }

            stageMs = sw.ElapsedMilliseconds;

            var invoke = await ConvertChunkWithPostProcessingAsync(
                    lease, key, chunk, stagedNames,
                    progressTracker, progress, cancellationToken)
                .ConfigureAwait(false);
            sofficeMs = invoke.SofficeMs;

            // A timeout fails the whole chunk, even if some outputs were written, and disables the
            // profile-reset retry.
            if (invoke.TimedOut)
            {
                lease.RequestReset();
                LogDebug($"[LO chunk] worker {lease.WorkerId}: timed out — falling back to per-file");
                foreach (var item in chunk)
                {
                    timing.WriteFile("chunk", key.Family, key.ConvertToToken, chunk.Count, lease.WorkerId, wall.ElapsedMilliseconds,
                        sofficeMs, stageMs, false, "timeout", item.InputPath);
                }

                return new LibreOfficeChunkAttemptResult(remaining, false);
            }

            if (!string.IsNullOrEmpty(invoke.StartError))
            {
                lease.RequestReset();
                foreach (var item in chunk)
                {
                    timing.WriteFile("chunk", key.Family, key.ConvertToToken, chunk.Count, lease.WorkerId, wall.ElapsedMilliseconds,
                        sofficeMs, stageMs, false, $"start_failed:{invoke.StartError}", item.InputPath);
                }

                return new LibreOfficeChunkAttemptResult(remaining, false);
            }

            // Items whose output was found and finalized; anything not in this list is returned
            // for fallback.
            var succeeded = new List<LibreOfficeBatchItem>();
            for (var i = 0; i < chunk.Count; i++)
            {
                var item = chunk[i];
                // Only the file stem is kept, so the output is looked up directly in WorkDir even
                // when the staged name includes a subfolder.
                var stem = Path.GetFileNameWithoutExtension(stagedNames[i]);
                // A Markdown target in the Spreadsheet family is produced by LibreOffice as CSV
                // and converted afterwards. For example, a Markdown item named a.xls is expected
                // at a.csv. Every other item uses its own format's extension.
                var ext = item.EffectiveFormat == OutputFormat.Markdown
                          && key.Family == OutputFamily.Spreadsheet
                    ? OutputFormatExtensions.GetExtension(OutputFormat.Csv)
                    : OutputFormatExtensions.GetExtension(item.EffectiveFormat);
                var producedPath = Path.Combine(lease.WorkDir, stem + ext);
                // A missing output is not an error here; the item simply stays out of succeeded
                // and is later logged as missing_output.
                if (!File.Exists(producedPath))
                {
                    continue;
                }

                try
                {
                    // Does nothing unless the family is Spreadsheet and the file is .xlsx.
                    TryApplySpreadsheetValuePostProcess(producedPath, key.Family);
                    if (item.EffectiveFormat == OutputFormat.Markdown
                        && key.Family == OutputFamily.Spreadsheet)
                    {
                        // If the CSV cannot be turned into Markdown, the item is left unsucceeded
                        // and the CSV is left in the work directory.
                        if (!CsvToMarkdownConverter.TryConvertFile(producedPath, item.OutputPath, out _))
                        {
                            continue;
                        }

                        try { File.Delete(producedPath); } catch { /* best effort */ }
                    }
                    else if (string.Equals(ext, ".html", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(ext, ".htm", StringComparison.OrdinalIgnoreCase))
                    {
                        // HTML output goes through HtmlExportMedia, which writes the result to
                        // item.OutputPath; the intermediate file in WorkDir is then removed.
                        HtmlExportMedia.FinalizeHtmlWithMedia(producedPath, item.OutputPath, LogDebug);
                        try { File.Delete(producedPath); } catch { /* best effort */ }
                    }
                    else
                    {
                        var dir = Path.GetDirectoryName(item.OutputPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);
                        // Any existing output is deleted first because File.Move without overwrite
                        // throws when the destination exists.
                        if (File.Exists(item.OutputPath))
                            File.Delete(item.OutputPath);
                        File.Move(producedPath, item.OutputPath);
                    }

                    // Runs only once the output sits at its final path, since DOCX recovery
                    // patches item.OutputPath directly.
                    QueueOrApplyWorksOleRecovery(item, key.Family, deferredOleRecovery);

                    if (preserveMetadata)
                    {
                        try
                        {
                            // Metadata is read from the original source file, not the staged copy.
                            // Any failure is ignored and the conversion still counts.
                            var meta = WpdMetadataExtractor.Extract(item.File.FullPath);
                            WpdMetadataExtractor.PreserveMetadata(meta, item.OutputPath);
                        }
                        catch
                        {
                            /* best effort */
                        }
                    }

                    RecordConversionSuccesses(item.File, new[] { item.OutputPath }, format, result, resultLock, mode, progressTracker);
                    succeeded.Add(item);
                    timing.WriteFile("chunk", key.Family, key.ConvertToToken, chunk.Count, lease.WorkerId, wall.ElapsedMilliseconds,
                        sofficeMs, stageMs, true, null, item.InputPath);
                }
                catch (Exception ex)
                {
                    LogDebug($"[LO chunk] failed to finalize {item.InputPath}: {ex.Message}");
                    timing.WriteFile("chunk", key.Family, key.ConvertToToken, chunk.Count, lease.WorkerId, wall.ElapsedMilliseconds,
                        sofficeMs, stageMs, false, $"finalize_failed:{ex.Message}", item.InputPath);
                }
            }

            // Uses List.Contains, so items are matched by the batch item type's equality.
            remaining = chunk.Where(c => !succeeded.Contains(c)).ToList();
            if (remaining.Count > 0)
            {
                LogDebug($"[LO chunk] worker {lease.WorkerId}: {succeeded.Count} ok, {remaining.Count} need fallback");
                // A partial success with exit code 0 keeps the profile; a non-zero exit or zero
                // successes marks it for reset.
                if (invoke.ExitCode != 0 || succeeded.Count == 0)
                {
                    lease.RequestReset();
                }

                foreach (var item in remaining)
                {
                    timing.WriteFile("chunk", key.Family, key.ConvertToToken, chunk.Count, lease.WorkerId,
                        wall.ElapsedMilliseconds, sofficeMs, stageMs, false, "missing_output", item.InputPath);
                }
            }
            else
            {
                LogDebug($"[LO chunk] worker {lease.WorkerId}: all {chunk.Count} succeeded");
            }

            return new LibreOfficeChunkAttemptResult(remaining, false);
        }
        catch (OperationCanceledException)
        {
            lease?.RequestReset();
            throw;
        }
        catch (Exception ex)
        {
            lease?.RequestReset();
            LogDebug($"[LO chunk] exception: {ex.Message}");
            // remaining is still the whole chunk here unless the exception came after it was
            // recomputed.
            var reason = LibreOfficeJobStaging.IsSharingViolation(ex)
                ? $"access_denied:{ex.Message}"
                : $"chunk_exception:{ex.Message}";
            foreach (var item in chunk)
            {
                timing.WriteFile("chunk", key.Family, key.ConvertToToken, chunk.Count, lease?.WorkerId ?? -1,
                    wall.ElapsedMilliseconds, sofficeMs, stageMs, false, reason, item.InputPath);
            }

            return new LibreOfficeChunkAttemptResult(remaining, allowProfileResetRetry);
        }
        finally
        {
            // Ends the chunk's progress entry before disposal so the tracker never keeps a worker
            // that has returned its lease.
            if (lease is not null)
            {
                progressTracker.EndLibreOfficeChunk(lease.WorkerId);
                progress?.Report(progressTracker.GetProgress());
            }

            lease?.Dispose();
        }
    }

    /// <summary>
    /// Without a progress sink the work just runs. Otherwise a background loop wakes each second,
    /// pulses the active file's progress by a fixed amount and reports, until the work finishes or
    /// the caller cancels. A final report is sent after the heartbeat stops.
    /// </summary>
    private static async Task<T> WithProgressHeartbeatAsync<T>(
        Func<CancellationToken, Task<T>> work,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (progress is null)
        {
            return await work(cancellationToken).ConfigureAwait(false);
        }

        // Linked to the caller's token, so caller cancellation stops the heartbeat as well as the
        // work.
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Started with CancellationToken.None so the task always runs; its own catch absorbs the
        // cancellation that ends the loop.
        var heartbeat = Task.Run(async () =>
        {
            try
            {
                while (!heartbeatCts.IsCancellationRequested)
                {
                    await Task.Delay(1000, heartbeatCts.Token).ConfigureAwait(false);
                    progressTracker.PulseActiveFileProgress(8d);
                    progress.Report(progressTracker.GetProgress());
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when conversion completes.
            }
        }, CancellationToken.None);

        try
        {
            return await work(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The heartbeat is cancelled and awaited before the final report, so no late pulse can
            // arrive after it.
            heartbeatCts.Cancel();
            try { await heartbeat.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected */ }
            progress.Report(progressTracker.GetProgress());
        }
    }

    /// <summary>
    /// Spreadsheet PDF keys take the XLSX hop. Otherwise WPD inputs are split from the rest: if
    /// there are none, one soffice call converts all staged names. If there are some, the non-WPD
    /// files run first and a timeout or start error there ends the chunk before the WPD path is
    /// tried.
    /// </summary>
    private async Task<LibreOfficeInvokeResult> ConvertChunkWithPostProcessingAsync(
        LibreOfficeProfileLease lease,
        LibreOfficeBatchKey key,
        IReadOnlyList<LibreOfficeBatchItem> chunk,
        IReadOnlyList<string> stagedNames,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (IsSpreadsheetPdfKey(key))
        {
            return await ConvertSpreadsheetPdfThroughXlsxAsync(
                    lease, key, stagedNames, progressTracker, progress, cancellationToken)
                .ConfigureAwait(false);
        }

        var wpdNames = new List<string>();
        var otherNames = new List<string>();
        for (var i = 0; i < chunk.Count; i++)
        {
            // WPD detection sniffs the original input content, not its extension, and applies only
            // in the Document family.
            var isWpd = key.Family == OutputFamily.Document
                && JalmeTra.Core.Conversion.Wpd.WpdParser.SniffIsWpd(chunk[i].InputPath);
            (isWpd ? wpdNames : otherNames).Add(stagedNames[i]);
        }

        if (wpdNames.Count == 0)
        {
            return await WithProgressHeartbeatAsync(
                ct => InvokeLibreOfficeConvertAsync(lease, key.ConvertToToken, key.InFilter, stagedNames, ct),
                progressTracker,
                progress,
                cancellationToken).ConfigureAwait(false);
        }

        LibreOfficeInvokeResult? direct = null;
        if (otherNames.Count > 0)
        {
            direct = await WithProgressHeartbeatAsync(
                    ct => InvokeLibreOfficeConvertAsync(lease, key.ConvertToToken, key.InFilter, otherNames, ct),
                    progressTracker,
                    progress,
                    cancellationToken)
                .ConfigureAwait(false);
            if (direct.TimedOut || !string.IsNullOrEmpty(direct.StartError))
            {
                return direct;
            }
        }

        var wpdResult = await ConvertWpdThroughWriterLayoutAsync(
                lease, key, wpdNames, progressTracker, progress, cancellationToken)
            .ConfigureAwait(false);
        // When both groups ran, their results are merged so exit code, timing and output cover
        // both calls.
        return direct is null ? wpdResult : CombineInvokeResults(direct, wpdResult);
    }

    /// <summary>
    /// LibreOffice can mis-break legacy WPD pages; hop through ODT, fix empty carriers, then export.
    /// </summary>
    private async Task<LibreOfficeInvokeResult> ConvertWpdThroughWriterLayoutAsync(
        LibreOfficeProfileLease lease,
        LibreOfficeBatchKey key,
        IReadOnlyList<string> stagedWpdNames,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // When the target is already ODT the first call produces the final files, and there is no
        // second export.
        var hopThroughOdt = !IsOpenDocumentTextToken(key.ConvertToToken);
        var firstToken = hopThroughOdt ? "odt" : key.ConvertToToken;

        var invoke = await WithProgressHeartbeatAsync(
                ct => InvokeLibreOfficeConvertAsync(lease, firstToken, key.InFilter, stagedWpdNames, ct),
                progressTracker,
                progress,
                cancellationToken)
            .ConfigureAwait(false);
        if (invoke.TimedOut || !string.IsNullOrEmpty(invoke.StartError))
        {
            return invoke;
        }

        // Maps each produced ODT name to its staged WPD path, because the later repairs need both
        // files. Lookup is case-insensitive.
        var odtToWpd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var wpdStaged in stagedWpdNames)
        {
            var stem = Path.GetFileNameWithoutExtension(wpdStaged);
            var odtName = stem + ".odt";
            var odtPath = Path.Combine(lease.WorkDir, odtName);
            if (!File.Exists(odtPath))
            {
                continue;
            }

            var wpdPath = Path.Combine(lease.WorkDir, wpdStaged);
            // Runs even when no hop is made, so an ODT target also gets the page-break repairs.
            TryApplyWpdWriterLayoutPostProcess(odtPath, wpdPath);
            odtToWpd[odtName] = wpdPath;
        }

        if (!hopThroughOdt || odtToWpd.Count == 0)
        {
            return invoke;
        }

        var odtNames = odtToWpd.Keys.ToList();
        // No import filter is passed because the inputs are now ODT files rather than the original
        // format.
        var exported = await WithProgressHeartbeatAsync(
                ct => InvokeLibreOfficeConvertAsync(lease, key.ConvertToToken, importFilter: null, odtNames, ct),
                progressTracker,
                progress,
                cancellationToken)
            .ConfigureAwait(false);

        // Only PDF targets get the blank-verso check, because it reads page sides from the
        // exported PDF.
        if (key.ConvertToToken.StartsWith("pdf", StringComparison.OrdinalIgnoreCase)
            && !exported.TimedOut
            && string.IsNullOrEmpty(exported.StartError))
        {
            exported = await ReexportAfterHardPageVersoBlanksAsync(
                    lease,
                    key.ConvertToToken,
                    odtToWpd,
                    exported,
                    progressTracker,
                    progress,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return CombineInvokeResults(invoke, exported);
    }

    /// <summary>
    /// When a hard page ends on a recto, the next source page uses a facing property sequence
    /// and can render on the wrong side. Inserting an empty verso repairs the expected printed
    /// layout while preserving the explicit hard-page break.
    /// </summary>
    private async Task<LibreOfficeInvokeResult> ReexportAfterHardPageVersoBlanksAsync(
        LibreOfficeProfileLease lease,
        string convertToToken,
        IReadOnlyDictionary<string, string> odtToWpd,
        LibreOfficeInvokeResult exported,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        var odtNames = odtToWpd.Keys.ToList();
        const int maxPasses = LibreOfficeBatchChunkSize;
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var changed = false;
            foreach (var (odtName, wpdPath) in odtToWpd)
            {
                var odtPath = Path.Combine(lease.WorkDir, odtName);
                // Assumes the export token writes .pdf beside the ODT with the same stem.
                var pdfPath = Path.Combine(lease.WorkDir, Path.GetFileNameWithoutExtension(odtName) + ".pdf");
                if (!File.Exists(wpdPath) || !File.Exists(pdfPath))
                {
                    continue;
                }

                try
                {
                    if (WpdWriterLayoutPostProcessor.RepairConsecutiveFacingSidesFromPdf(odtPath, pdfPath))
                    {
                        changed = true;
                    }

                    if (WpdWriterLayoutPostProcessor.InsertBlankVersoWhenHardPageEndsOnRecto(
                            odtPath,
                            pdfPath,
                            wpdPath))
                    {
                        changed = true;
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"[WPD layout] Blank verso check skipped for {odtName} ({ex.Message})");
                }
            }

            if (!changed)
            {
                break;
            }

            LogDebug($"[WPD layout] Blank left page before a right-hand hard-page chapter (pass {pass + 1})");
            var reexport = await WithProgressHeartbeatAsync(
                    ct => InvokeLibreOfficeConvertAsync(lease, convertToToken, null, odtNames, ct),
                    progressTracker,
                    progress,
                    cancellationToken)
                .ConfigureAwait(false);
            exported = CombineInvokeResults(exported, reexport);
            if (reexport.TimedOut || !string.IsNullOrEmpty(reexport.StartError))
            {
                break;
            }
        }

        return exported;
    }

    /// <summary>
    /// Converts the staged files to XLSX, runs the spreadsheet value rewrite on each one produced,
    /// then exports those XLSX files to the requested PDF token. If no XLSX file appears, the PDF
    /// step is skipped, and the finalize loop later finds no PDFs and sends the files to fallback.
    /// </summary>
    private async Task<LibreOfficeInvokeResult> ConvertSpreadsheetPdfThroughXlsxAsync(
        LibreOfficeProfileLease lease,
        LibreOfficeBatchKey key,
        IReadOnlyList<string> stagedNames,
        ParallelProgressTracker progressTracker,
        IProgress<ParallelConversionProgress>? progress,
        CancellationToken cancellationToken)
    {
        var xlsxResult = await WithProgressHeartbeatAsync(
                ct => InvokeLibreOfficeConvertAsync(lease, "xlsx", key.InFilter, stagedNames, ct),
                progressTracker,
                progress,
                cancellationToken)
            .ConfigureAwait(false);
        if (xlsxResult.TimedOut || !string.IsNullOrEmpty(xlsxResult.StartError))
        {
            return xlsxResult;
        }

        var xlsxNames = new List<string>(stagedNames.Count);
        foreach (var stagedName in stagedNames)
        {
            var xlsxName = Path.GetFileNameWithoutExtension(stagedName) + ".xlsx";
            var xlsxPath = Path.Combine(lease.WorkDir, xlsxName);
            if (!File.Exists(xlsxPath))
            {
                continue;
            }

            // Normalize workbook state before asking LibreOffice to draw the final PDF pages.
            TryApplySpreadsheetValuePostProcess(xlsxPath, OutputFamily.Spreadsheet);
            xlsxNames.Add(xlsxName);
        }

        if (xlsxNames.Count == 0)
        {
            return xlsxResult;
        }

        var pdfResult = await WithProgressHeartbeatAsync(
                ct => InvokeLibreOfficeConvertAsync(lease, key.ConvertToToken, importFilter: null, xlsxNames, ct),
                progressTracker,
                progress,
                cancellationToken)
            .ConfigureAwait(false);

        return CombineInvokeResults(xlsxResult, pdfResult);
    }

    /// <summary>
    /// A prefix match, so a calc_pdf_Export token with trailing options still takes the XLSX hop.
    /// </summary>
    private static bool IsSpreadsheetPdfKey(LibreOfficeBatchKey key) =>
        key.Family == OutputFamily.Spreadsheet
        && key.ConvertToToken.StartsWith(
            "pdf:calc_pdf_Export",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches "odt" alone or "odt:" with a filter; a token such as "odtx" does not match.
    /// </summary>
    private static bool IsOpenDocumentTextToken(string convertToToken) =>
        convertToToken.Equals("odt", StringComparison.OrdinalIgnoreCase)
        || convertToToken.StartsWith("odt:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-zero exit code from the later call wins, otherwise the earlier one is kept. For
    /// example, first 0 and second 1 gives 1, while first 1 and second 0 gives 1 as well. Timeouts
    /// are OR-ed, soffice times are added, output streams are joined in order, and the later start
    /// error is preferred.
    /// </summary>
    private static LibreOfficeInvokeResult CombineInvokeResults(
        LibreOfficeInvokeResult first,
        LibreOfficeInvokeResult second) =>
        new()
        {
            ExitCode = second.ExitCode != 0 ? second.ExitCode : first.ExitCode,
            TimedOut = first.TimedOut || second.TimedOut,
            SofficeMs = first.SofficeMs + second.SofficeMs,
            Stdout = first.Stdout + second.Stdout,
            Stderr = first.Stderr + second.Stderr,
            StartError = second.StartError ?? first.StartError
        };

    /// <summary>
    /// Applies only to .wps/.wpt inputs that WorksOleImageRecovery accepts. A DOCX output is
    /// patched at once; any other format is added to deferred. Exceptions are logged and swallowed,
    /// so a recovery failure never stops the item from being recorded as converted.
    /// </summary>
    private void QueueOrApplyWorksOleRecovery(
        LibreOfficeBatchItem item,
        OutputFamily family,
        List<WorksOleRecoveryJob> deferred)
    {
        try
        {
            if (!IsWorksWordProcessorFile(item.InputPath) ||
                !WorksOleImageRecovery.ShouldAttempt(item.InputPath, family, item.EffectiveFormat))
            {
                return;
            }

            if (item.EffectiveFormat == OutputFormat.Docx)
            {
                var patched = WorksOleImageRecovery.PatchDocx(item.InputPath, item.OutputPath, LogDebug);
                LogDebug($"OLE recovery (chunk): patched {patched} frame(s) in {Path.GetFileName(item.OutputPath)}");
                return;
            }

            deferred.Add(new WorksOleRecoveryJob(item.InputPath, item.OutputPath, item.EffectiveFormat));
        }
        catch (Exception ex)
        {
            LogDebug($"OLE recovery (chunk) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Decided by extension alone, case-insensitively.
    /// </summary>
    private static bool IsWorksWordProcessorFile(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".wps", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".wpt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts the input to an intermediate DOCX in a unique temp folder and patches its empty
    /// frames. Then it converts the patched DOCX back to the requested format. outputPath is
    /// written only if every step succeeds and at least one frame was patched; otherwise the
    /// existing output is left as it is.
    /// </summary>
    private async Task ConvertWorksWithOleRecoveryAsync(
        string inputPath,
        string outputPath,
        OutputFormat format,
        CancellationToken cancellationToken)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "WorksOleRecovery-" + Guid.NewGuid().ToString("N"));
        var tempDocx = Path.Combine(tempDir, "patched.docx");
        var tempOutput = Path.Combine(tempDir, "rebuilt" + OutputFormatExtensions.GetExtension(format));

        try
        {
            Directory.CreateDirectory(tempDir);

            var firstPassCtx = new ConversionCallState { TimingMode = "fallback" };
            if (!await ConvertFileAsync(inputPath, tempDocx, OutputFormat.Docx, firstPassCtx, cancellationToken).ConfigureAwait(false) ||
                !File.Exists(tempDocx))
            {
                LogDebug("OLE recovery: initial DOCX conversion failed");
                return;
            }

            var patched = WorksOleImageRecovery.PatchDocx(inputPath, tempDocx, LogDebug);
            LogDebug($"OLE recovery: patched {patched} empty frame(s) in intermediate DOCX");
            // With nothing patched, a rebuild would produce the same output, so the method stops
            // here.
            if (patched == 0)
            {
                return;
            }

            var secondPassCtx = new ConversionCallState { TimingMode = "fallback" };
            if (!await ConvertFileAsync(tempDocx, tempOutput, format, secondPassCtx, cancellationToken).ConfigureAwait(false) ||
                !File.Exists(tempOutput))
            {
                LogDebug($"OLE recovery: second-pass conversion to {format} failed");
                return;
            }

            if (format == OutputFormat.Html)
            {
                HtmlExportMedia.FinalizeHtmlWithMedia(tempOutput, outputPath, LogDebug);
            }
            else
            {
                // Overwrites the output already produced by the first conversion.
                File.Copy(tempOutput, outputPath, overwrite: true);
            }

            LogDebug($"OLE recovery: rebuilt {Path.GetFileName(outputPath)} with recovered images");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogDebug($"OLE recovery error: {ex.Message}");
        }
        finally
        {
            // The temp folder is removed whether or not the rebuild worked; cleanup errors are
            // ignored.
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, recursive: true);
                }
            }
            catch
            {
                // ignore temp cleanup errors
            }
        }
    }

    /// <summary>
    /// Acts only on .xlsx files in the Spreadsheet family. On any exception the file is left
    /// unchanged and the error is only logged.
    /// </summary>
    private void TryApplySpreadsheetValuePostProcess(string outputPath, OutputFamily family)
    {
        if (family != OutputFamily.Spreadsheet
            || !outputPath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            if (SpreadsheetValuePostProcessor.Apply(outputPath))
            {
                LogDebug($"[Spreadsheet] Rewrote numeric time and date formulas for Excel in {Path.GetFileName(outputPath)}");
            }
        }
        catch (Exception ex)
        {
            LogDebug($"[Spreadsheet] {Path.GetFileName(outputPath)} left unchanged ({ex.Message})");
        }
    }

    /// <summary>Writer empties can hide page-break markers and add extra trailing pages.</summary>
    private void TryApplyWpdWriterLayoutPostProcess(string odtPath, string wpdPath)
    {
        // Exceptions are logged and the ODT is left as LibreOffice wrote it, so a layout repair
        // failure never fails the conversion.
        try
        {
            if (WpdWriterLayoutPostProcessor.Apply(odtPath, wpdPath))
            {
                LogDebug($"[WPD layout] Rewrote empty page-break carriers in {Path.GetFileName(odtPath)}");
            }
        }
        catch (Exception ex)
        {
            LogDebug($"[WPD layout] {Path.GetFileName(odtPath)} left unchanged ({ex.Message})");
        }
    }
}
