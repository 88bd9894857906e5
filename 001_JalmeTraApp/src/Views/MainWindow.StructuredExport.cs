/*
 * Drives the structured-source side of the main window, where the input is DataPerfect databases
 * (.str) or Notebook files (.nb) instead of WordPerfect documents. The selected source radio
 * button decides the extension filter used for scanning, which format panel and options are shown,
 * and which exporter runs. Each export method locks the form, exports the selected files one by
 * one on the thread pool, and writes one line per file plus its warnings to the shared conversion
 * log. It then records trial usage and session history and shows the completion dialog. The export
 * methods and Cancel_Click share `_cancellationTokenSource` and `_isConversionRunning`. Each run
 * creates the token source at its start and disposes and nulls it in its finally block. The rest
 * of the file handles the license, about and recent-library commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net.Http;
using System.Text.Json;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.DataPerfect;
using JalmeTra.Core.Notebook;
using JalmeTra.Core.Services;
using Microsoft.Win32;
using GalroVik.Purchasing;
using GalroVik.Preview;

namespace JalmeTra.App.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Puts the layout back after an export: the form row takes the remaining height again, and
        /// the progress panel is pinned to the top with its top margin. Both export methods call
        /// this from their finally blocks, so the form returns whether the run completes, is
        /// cancelled or throws.
        /// </summary>
        private void RestoreConvertFormAfterProgress()
        {
            ConvertFormHost.Visibility = Visibility.Visible;
            ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
            LibraryRecentsRow.Height = GridLength.Auto;
            ProgressPanelRow.Height = GridLength.Auto;
            ProgressPanel.Margin = new Thickness(0, 16, 0, 0);
            ProgressPanel.VerticalAlignment = VerticalAlignment.Top;
            RefreshLibraryRecents();
        }
        /// <summary>
        /// Display label for a target format. Formats without their own arm fall back to the
        /// upper-cased enum name, so OutputFormat.Xlsx shows as "XLSX".
        /// </summary>
        private static string GetFormatDisplayName(OutputFormat format) => format switch
        {
            OutputFormat.Docx => "DOCX",
            OutputFormat.Pdf => "PDF",
            OutputFormat.Rtf => "RTF",
            OutputFormat.Txt => "TXT",
            OutputFormat.Odt => "ODT",
            OutputFormat.Html => "HTML",
            OutputFormat.Markdown => "Markdown",
            OutputFormat.Epub => "EPUB",
            _ => $"{format.ToString().ToUpperInvariant()}",
        };

        /// <summary>
        /// The token source exists only while an export runs, hence the null-conditional call. The
        /// loops check cancellation only at the start of each file, and the token passed to
        /// Task.Run only stops a task that has not started yet. A file already inside Export
        /// therefore finishes or fails before the next iteration throws.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// `== true` treats an unchecked or indeterminate button, or a control that is still null
        /// during initialisation, as not selected.
        /// </summary>
        private bool IsDataPerfectSource =>
            SourceDataPerfect?.IsChecked == true;

        private bool IsNotebookSource =>
            SourceNotebook?.IsChecked == true;

        /// <summary>
        /// True for either structured kind; both share the same format panel, options and disabled
        /// WordPerfect-only settings.
        /// </summary>
        private bool IsStructuredSource => IsDataPerfectSource || IsNotebookSource;

        /// <summary>
        /// Copies the Csv, Xlsx and Sqlite flags one by one into the Notebook enum; any other bits
        /// are dropped. For example, Csv|Sqlite becomes NotebookOutputFormat.Csv|Sqlite, and None
        /// stays None.
        /// </summary>
        private static NotebookOutputFormat ToNotebookFormats(DataPerfectOutputFormat formats)
        {
            var n = NotebookOutputFormat.None;
            if (formats.HasFlag(DataPerfectOutputFormat.Csv))
            {
                n |= NotebookOutputFormat.Csv;
            }

            if (formats.HasFlag(DataPerfectOutputFormat.Xlsx))
            {
                n |= NotebookOutputFormat.Xlsx;
            }

            if (formats.HasFlag(DataPerfectOutputFormat.Sqlite))
            {
                n |= NotebookOutputFormat.Sqlite;
            }

            return n;
        }

        /// <summary>
        /// Structured sources are scanned only for their own extension, with content detection off.
        /// Otherwise the content-detection checkbox decides detection, and no extension list is
        /// passed.
        /// </summary>
        private Task<ScanResult> ScanSourceAsync(string path, bool recursive, IProgress<string> progress, CancellationToken cancellationToken)
        {
            if (IsDataPerfectSource)
            {
                return _scanner.ScanAsync(path, recursive, progress, cancellationToken, false, new[] { ".str" });
            }

            if (IsNotebookSource)
            {
                return _scanner.ScanAsync(path, recursive, progress, cancellationToken, false, new[] { ".nb" });
            }

            return _scanner.ScanAsync(path, recursive, progress, cancellationToken, DetectByContentCheckBox.IsChecked == true, null);
        }

        /// <summary>
        /// Change events that arrive before the window has loaded, or before the format panel
        /// exists, are ignored. After that, the scanned root and file tree are cleared, because a
        /// tree scanned for one source kind holds files of the wrong type for the other.
        /// </summary>
        private void SourceKind_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || FormatPanel == null)
            {
                return;
            }

            _rootFolder = null;
            FileTreeView.Items.Clear();
            RefreshFileSelectionSummary();
            ApplySourceKindChrome();
        }

        /// <summary>
        /// Brings every control into line with the current source kind. Both export methods also
        /// call this from finally, which is what re-enables the structured format panel they
        /// disabled. The null guards let it run before the named controls exist.
        /// </summary>
        private void ApplySourceKindChrome()
        {
            if (FormatPanel == null || FormatQuickLinks == null || DropZoneHint == null)
            {
                return;
            }

            var structured = IsStructuredSource;
            FormatPanel.Visibility = structured ? Visibility.Collapsed : Visibility.Visible;
            if (DataPerfectFormatPanel != null)
            {
                DataPerfectFormatPanel.Visibility = structured ? Visibility.Visible : Visibility.Collapsed;
                DataPerfectFormatPanel.IsEnabled = true;
            }

            ApplyStructuredFormatTips();

            FormatQuickLinks.Visibility = Visibility.Visible;

            // Replace mode is not offered for structured sources. If it was selected, selection
            // moves to Alongside so that a disabled option is not left checked.
            ModeReplace.IsEnabled = !structured;
            if (structured && ModeReplace.IsChecked == true)
            {
                ModeAlongside.IsChecked = true;
            }

            DetectByContentCheckBox.IsEnabled = !structured;
            KeepFolderStructureCheckBox.IsEnabled = !structured;
            PreserveMetadataCheckBox.IsEnabled = !structured;
            MetadataOnlyCheckBox.IsEnabled = !structured;
            // Metadata extraction stays off when "metadata only" is checked, as well as for
            // structured sources.
            ExtractMetadataCheckBox.IsEnabled = !structured && MetadataOnlyCheckBox.IsChecked != true;

            DropZoneHint.Text = IsDataPerfectSource
                ? Localization.Strings.Main_DataPerfectDropHint
                : IsNotebookSource
                    ? Localization.Strings.Main_NotebookDropHint
                    : Localization.Strings.Main_WpdFilesOrFolders;

            // Both branches refresh the format label. Only the structured branch sets the button
            // to the convert-all text; the other branch re-runs the metadata-only handler so the
            // WordPerfect options dependent on it are recomputed.
            if (structured)
            {
                UpdateFormatLabel();
                if (ConvertButton != null)
                {
                    ConvertButton.Content = Localization.Strings.Main_ConvertAll;
                }
            }
            else
            {
                UpdateFormatLabel();
                MetadataOnly_Changed(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Exports each selected DataPerfect database to the chosen formats. The method runs on the
        /// UI thread, and only the Export call goes to the thread pool. Each await therefore
        /// resumes on the UI context, and the progress text and bar can be set directly. Files that
        /// fail with I/O, data, access or argument errors are recorded and skipped. Any other
        /// exception ends the whole run with an error box. trialSkippedFiles are not exported and
        /// only appear as skipped in the result.
        /// </summary>
        private async Task ExportDataPerfectAsync(
            List<WpdFileInfo> selectedFiles,
            string? mirrorOutputDir,
            bool isTrial,
            List<WpdFileInfo>? trialSkippedFiles,
            DataPerfectOutputFormat formats)
        {
            // Marks the run as active and disables purchase links, destination, source-kind
            // buttons and format choice, so none of them can change while the loop reads them.
            _isConversionRunning = true;
            SetPurchaseCtasEnabled(false);
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressChartsHost.Visibility = Visibility.Collapsed;
            ConversionProgressBar.IsIndeterminate = false;
            ConversionProgressBar.Value = 0;
            SetConversionFooter(true);
            DestinationPanel.IsEnabled = false;
            SourceWordPerfect.IsEnabled = false;
            SourceDataPerfect.IsEnabled = false;
            SourceNotebook.IsEnabled = false;
            DataPerfectFormatPanel.IsEnabled = false;

            // A new token source for each run. The finally block disposes it and sets it back to
            // null.
            _cancellationTokenSource = new CancellationTokenSource();
            var sw = Stopwatch.StartNew();
            var result = new ConversionResult();
            var databasesExported = 0;
            // Starts as the mirror folder. When that is null, the first file's own folder is used
            // (see below), so files in folders A and B report folder A.
            var completionFolder = mirrorOutputDir;

            try
            {
                // The log folder is created up front because File.AppendAllText does not create
                // missing directories.
                var logPath = ConversionService.GetLogFilePath(App.Product);
                var logDir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                for (var i = 0; i < selectedFiles.Count; i++)
                {
                    _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    var file = selectedFiles[i];
                    // A null or blank mirror folder writes each database's output beside its
                    // source file.
                    var outputRoot = string.IsNullOrWhiteSpace(mirrorOutputDir)
                        ? file.Directory
                        : mirrorOutputDir;
                    completionFolder ??= outputRoot;

                    ProgressFileText.Text = file.FileName;
                    // Passes i, the number of files already done, so the first file of three shows
                    // 0 of 3.
                    ProgressCountText.Text = string.Format(Strings.Status_FilesOfFormat, i, selectedFiles.Count);
                    SetFooterStatus(string.Format(Strings.Status_ExportingDataPerfectFormat, file.FileName), true);

                    DataPerfectExportResult exportResult;
                    try
                    {
                        // Export is synchronous and receives no token, so it cannot be interrupted
                        // once it starts.
                        exportResult = await Task.Run(
                            () => DataPerfectExporter.Export(file.FullPath, outputRoot, formats),
                            _cancellationTokenSource.Token);
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                    {
                        result.FailedFiles.Add((file, outputRoot, ex.Message));
                        File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] DataPerfect failed: {file.FileName}: {ex.Message}{Environment.NewLine}");
                        ConversionProgressBar.Value = ((i + 1) * 100.0) / selectedFiles.Count;
                        continue;
                    }

                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] DataPerfect: {file.FileName} -> {outputRoot} ({exportResult.PanelCount} panels, {exportResult.RecordCount} records){Environment.NewLine}");
                    foreach (var warning in exportResult.Warnings)
                    {
                        File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] DataPerfect warning: {warning}{Environment.NewLine}");
                    }

                    // An export that wrote nothing is a failure. Its message is the exporter's
                    // warnings joined with "; ", or the empty-database text when there are none.
                    if (exportResult.OutputFiles.Count == 0)
                    {
                        var message = exportResult.Warnings.Count > 0
                            ? string.Join("; ", exportResult.Warnings)
                            : Strings.Status_DataPerfectEmpty;
                        result.FailedFiles.Add((file, outputRoot, message));
                    }
                    else
                    {
                        // Counts source databases, not output files. One database exported to CSV
                        // and XLSX adds two successful entries but raises this count by one.
                        databasesExported++;
                        foreach (var path in exportResult.OutputFiles)
                        {
                            // A size that cannot be read is reported as 0 instead of failing the
                            // file.
                            long len = 0;
                            try
                            {
                                len = new FileInfo(path).Length;
                            }
                            catch
                            {
                                // ignored
                            }

                            result.SuccessfulFiles.Add(new ConversionFileResult
                            {
                                SourceFile = file,
                                OutputPath = path,
                                OutputFileSize = len,
                            });
                        }
                    }

                    // Percentage of files handled so far: with 3 files, the first one sets 33.33
                    // and the last sets 100.
                    ConversionProgressBar.Value = ((i + 1) * 100.0) / selectedFiles.Count;
                }

                // Trial-skipped files are added after the loop, so the totals and completion
                // dialog include them without their ever being exported.
                if (trialSkippedFiles != null)
                {
                    foreach (var skipped in trialSkippedFiles)
                    {
                        result.SkippedFiles.Add((skipped, Localization.Strings.Status_TrialLimitReached));
                    }
                }

                // Trial usage is charged per exported database, and only when at least one export
                // succeeded.
                if (isTrial && databasesExported > 0)
                {
                    App.LicenseManager.RecordConversions(databasesExported);
                }

                sw.Stop();
                // The session is saved with a snapshot of the log, and the save task is discarded
                // so the dialog is not delayed. Any exception from that task is not observed here.
                var logSnapshot = ConversionHistory.SnapshotLogFile(logPath);
                _ = ConversionHistory.SaveSessionAsync(new ConversionSession
                {
                    Date = DateTime.Now,
                    Formats = DataPerfectFormatNames(formats),
                    TotalFiles = result.TotalCount,
                    SuccessCount = result.SuccessCount,
                    FailedCount = result.FailureCount,
                    SkippedCount = result.SkippedCount,
                    ElapsedSeconds = sw.Elapsed.TotalSeconds,
                    TotalInputBytes = result.TotalInputSize,
                    TotalOutputBytes = result.TotalOutputSize,
                    LogFilePath = logSnapshot,
                });

                RecordLifetimeSuccessfulFormatJobs(databasesExported);

                var trialSkippedCount = trialSkippedFiles?.Count ?? 0;
                // The completion dialog gets Xlsx when it was chosen, and Csv otherwise, including
                // the case where only Sqlite was chosen.
                var completionFormat = formats.HasFlag(DataPerfectOutputFormat.Xlsx)
                    ? OutputFormat.Xlsx
                    : OutputFormat.Csv;
                ShowCompletionDialog(result, sw.Elapsed, completionFolder, completionFormat, trialSkippedCount, logSnapshot);
            }
            catch (OperationCanceledException)
            {
                SetFooterStatus(Localization.LiveStatus.Cancelled(), false);
            }
            catch (Exception ex)
            {
                SetFooterStatus(Localization.LiveStatus.Failed(), false);
                StyledMessageBox.Show(string.Format(Strings.Msg_ConversionErrorFormat, ex.Message), Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error, this);
            }
            finally
            {
                _isConversionRunning = false;
                SetPurchaseCtasEnabled(true);
                RestoreConvertFormAfterProgress();
                ProgressChartsHost.Visibility = Visibility.Collapsed;
                ConversionProgressBar.IsIndeterminate = false;
                ProgressPanel.Visibility = Visibility.Collapsed;
                FooterAuxiliaryPanel.Visibility = Visibility.Visible;
                SetConversionFooter(false);
                ConvertButton.IsEnabled = true;
                DestinationPanel.IsEnabled = true;
                SourceWordPerfect.IsEnabled = true;
                SourceDataPerfect.IsEnabled = true;
                SourceNotebook.IsEnabled = true;
                ApplySourceKindChrome();
                RefreshLifetimeTotalDisplay();
                // Clearing the field turns a later Cancel_Click into a no-op.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Both structured kinds share the same three checkboxes, so their tooltips are swapped to
        /// match the selected source. The early return skips this before the controls exist.
        /// </summary>
        private void ApplyStructuredFormatTips()
        {
            if (FormatDpCsv == null || FormatDpXlsx == null || FormatDpSqlite == null)
            {
                return;
            }

            if (IsNotebookSource)
            {
                FormatDpCsv.ToolTip = JalmeTra.App.Localization.Strings.Main_NbCsvTip;
                FormatDpXlsx.ToolTip = JalmeTra.App.Localization.Strings.Main_NbXlsxTip;
                FormatDpSqlite.ToolTip = JalmeTra.App.Localization.Strings.Main_NbSqliteTip;
                return;
            }

            FormatDpCsv.ToolTip = JalmeTra.App.Localization.Strings.Main_DpCsvTip;
            FormatDpXlsx.ToolTip = JalmeTra.App.Localization.Strings.Main_DpXlsxTip;
            FormatDpSqlite.ToolTip = JalmeTra.App.Localization.Strings.Main_DpSqliteTip;
        }

        /// <summary>
        /// Same flow as the DataPerfect export, including failure handling, trial accounting,
        /// history and cleanup. The differences are as follows. With a mirror folder, each file's
        /// output folder comes from NotebookExporter.ResolveOutputDirectory, using the mirror root
        /// and the file's relative path. The log lines use the Notebook label and carry no panel
        /// count.
        /// </summary>
        private async Task ExportNotebookAsync(
            List<WpdFileInfo> selectedFiles,
            string? mirrorOutputDir,
            bool isTrial,
            List<WpdFileInfo>? trialSkippedFiles,
            NotebookOutputFormat formats)
        {
            _isConversionRunning = true;
            SetPurchaseCtasEnabled(false);
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressChartsHost.Visibility = Visibility.Collapsed;
            ConversionProgressBar.IsIndeterminate = false;
            ConversionProgressBar.Value = 0;
            SetConversionFooter(true);
            DestinationPanel.IsEnabled = false;
            SourceWordPerfect.IsEnabled = false;
            SourceDataPerfect.IsEnabled = false;
            SourceNotebook.IsEnabled = false;
            DataPerfectFormatPanel.IsEnabled = false;

            _cancellationTokenSource = new CancellationTokenSource();
            var sw = Stopwatch.StartNew();
            var result = new ConversionResult();
            var notebooksExported = 0;
            string? completionFolder = mirrorOutputDir;

            try
            {
                var logPath = ConversionService.GetLogFilePath(App.Product);
                var logDir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                for (var i = 0; i < selectedFiles.Count; i++)
                {
                    _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    var file = selectedFiles[i];
                    var outputRoot = string.IsNullOrWhiteSpace(mirrorOutputDir)
                        ? file.Directory
                        : NotebookExporter.ResolveOutputDirectory(mirrorOutputDir, file.RelativePath);
                    // The completion folder is the mirror root rather than the per-file subfolder.
                    // When mirrorOutputDir is null, it is the first file's folder.
                    completionFolder ??= mirrorOutputDir ?? outputRoot;

                    ProgressFileText.Text = file.FileName;
                    ProgressCountText.Text = string.Format(Strings.Status_FilesOfFormat, i, selectedFiles.Count);
                    SetFooterStatus(string.Format(Strings.Status_ExportingDataPerfectFormat, file.FileName), true);

                    NotebookExportResult exportResult;
                    try
                    {
                        exportResult = await Task.Run(
                            () => NotebookExporter.Export(file.FullPath, outputRoot, formats),
                            _cancellationTokenSource.Token);
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                    {
                        result.FailedFiles.Add((file, outputRoot, ex.Message));
                        File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Notebook failed: {file.FileName}: {ex.Message}{Environment.NewLine}");
                        ConversionProgressBar.Value = ((i + 1) * 100.0) / selectedFiles.Count;
                        continue;
                    }

                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Notebook: {file.FileName} -> {outputRoot} ({exportResult.RecordCount} records){Environment.NewLine}");
                    foreach (var warning in exportResult.Warnings)
                    {
                        File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Notebook warning: {warning}{Environment.NewLine}");
                    }

                    if (exportResult.OutputFiles.Count == 0)
                    {
                        var message = exportResult.Warnings.Count > 0
                            ? string.Join("; ", exportResult.Warnings)
                            : Strings.Status_NotebookEmpty;
                        result.FailedFiles.Add((file, outputRoot, message));
                    }
                    else
                    {
                        // Counts source notebooks that produced at least one file; trial usage and
                        // lifetime totals use this count.
                        notebooksExported++;
                        foreach (var path in exportResult.OutputFiles)
                        {
                            long len = 0;
                            try
                            {
                                len = new FileInfo(path).Length;
                            }
                            catch
                            {
                                // ignored
                            }

                            result.SuccessfulFiles.Add(new ConversionFileResult
                            {
                                SourceFile = file,
                                OutputPath = path,
                                OutputFileSize = len,
                            });
                        }
                    }

                    ConversionProgressBar.Value = ((i + 1) * 100.0) / selectedFiles.Count;
                }

                if (trialSkippedFiles != null)
                {
                    foreach (var skipped in trialSkippedFiles)
                    {
                        result.SkippedFiles.Add((skipped, Localization.Strings.Status_TrialLimitReached));
                    }
                }

                if (isTrial && notebooksExported > 0)
                {
                    App.LicenseManager.RecordConversions(notebooksExported);
                }

                sw.Stop();
                var logSnapshot = ConversionHistory.SnapshotLogFile(logPath);
                _ = ConversionHistory.SaveSessionAsync(new ConversionSession
                {
                    Date = DateTime.Now,
                    Formats = DataPerfectFormatNames(ToDataPerfectFormats(formats)),
                    TotalFiles = result.TotalCount,
                    SuccessCount = result.SuccessCount,
                    FailedCount = result.FailureCount,
                    SkippedCount = result.SkippedCount,
                    ElapsedSeconds = sw.Elapsed.TotalSeconds,
                    TotalInputBytes = result.TotalInputSize,
                    TotalOutputBytes = result.TotalOutputSize,
                    LogFilePath = logSnapshot,
                });

                RecordLifetimeSuccessfulFormatJobs(notebooksExported);

                var trialSkippedCount = trialSkippedFiles?.Count ?? 0;
                // As for DataPerfect, Xlsx is reported when it was chosen and Csv in every other
                // case.
                var completionFormat = formats.HasFlag(NotebookOutputFormat.Xlsx)
                    ? OutputFormat.Xlsx
                    : OutputFormat.Csv;
                ShowCompletionDialog(result, sw.Elapsed, completionFolder, completionFormat, trialSkippedCount, logSnapshot);
            }
            catch (OperationCanceledException)
            {
                SetFooterStatus(Localization.LiveStatus.Cancelled(), false);
            }
            catch (Exception ex)
            {
                SetFooterStatus(Localization.LiveStatus.Failed(), false);
                StyledMessageBox.Show(string.Format(Strings.Msg_ConversionErrorFormat, ex.Message), Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error, this);
            }
            finally
            {
                _isConversionRunning = false;
                SetPurchaseCtasEnabled(true);
                RestoreConvertFormAfterProgress();
                ProgressChartsHost.Visibility = Visibility.Collapsed;
                ConversionProgressBar.IsIndeterminate = false;
                ProgressPanel.Visibility = Visibility.Collapsed;
                FooterAuxiliaryPanel.Visibility = Visibility.Visible;
                SetConversionFooter(false);
                ConvertButton.IsEnabled = true;
                DestinationPanel.IsEnabled = true;
                SourceWordPerfect.IsEnabled = true;
                SourceDataPerfect.IsEnabled = true;
                SourceNotebook.IsEnabled = true;
                ApplySourceKindChrome();
                RefreshLifetimeTotalDisplay();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Inverse of ToNotebookFormats: copies the three shared flags into the DataPerfect enum
        /// and drops anything else.
        /// </summary>
        private static DataPerfectOutputFormat ToDataPerfectFormats(NotebookOutputFormat formats)
        {
            var d = DataPerfectOutputFormat.None;
            if (formats.HasFlag(NotebookOutputFormat.Csv))
            {
                d |= DataPerfectOutputFormat.Csv;
            }

            if (formats.HasFlag(NotebookOutputFormat.Xlsx))
            {
                d |= DataPerfectOutputFormat.Xlsx;
            }

            if (formats.HasFlag(NotebookOutputFormat.Sqlite))
            {
                d |= DataPerfectOutputFormat.Sqlite;
            }

            return d;
        }

        /// <summary>
        /// The trial banner is refreshed before the dialog, so it already reflects conversions just
        /// recorded. The recent-libraries list is refreshed after the dialog call returns, and then
        /// the footer reports the success count.
        /// </summary>
        private void ShowCompletionDialog(
            ConversionResult result,
            TimeSpan elapsed,
            string? outputFolder,
            OutputFormat format,
            int trialSkippedCount = 0,
            string? sessionLogPath = null)
        {
            UpdateTrialBanner();
            CompletionDialog.Show(this, result, elapsed, outputFolder, format, trialSkippedCount, sessionLogPath);
            RefreshLibraryRecents();
            SetFooterStatus(Localization.LiveStatus.Completed(result.SuccessCount), false);
        }

        /// <summary>
        /// The license window is ignored while an export runs. The banner is refreshed only when
        /// the dialog returns true.
        /// </summary>
        private void OpenLicenseWindow_Click(object sender, RoutedEventArgs e)
        {
            if (_isConversionRunning)
            {
                return;
            }

            var win = new LicenseWindow
            {
                Owner = this,
            };
            if (win.ShowDialog() == true)
            {
                UpdateTrialBanner();
            }
        }

        /// <summary>
        /// async void because it is an event handler. Onboarding restarts only after the about
        /// window closes and only if it asked for it.
        /// </summary>
        private async void OpenAbout_Click(object sender, RoutedEventArgs e)
        {
            var about = new AboutWindow
            {
                Owner = this,
            };
            about.ShowDialog();
            if (about.RestartOnboardingRequested)
            {
                await ShowOnboardingAsync();
            }
        }

        private void OpenConversionLibrary_Click(object sender, RoutedEventArgs e)
        {
            App.OpenConversionLibrary(this, null);
        }

        /// <summary>
        /// The row's Tag must hold a non-blank folder path; other senders are ignored.
        /// </summary>
        private void OpenRecentLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: string path } || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            App.OpenConversionLibrary(this, path);
        }

        /// <summary>
        /// The path is looked up in this order: the Tag of the element the context menu opened on,
        /// then that element's RecentLibraryRow, then the menu item's own data context. Preview
        /// configuration is ensured before the library host is called.
        /// </summary>
        private void RemoveRecentLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
            {
                return;
            }

            string? path = null;
            if (menuItem.Parent is ContextMenu ctx && ctx.PlacementTarget is FrameworkElement fe)
            {
                path = fe.Tag as string ?? (fe.DataContext as RecentLibraryRow)?.FolderPath;
            }

            path ??= (menuItem.DataContext as RecentLibraryRow)?.FolderPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            App.EnsurePreviewConfigured();
            ConversionLibraryHost.RemoveRecentLibrary(path);
            RefreshLibraryRecents();
        }

        private void ClearRecentLibraries_Click(object sender, RoutedEventArgs e)
        {
            App.EnsurePreviewConfigured();
            ConversionLibraryHost.ClearRecentLibrary();
            RefreshLibraryRecents();
        }

        /// <summary>
        /// Reports false, with status left at its default, when preview support cannot be
        /// configured or any step throws. Callers treat any failure as "no trial status" instead of
        /// an error.
        /// </summary>
        private static bool TryGetSearchTrial(out SearchTrialStatus status)
        {
            status = default;
            try
            {
                App.EnsurePreviewConfigured();
                if (!PreviewBootstrap.IsConfigured)
                {
                    return false;
                }

                status = ConversionLibraryHost.GetSearchTrialStatus();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
