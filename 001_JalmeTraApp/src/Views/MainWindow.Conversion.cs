/*
 * Runs the Convert button's whole job. It first validates the selection, the chosen formats, the
 * trial or license state and the output mode. DataPerfect and Notebook sources go to their own
 * export methods. Other sources get one parallel conversion pass per selected format. Each pass's
 * progress is mapped onto the single bar or a per-format segment strip, plus the charts, footer
 * and lifetime counter. Results are merged into one ConversionResult, which is then saved to
 * history and shown in a completion dialog. The fields _isConversionRunning,
 * _cancellationTokenSource, _latestChartSnapshot and _lifetimeTotalAtConversionStart tie the
 * handler to its helpers, and the finally block undoes every UI lock the run set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.DataPerfect;
using JalmeTra.Core.Licensing;
using JalmeTra.Core.Services;
using JalmeTra.Core.Metadata;

namespace JalmeTra.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// An async void event handler. Every early return below happens before any control is
    /// disabled, so nothing needs restoring on those paths. Exceptions thrown after the UI lock are
    /// caught inside the handler.
    /// </summary>
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        // With no root folder the click does nothing and shows no message.
        if (_rootFolder == null) return;

        // Materialised once so the count check, the trial Skip/Take split and every later pass all
        // work on the same list.
        var selectedFiles = _scanner.GetSelectedFiles(_rootFolder).ToList();
        if (selectedFiles.Count == 0)
        {
            JalmeTra.App.Views.StyledMessageBox.Show(JalmeTra.App.Localization.Strings.Msg_NoFilesSelected, JalmeTra.App.Localization.Strings.Msg_NoFilesTitle, MessageBoxButton.OK, MessageBoxImage.Information, this);
            return;
        }

        var formats = GetSelectedFormats();
        if (formats.Count == 0)
        {
            JalmeTra.App.Views.StyledMessageBox.Show(JalmeTra.App.Localization.Strings.Msg_NoFormat, JalmeTra.App.Localization.Strings.Msg_NoFormatTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        // Check license / trial limit before starting.
        var licenseStatus = App.LicenseManager.GetStatus();

        // An expired trial opens the license window modally and refreshes the banner, then returns
        // whatever the user did there. Converting needs another click.
        if (licenseStatus.State == LicenseState.TrialExpired)
        {
            JalmeTra.App.Views.StyledMessageBox.Show(
                JalmeTra.App.Localization.Strings.Msg_TrialExpired,
                JalmeTra.App.Localization.Strings.Msg_TrialExpiredTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            var trialExpiredPurchase = new LicenseWindow { Owner = this };
            trialExpiredPurchase.ShowDialog();
            UpdateTrialBanner();
            return;
        }

        // Stays null unless the trial trim below runs. Its files are later added to the skipped
        // list with the trial-limit reason.
        List<WpdFileInfo>? trialSkippedFiles = null;

        // Example: 10 files selected with 3 trial files remaining gives a prompt. On Yes, the
        // first 3 are converted and the other 7 are kept as trial-skipped. When the count fits
        // within the remainder, nothing is trimmed.
        if (licenseStatus.State == LicenseState.Trial && selectedFiles.Count > licenseStatus.TrialFilesRemaining)
        {
            var choice = JalmeTra.App.Views.StyledMessageBox.Show(
                string.Format(JalmeTra.App.Localization.Strings.Msg_TrialLimitFormat, selectedFiles.Count, licenseStatus.TrialFilesRemaining),
                JalmeTra.App.Localization.Strings.Msg_TrialLimitTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, this);

            // Any answer other than Yes cancels the whole run, not just the extra files.
            if (choice != MessageBoxResult.Yes) return;

            trialSkippedFiles = selectedFiles.Skip(licenseStatus.TrialFilesRemaining).ToList();
            selectedFiles = selectedFiles.Take(licenseStatus.TrialFilesRemaining).ToList();
        }

        // Persist current UI settings before starting.
        SaveCurrentSettings();

        var mode = GetSelectedOutputMode();
        // outputDir stays null for every other mode. Later paths fall back to the root folder with
        // outputDir ?? _rootFolder.FullPath.
        var outputDir = mode == OutputMode.SaveInDestination ? OutputPathTextBox.Text : null;

        if (mode == OutputMode.SaveInDestination && string.IsNullOrWhiteSpace(outputDir))
        {
            JalmeTra.App.Views.StyledMessageBox.Show(JalmeTra.App.Localization.Strings.Msg_OutputRequired, JalmeTra.App.Localization.Strings.Msg_OutputRequiredTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        // The delete confirmation shows the count after any trial trim.
        if (mode == OutputMode.DeleteOriginals)
        {
            var confirm = JalmeTra.App.Views.StyledMessageBox.Show(
                string.Format(JalmeTra.App.Localization.Strings.Msg_ConfirmDeleteFormat, selectedFiles.Count),
                JalmeTra.App.Localization.Strings.Msg_ConfirmDeleteTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, this);

            if (confirm != MessageBoxResult.Yes) return;
        }

        // These sources return here, before the running flag, cancellation source, progress panel
        // and finally block below are set up. The general format check above has still run first.
        if (IsDataPerfectSource || IsNotebookSource)
        {
            var dpFormat = GetSelectedDataPerfectFormats();
            if (dpFormat == DataPerfectOutputFormat.None)
            {
                JalmeTra.App.Views.StyledMessageBox.Show(JalmeTra.App.Localization.Strings.Msg_NoFormat,
                    JalmeTra.App.Localization.Strings.Msg_NoFormatTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
                return;
            }

            // Notebook export receives the DataPerfect format selection after conversion by
            // ToNotebookFormats.
            if (IsNotebookSource)
            {
                await ExportNotebookAsync(selectedFiles, outputDir,
                    licenseStatus.State == LicenseState.Trial, trialSkippedFiles,
                    ToNotebookFormats(dpFormat));
            }
            else
            {
                await ExportDataPerfectAsync(selectedFiles, outputDir,
                    licenseStatus.State == LicenseState.Trial, trialSkippedFiles, dpFormat);
            }
            return;
        }

        // From here on the UI is locked. Each change made in this block is reversed in the finally
        // block.
        _isConversionRunning = true;
        SetPurchaseCtasEnabled(false);
        ProgressPanel.Visibility = Visibility.Visible;
        _latestChartSnapshot = null;
        ProgressCharts.Reset();
        // Called after _isConversionRunning is set, so expanding the charts here also switches to
        // the dashboard layout.
        ApplyProgressChartsExpanded(expanded: true, persist: false);
        try
        {
            // The stored lifetime count is the baseline that in-run progress adds to. If reading
            // it fails, the baseline is 0.
            _lifetimeTotalAtConversionStart =
                ConversionLifetimeStats.GetSuccessfulFormatJobs(App.Product);
        }
        catch
        {
            _lifetimeTotalAtConversionStart = 0L;
        }
        RefreshLifetimeTotalDisplay();
        SetFooterStatus(LiveStatus.Starting(formats.Count), live: true);
        SetConversionFooter(active: true);
        FormatPanel.IsEnabled = false;
        DestinationPanel.IsEnabled = false;
        SourceWordPerfect.IsEnabled = false;
        SourceDataPerfect.IsEnabled = false;
        SourceNotebook.IsEnabled = false;

        // A fresh source for each run. Its token goes to the metadata extractor and to every
        // conversion pass, and the finally block disposes it.
        _cancellationTokenSource = new CancellationTokenSource();
        var isTrial = licenseStatus.State == LicenseState.Trial;
        // All options are read once, before the first await, so every format pass uses the same
        // values.
        var keepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true;
        var conflictResolution = GetSelectedConflictResolution();
        var filenamePattern = FilenamePatternBox.Text?.Trim();
        var preserveMetadata = PreserveMetadataCheckBox.IsChecked == true;
        var extractMetadata = ExtractMetadataCheckBox.IsChecked == true;
        var metadataOnly = MetadataOnlyCheckBox.IsChecked == true;
        var conversionOptions = BuildConversionOptions();

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var aggregatedResult = new ConversionResult();
        var completedFormats = new List<string>();

        try
        {
            // The directory is created before the first AppendAllText, which would fail if the
            // folder were missing.
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalmeTra", "debug_log.txt");
            var logDir = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            // Metadata-only runs do no conversion. The later !metadataOnly block also skips
            // history, lifetime stats, library indexing and the completion dialog.
            if (metadataOnly)
            {
                ProgressFileText.Text = JalmeTra.App.Localization.Strings.Status_ExtractingMetadata;
                SetFooterStatus(LiveStatus.ExtractingMetadata(), live: true);
                var csvPath = Path.Combine(
                    outputDir ?? _rootFolder.FullPath,
                    $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

                // Example: progress 5 of 20 sets the bar to 25.
                var metaPct = new Progress<(int current, int total)>(p =>
                {
                    ConversionProgressBar.Value = (int)((double)p.current / p.total * 100);
                    ProgressCountText.Text = string.Format(JalmeTra.App.Localization.Strings.Status_FilesOfFormat, p.current, p.total);
                });

                await WpdMetadataExtractor.ExtractToCsvAsync(
                    selectedFiles.Select(f => f.FullPath), csvPath, metaPct, _cancellationTokenSource.Token);

                stopwatch.Stop();
                JalmeTra.App.Views.StyledMessageBox.Show(
                    string.Format(JalmeTra.App.Localization.Strings.Msg_MetadataExportedFormat, selectedFiles.Count, csvPath),
                    JalmeTra.App.Localization.Strings.Msg_MetadataExportedTitle, MessageBoxButton.OK, MessageBoxImage.Information, this);
            }
            else
            {
                // Files that are missing or unreadable add 0 bytes and do not stop the run.
                long totalSourceBytes = 0;
                foreach (var f in selectedFiles)
                {
                    try { if (File.Exists(f.FullPath)) totalSourceBytes += new FileInfo(f.FullPath).Length; }
                    catch { /* skip */ }
                }
                var passChartLabels = formats.Select(f => f.GetChartLabel()).ToList();
                var progressMapper = new MultiFormatProgressMapper(
                    selectedFiles.Count,
                    passChartLabels,
                    totalSourceBytes);
                // Single-format runs show a determinate bar that fills 0..100%
                // based on completed job count.
                ConversionProgressBar.IsIndeterminate = false;
                // With several formats, the single bar is hidden and one segment bar per format is
                // shown instead.
                if (formats.Count > 1)
                {
                    ConversionProgressBar.Visibility = Visibility.Collapsed;
                    EnsureFormatSegmentStrip(formats.Count);
                }

                for (var formatIndex = 0; formatIndex < formats.Count; formatIndex++)
                {
                    var format = formats[formatIndex];
                    var formatName = GetFormatDisplayName(format);
                    // With three formats, the second pass formats the suffix with 2 and 3. A
                    // single format gets no suffix.
                    var passLabel = formats.Count > 1 ? string.Format(Strings.Main_FormatPassSuffixFormat, formatIndex + 1, formats.Count) : "";
                    var isFirstPass = formatIndex == 0;

                    // The mapper is told which pass is starting before any progress for it can
                    // arrive.
                    progressMapper.BeginPass(formatIndex);
                    ParallelConversionProgress? lastPassProgress = null;

                    var fallbackActivity = string.Format(Strings.Status_ConvertingToFormat, formatName);
                    SetFooterStatus(LiveStatus.ForPass(formatName, formatIndex + 1, formats.Count, fallbackActivity), live: true);
                    // The callback runs on the UI thread that created the Progress instance. It
                    // also stores each report in lastPassProgress, which EndPass receives after
                    // the pass.
                    var progress = new Progress<ParallelConversionProgress>(p =>
                    {
                        lastPassProgress = p;
                        var mapped = progressMapper.Map(p);
                        ApplyConversionProgressBars(mapped);
                        ProgressCountText.Text = mapped.StatusMessage + passLabel;

                        var activityLine = string.IsNullOrEmpty(mapped.ActivityMessage)
                            ? fallbackActivity
                            : mapped.ActivityMessage;
                        ProgressFileText.Text = activityLine;
                        SetFooterStatus(LiveStatus.ForPass(formatName, formatIndex + 1, formats.Count, activityLine), live: true);

                        // The snapshot is cached even while the charts are collapsed, so expanding
                        // them later can show it at once.
                        if (mapped.Charts != null)
                        {
                            _latestChartSnapshot = mapped.Charts;
                            if (ProgressChartsHost.Visibility == Visibility.Visible)
                                ProgressCharts.ApplySnapshot(mapped.Charts);
                        }

                        RefreshLifetimeTotalDuringRun(mapped);
                    });

                    // Each pass start and end is written to the debug log with a millisecond
                    // timestamp.
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Starting conversion pass {formatIndex + 1}/{formats.Count} — format: {format}\n");

                    // Use the parallel pipeline for every pass.
                    var passResult = await _conversionService.ConvertParallelAsync(
                        selectedFiles,
                        format,
                        mode == OutputMode.DeleteOriginals && formatIndex < formats.Count - 1 ? OutputMode.Alongside : mode, // the source goes only after the last format
                        outputDir,
                        _rootFolder.FullPath,
                        keepFolderStructure,
                        conflictResolution,
                        progress,
                        _cancellationTokenSource.Token,
                        filenamePattern,
                        preserveMetadata,
                        conversionOptions,
                        onSuccessfulFile: file => App.TryEnqueueLibraryIndex(file.OutputPath,
                            App.ResolveLibraryIndexRoot(outputDir, _rootFolder.FullPath)));

                    // Accumulate results across format passes
                    foreach (var file in passResult.SuccessfulFiles)
                        aggregatedResult.SuccessfulFiles.Add(file);
                    // Each pass adds its own entries, so a file converted to three formats can
                    // appear three times in these lists.
                    foreach (var file in passResult.FailedFiles)
                        aggregatedResult.FailedFiles.Add(file);
                    foreach (var file in passResult.SkippedFiles)
                        aggregatedResult.SkippedFiles.Add(file);
                    // Errors from each pass are joined with "; " separators rather than
                    // overwriting one another.
                    if (!string.IsNullOrEmpty(passResult.Error))
                        aggregatedResult.Error += passResult.Error + "; ";

                    // If the pass sent no progress at all, an empty progress object closes it.
                    progressMapper.EndPass(lastPassProgress ?? new ParallelConversionProgress());

                    // Backfill runs after each pass and again for the aggregated list once all
                    // passes finish.
                    TryEnqueuePassBackfill(outputDir, passResult.SuccessfulFiles, _rootFolder.FullPath);

                    // Deduct only the first format pass from trial count.
                    var trialDebit = TrialPassAccounting.FilesToRecord(isTrial, isFirstPass, passResult.SuccessCount);
                    // A trial debit is recorded inside the loop. A run that is cancelled later has
                    // still used up the trial files from its finished first pass.
                    if (trialDebit > 0)
                        App.LicenseManager.RecordConversions(trialDebit);

                    // A format is listed only after its pass returns. A pass that throws never
                    // reaches this line.
                    completedFormats.Add(formatName);
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Pass {formatIndex + 1} complete — Success: {passResult.SuccessCount}, Failed: {passResult.FailureCount}\n");
                }

                // Optionally fold this run's metadata export into the same job (single progress cycle).
                if (extractMetadata && aggregatedResult.SuccessCount > 0)
                {
                    // The companion CSV runs only when at least one job succeeded. It gets no
                    // progress reporter and no cancellation token, and any failure is swallowed.
                    try
                    {
                        var metaPath = Path.Combine(
                            outputDir ?? _rootFolder.FullPath,
                            $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                        await WpdMetadataExtractor.ExtractToCsvAsync(
                            selectedFiles.Select(f => f.FullPath),
                            metaPath);
                    }
                    catch { /* best-effort metadata companion */ }
                }
            }

            // In metadata-only runs the stopwatch was already stopped, and stopping it again has
            // no effect.
            stopwatch.Stop();

            if (!metadataOnly)
            {
                // Add trial skipped files to the result
                if (trialSkippedFiles != null)
                {
                    // Trial-skipped files are added once here, after all passes, rather than once
                    // per format.
                    foreach (var f in trialSkippedFiles)
                        aggregatedResult.SkippedFiles.Add((f, JalmeTra.App.Localization.Strings.Status_TrialLimitReached));
                }

                // Snapshot the debug log BEFORE we return to the UI thread. The session
                // is persisted seconds later and the next conversion resets the file.
                var logFilePath = ConversionHistory.SnapshotLogFile(ConversionService.GetLogFilePath());

                // Save session to history (fire-and-forget).
                _ = ConversionHistory.SaveSessionAsync(new ConversionSession
                {
                    Date = DateTime.Now,
                    Formats = completedFormats,
                    TotalFiles = aggregatedResult.TotalCount,
                    SuccessCount = aggregatedResult.SuccessCount,
                    FailedCount = aggregatedResult.FailureCount,
                    SkippedCount = aggregatedResult.SkippedCount,
                    ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
                    TotalInputBytes = aggregatedResult.TotalInputSize,
                    TotalOutputBytes = aggregatedResult.TotalOutputSize,
                    LogFilePath = logFilePath
                });

                // Adds this run's successes to the stored total, then reloads the display from
                // storage in place of the in-run overlay.
                RecordLifetimeSuccessfulFormatJobs(aggregatedResult.SuccessCount);

                var trialSkippedCount = trialSkippedFiles?.Count ?? 0;
                // Null-conditional access is used here, although the earlier guard returned when
                // _rootFolder was null.
                var outputFolder = outputDir ?? _rootFolder?.FullPath;

                TryEnqueuePassBackfill(outputDir, aggregatedResult.SuccessfulFiles, _rootFolder?.FullPath);
                App.TryFlushLibraryIndexInBackground(onlyRoot: null,
                    rootOverride: App.ResolveLibraryIndexRoot(outputDir, _rootFolder?.FullPath));

                // Only the first selected format is passed to the dialog, even for multi-format
                // runs.
                ShowCompletionDialog(aggregatedResult, stopwatch.Elapsed, outputFolder, formats.First(),
                    trialSkippedCount: trialSkippedCount, sessionLogPath: logFilePath);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation saves no history, records no lifetime count and shows no dialog. The
            // library flush runs without the root override used on success.
            SetFooterStatus(LiveStatus.Cancelled(), live: false);
            App.TryFlushLibraryIndexInBackground(onlyRoot: null);
        }
        catch (Exception ex)
        {
            // Any other error turns the footer to the failed state and shows the exception
            // message.
            SetFooterStatus(LiveStatus.Failed(), live: false);
            JalmeTra.App.Views.StyledMessageBox.Show(string.Format(JalmeTra.App.Localization.Strings.Msg_ConversionErrorFormat, ex.Message),
                JalmeTra.App.Localization.Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error, this);
        }
        finally
        {
            // Runs after success, cancellation and errors alike, so the UI always returns to its
            // idle state.
            _isConversionRunning = false;
            SetPurchaseCtasEnabled(true);
            RestoreConvertFormAfterProgress();
            ProgressChartsHost.Visibility = Visibility.Collapsed;
            _latestChartSnapshot = null;
            ConversionProgressBar.IsIndeterminate = false;
            ConversionProgressBar.Visibility = Visibility.Visible;
            ResetMultiFormatProgressChrome();
            ProgressPanel.Visibility = Visibility.Collapsed;
            FooterAuxiliaryPanel.Visibility = Visibility.Visible;
            SetConversionFooter(active: false);

            ConvertButton.IsEnabled = true;
            FormatPanel.IsEnabled = true;
            DestinationPanel.IsEnabled = true;
            SourceWordPerfect.IsEnabled = true;
            SourceDataPerfect.IsEnabled = true;
            SourceNotebook.IsEnabled = true;
            ApplySourceKindChrome();
            RefreshLifetimeTotalDisplay();

            // Disposed and cleared so no later code uses a finished token. The next run creates a
            // new source.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>Toggle footer actions: while running, Cancel is shown and the auxiliary panel and decorative ring are hidden.</summary>
    private void SetConversionFooter(bool active)
    {
        // Turning the footer off does not re-enable ConvertButton. The caller's finally block does
        // that.
        FooterAuxiliaryPanel.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        ConvertButtonRing.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        if (active) ConvertButton.IsEnabled = false;
    }

    /// <summary>Swap the footer status line between the idle hint and the live job status (live gets a stronger weight/colour).</summary>
    private void SetFooterStatus(string text, bool live)
    {
        // Live status is semibold with the primary brush. Idle status is normal weight with the
        // secondary brush.
        StatusText.Text = text;
        StatusText.FontWeight = live ? FontWeights.SemiBold : FontWeights.Normal;
        // FindResource throws when the key is missing. The catch keeps whatever brush was set
        // before.
        try { StatusText.Foreground = (Brush)FindResource(live ? "TextPrimaryBrush" : "TextSecondaryBrush"); }
        catch { /* keep current colour if resources are unavailable */ }
    }

    /// <summary>
    /// During a run, idle hints are ignored so they cannot overwrite the live job status.
    /// </summary>
    private void SetIdleStatus(string text)
    {
        if (_isConversionRunning)
        {
            return; // the running job status text stays put
        }

        SetFooterStatus(text, live: false);
    }

    private void ProgressExpandButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles from the current visibility. Passing persist: true saves the choice, unlike the
        // automatic expansion at run start.
        var expanded = ProgressChartsHost.Visibility != Visibility.Visible;
        ApplyProgressChartsExpanded(expanded, persist: true);
    }

    /// <summary>
    /// A supplied overlayTotal is displayed without touching storage. Null reads the stored count.
    /// Failures leave both labels unchanged.
    /// </summary>
    private void RefreshLifetimeTotalDisplay(long? overlayTotal = null)
    {
        try
        {
            var total = overlayTotal
                        ?? ConversionLifetimeStats.GetSuccessfulFormatJobs(App.Product);
            var line = FormatLifetimeTotalLabel(total);
            if (LifetimeTotalText != null) LifetimeTotalText.Text = line;
            ProgressCharts?.SetLifetimeTotal(total);
        }
        catch { /* optional UI */ }
    }

    /// <summary>
    /// Totals of zero or below use the zero wording. Otherwise the number is grouped with "N0", for
    /// example 12345 as 12,345 in an English culture.
    /// </summary>
    private static string FormatLifetimeTotalLabel(long total)
    {
        if (total > 0)
            return string.Format(Strings.Main_TotalConversionsFormat, total.ToString("N0"));
        return Strings.Main_TotalConversionsZero;
    }

    /// <summary>
    /// Example: a baseline of 100 with 7 successful jobs so far shows 107. Progress without charts
    /// shows just the baseline.
    /// </summary>
    private void RefreshLifetimeTotalDuringRun(ParallelConversionProgress p)
    {
        var inFlight = p.Charts?.SuccessJobs ?? 0;
        RefreshLifetimeTotalDisplay(_lifetimeTotalAtConversionStart + inFlight);
    }

    /// <summary>
    /// Zero or negative counts are ignored. If saving fails, the display still refreshes from
    /// whatever storage holds.
    /// </summary>
    private void RecordLifetimeSuccessfulFormatJobs(int successCount)
    {
        if (successCount <= 0) return;
        try
        {
            ConversionLifetimeStats.AddSuccessfulFormatJobs(App.Product, successCount);
        }
        catch { /* optional */ }

        RefreshLifetimeTotalDisplay();
    }

    /// <summary>
    /// Empties and hides the strip so the next run rebuilds it for its own format count.
    /// </summary>
    private void ResetMultiFormatProgressChrome()
    {
        if (FormatSegmentStrip != null)
        {
            FormatSegmentStrip.Children.Clear();
            FormatSegmentStrip.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A single format needs no strip, and a missing strip control is tolerated.
    /// </summary>
    private void EnsureFormatSegmentStrip(int formatCount)
    {
        if (FormatSegmentStrip == null || formatCount <= 1) return;

        FormatSegmentStrip.Visibility = Visibility.Visible;
        // With Columns equal to the format count, each bar gets an equal column.
        FormatSegmentStrip.Columns = formatCount;
        while (FormatSegmentStrip.Children.Count < formatCount)
        {
            // The first bar has no left margin and each later one has a 3-pixel gap. FindResource
            // throws if the style is missing.
            var pb = new ProgressBar
            {
                Style = (Style)FindResource("ModernProgressBar"),
                Height = 8,
                Margin = new Thickness(FormatSegmentStrip.Children.Count == 0 ? 0 : 3, 0, 0, 0),
                Maximum = 100,
                Value = 0
            };
            FormatSegmentStrip.Children.Add(pb);
        }

        // Removes extra bars left over from a run that had more formats.
        while (FormatSegmentStrip.Children.Count > formatCount)
            FormatSegmentStrip.Children.RemoveAt(FormatSegmentStrip.Children.Count - 1);
    }

    /// <summary>
    /// Single formats: one global bar. Multi-format: equal segments, fill left→right as work completes (no repeated 0→100 per format).
    /// </summary>
    private void ApplyConversionProgressBars(ParallelConversionProgress p)
    {
        // Treats a reported format count of 0 as 1, so the single-bar path handles it.
        var n = Math.Max(1, p.FormatCount);

        if (n <= 1)
        {
            ConversionProgressBar.Visibility = Visibility.Visible;
            ConversionProgressBar.Value = p.PercentComplete;
            if (FormatSegmentStrip != null)
                FormatSegmentStrip.Visibility = Visibility.Collapsed;
            return;
        }

        ConversionProgressBar.Visibility = Visibility.Collapsed;
        EnsureFormatSegmentStrip(n);

        // One global fraction done; each segment shows its slice (steady advance, not a reset per format).
        var totalFrac = p.TotalJobs > 0 ? (double)p.CompletedJobs / p.TotalJobs : 0;

        // Example with 3 formats at totalFrac 0.5: segment 0 spans 0 to 0.333 and shows 100.
        // Segment 1 spans 0.333 to 0.667 and shows (0.5 − 0.333) / 0.333, which is 50. Segment 2
        // clamps below zero to 0.
        for (var i = 0; i < FormatSegmentStrip.Children.Count; i++)
        {
            // Any child that is not a ProgressBar is skipped.
            if (FormatSegmentStrip.Children[i] is not ProgressBar bar) continue;

            var start = (double)i / n;
            var end = (double)(i + 1) / n;
            var span = end - start;
            double local;
            if (span <= 0) local = 0;
            else local = Math.Clamp((totalFrac - start) / span, 0.0, 1.0);
            bar.Value = local * 100.0;
        }
    }

    /// <summary>
    /// Outside a run, only the charts' visibility, button text and tooltip change. The page layout
    /// switches only while a conversion is running.
    /// </summary>
    private void ApplyProgressChartsExpanded(bool expanded, bool persist)
    {
        ProgressChartsHost.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        ProgressExpandButton.Content = expanded
            ? JalmeTra.App.Localization.Strings.Main_Charts
            : JalmeTra.App.Localization.Strings.Main_ChartsCollapsed;
        ProgressExpandButton.ToolTip = expanded
            ? JalmeTra.App.Localization.Strings.Status_HideCharts
            : JalmeTra.App.Localization.Strings.Status_ShowCharts;

        if (_isConversionRunning)
        {
            if (expanded)
                EnterProgressDashboardLayout();
            else
                ExitProgressDashboardLayout();
        }

        // Applies the cached snapshot so the charts are not blank until the next progress report.
        if (expanded && _latestChartSnapshot != null)
            ProgressCharts.ApplySnapshot(_latestChartSnapshot);

        // Saved only on a user click. The automatic expansion at run start passes false.
        if (persist)
        {
            Settings.Default.ProgressChartsMaximized = expanded;
            Settings.Default.Save();
        }
    }

    /// <summary>
    /// Records whether the recents card was visible before hiding it, so the exit path can decide
    /// whether to refresh it.
    /// </summary>
    private void EnterProgressDashboardLayout()
    {
        _libraryRecentsWasVisible = LibraryRecentsCard.Visibility == Visibility.Visible;

        LibraryRecentsCard.Visibility = Visibility.Collapsed;
        // Zero height and zero minimum height fully collapse the rows, so the progress row's star
        // height takes the freed space.
        LibraryRecentsRow.Height = new GridLength(0);
        LibraryRecentsRow.MinHeight = 0;
        ConvertFormHost.Visibility = Visibility.Collapsed;
        ConvertFormRow.Height = new GridLength(0);
        ConvertFormRow.MinHeight = 0;

        MainContentGrid.ClipToBounds = true;
        ProgressPanel.ClipToBounds = true;

        ProgressPanel.VerticalAlignment = VerticalAlignment.Stretch;
        ProgressPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        ProgressChartsHost.VerticalAlignment = VerticalAlignment.Stretch;
        ProgressChartsHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        ProgressPanel.Margin = new Thickness(0, 8, 0, 0);
        ProgressPanelRow.MinHeight = 0;
        ProgressPanelRow.Height = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Called only from ApplyProgressChartsExpanded while a run is active. It restores row sizes
    /// but does not set the recents card's visibility directly.
    /// </summary>
    private void ExitProgressDashboardLayout()
    {
        ConvertFormHost.Visibility = Visibility.Visible;
        ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
        LibraryRecentsRow.Height = GridLength.Auto;
        ProgressPanelRow.Height = GridLength.Auto;
        ProgressPanel.Margin = new Thickness(0, 16, 0, 0);
        ProgressPanel.VerticalAlignment = VerticalAlignment.Stretch;

        // Recents are reloaded when the card was visible before entering the dashboard, when the
        // app has the Plus entitlement, or when a search trial is found with Enabled set.
        if (_libraryRecentsWasVisible || App.HasPlusEntitlement || (TryGetSearchTrial(out var trial) && trial.Enabled))
            RefreshLibraryRecents();
    }
}
