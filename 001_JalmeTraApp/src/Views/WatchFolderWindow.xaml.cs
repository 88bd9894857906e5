/*
 * Lets the user watch a folder and automatically convert detected WPD files into the output
 * formats ticked in this window. The constructor wires WatchFolderService events and fills the
 * controls from saved settings, and Loaded then initializes the conversion engine and resumes
 * watching if it was enabled last time. Each detection is marshalled to the UI thread and handed
 * to ConvertDetectedFiles. That method converts every file once per selected format, bills trial
 * quota at most once per file, then flushes the library index, saves a history session and
 * refreshes the main window's Recent panel. Start and stop persist the paths and enabled state,
 * and closing the window disposes the watch service.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Licensing;
using JalmeTra.Core.Services;

namespace JalmeTra.App.Views;

/// <summary>
/// Watch folder window for automatic WPD file conversion.
/// </summary>
public partial class WatchFolderWindow : Window
{
    /// <summary>
    /// Owned by this window and disposed in the Closing handler, so watching ends when the window
    /// closes.
    /// </summary>
    private readonly WatchFolderService _watchService = new();
    /// <summary>
    /// Conversions fail until InitAsync has run InitializeAsync on this instance, which is why
    /// _isInitialized gates ConvertDetectedFiles.
    /// </summary>
    private readonly ConversionService _conversionService = new() { PdfRenderer = App.PdfRenderer };
    /// <summary>
    /// Stays false until engine initialization succeeds, and ConvertDetectedFiles returns without
    /// converting anything while it is false.
    /// </summary>
    private bool _isInitialized;

    public WatchFolderWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        
        // Engine setup and auto-start run after the window has loaded, so the text boxes are
        // already filled by LoadSettings.
        Loaded += async (_, _) => await InitAsync();
        Closing += (_, _) => _watchService.Dispose();
        
        // The event can arrive off the UI thread, so the status refresh is marshalled
        // synchronously through the dispatcher.
        _watchService.StatusChanged += (_, _) => Dispatcher.Invoke(ShowWatchState);
        _watchService.FilesDetected += async (_, files) =>
        {
            // ConvertDetectedFiles is async void, so this dispatcher callback finishes once the
            // conversion reaches its first await, not when the batch ends.
            await Dispatcher.InvokeAsync(() =>
            {
                StatusText.Text = files.Count == 1
                    ? Strings.Watch_DetectedOne
                    : string.Format(Strings.Watch_DetectedManyFormat, files.Count);
                ConvertDetectedFiles(files);
            });
        };
        
        // Runs in the constructor so that WatchPathBox already holds the saved path when InitAsync
        // checks it for auto-start.
        LoadSettings();
    }

    private async Task InitAsync()
    {
        // Initialize the conversion engine for this session.
        _isInitialized = await _conversionService.InitializeAsync();
        // Watching can still be started with no engine, but detected files are then ignored.
        if (!_isInitialized)
        {
            AppendLog(Strings.Watch_LogEngineMissing);
        }
        else
        {
            AppendLog(Strings.Watch_LogReady);
        }
        
        // Auto-start if was enabled
        if (Settings.Default.WatchFolderEnabled && !string.IsNullOrEmpty(WatchPathBox.Text))
        {
            // Resumes watching only when it was running at the last save and a path is stored.
            StartWatching();
        }
    }

    /// <summary>
    /// The format boxes come from the shared LastOutputFormats setting with exact, case-sensitive
    /// name matches; for example, "Docx, Pdf" ticks only WatchDocx and WatchPdf. SaveSettings
    /// writes back only the paths and the enabled flag.
    /// </summary>
    private void LoadSettings()
    {
        WatchPathBox.Text = Settings.Default.WatchFolderPath;
        OutputPathBox.Text = Settings.Default.WatchFolderOutputDir;
        
        // Load output formats
        var formats = (Settings.Default.LastOutputFormats ?? "Docx").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        WatchDocx.IsChecked = formats.Contains("Docx");
        WatchPdf.IsChecked = formats.Contains("Pdf");
        WatchRtf.IsChecked = formats.Contains("Rtf");
        WatchTxt.IsChecked = formats.Contains("Txt");
        WatchHtml.IsChecked = formats.Contains("Html");
        WatchMd.IsChecked = formats.Contains("Markdown");
        WatchOdt.IsChecked = formats.Contains("Odt");
        WatchEpub.IsChecked = formats.Contains("Epub");

        // These two options are read again when Start is called, so changing them takes effect on
        // the next start.
        WatchSubfolders.IsChecked = Settings.Default.IncludeSubfolders;
        WatchDetectContent.IsChecked = Settings.Default.DetectWpdByContent;
    }

    private void SaveSettings()
    {
        Settings.Default.WatchFolderPath = WatchPathBox.Text;
        Settings.Default.WatchFolderOutputDir = OutputPathBox.Text;
        // Read after Start or Stop has run, so the saved flag reflects the service's actual state.
        Settings.Default.WatchFolderEnabled = _watchService.IsWatching;
        Settings.Default.Save();
    }

    /// <summary>
    /// Maps the watch-folder Output Formats checkboxes to <see cref="OutputFormat"/> values.
    /// Falls back to DOCX when nothing is checked so the watcher never produces zero output.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = new List<OutputFormat>();
        if (WatchDocx.IsChecked == true) formats.Add(OutputFormat.Docx);
        if (WatchPdf.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (WatchRtf.IsChecked == true) formats.Add(OutputFormat.Rtf);
        if (WatchTxt.IsChecked == true) formats.Add(OutputFormat.Txt);
        if (WatchHtml.IsChecked == true) formats.Add(OutputFormat.Html);
        if (WatchMd.IsChecked == true) formats.Add(OutputFormat.Markdown);
        if (WatchOdt.IsChecked == true) formats.Add(OutputFormat.Odt);
        if (WatchEpub.IsChecked == true) formats.Add(OutputFormat.Epub);

        if (formats.Count == 0)
            formats.Add(OutputFormat.Docx);

        return formats;
    }

    private void StartWatching()
    {
        // Whitespace is trimmed; a blank or non-existent folder shows a warning and leaves the
        // service untouched.
        var path = WatchPathBox.Text.Trim();
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            StyledMessageBox.Show(Strings.Watch_InvalidPath, 
                Strings.Watch_InvalidPathTitle, 
                MessageBoxButton.OK, MessageBoxImage.Warning, 
                this);
            return;
        }
        
        try
        {
            // If Start throws, the button text and the settings stay as they were and only the
            // error is logged.
            _watchService.Start(path, WatchSubfolders.IsChecked == true, WatchDetectContent.IsChecked == true);
            StartStopButton.Content = Strings.Watch_StopWatching;
            AppendLog(string.Format(Strings.Watch_LogStartedFormat, path));
            SaveSettings();
        }
        catch (Exception ex)
        {
            AppendLog(string.Format(Strings.Watch_LogErrorFormat, ex.Message));
        }
    }

    private void StopWatching()
    {
        _watchService.Stop();
        StartStopButton.Content = Strings.Watch_Start;
        AppendLog(Strings.Watch_LogStopped);
        SaveSettings();
    }

    /// <summary>
    /// Refreshes the status text from the watch service's current state. Called on the
    /// UI thread whenever the service raises StatusChanged. Shows the watched path while
    /// running and "Stopped" otherwise.
    /// </summary>
    private void ShowWatchState()
    {
        // The property pattern also requires a non-null WatchPath, so a running service with no
        // path still shows the stopped text.
        StatusText.Text = _watchService.IsWatching && _watchService.WatchPath is { } watchPath
            ? string.Format(Strings.Watch_WatchingFormat, watchPath)
            : Strings.Watch_StoppedStatus;
    }

    /// <summary>
    /// This is async void, so exceptions outside the per-format try reach the dispatcher, not the
    /// caller; a detected file that vanished before conversion is logged and skipped.
    /// </summary>
    private async void ConvertDetectedFiles(List<string> filePaths)
    {
        // Files detected before the engine is ready, or without an engine, are dropped without a
        // log entry.
        if (!_isInitialized) return;

        // Snapshot state before we dispatch so a flip from "trial" to "expired" mid-batch doesn't
        // decide whether the first file counts against quota.
        var licenseStatusBefore = App.LicenseManager.GetStatus();
        // An expired trial skips the whole batch, with no conversions, history or recents update.
        if (licenseStatusBefore.State == LicenseState.Expired)
        {
            AppendLog(Strings.Watch_LogTrialExpired);
            // Still surface the banner so the main window reflects the expired trial.
            UpdateOwnerTrialBanner();
            return;
        }
        
        var formats = GetSelectedFormats();
        // A blank output box means null, which selects SameFolder mode; any text selects
        // CustomFolder with the trimmed path.
        var outputPath = string.IsNullOrWhiteSpace(OutputPathBox.Text) ? null : OutputPathBox.Text.Trim();
        JalmeTra.Core.Conversion.OutputMode outputMode = outputPath is not null
            ? JalmeTra.Core.Conversion.OutputMode.CustomFolder
            : JalmeTra.Core.Conversion.OutputMode.SameFolder;

        var batchStopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Collects per-format results across all files; the session record and the Recent panel
        // are built from this.
        var aggregated = new JalmeTra.Core.Conversion.ConversionResult();
        // Holds the names of formats whose conversion call returned without throwing, each name
        // once.
        var completedFormats = new List<string>();

        foreach (var filePath in filePaths)
        {
            long fileSize;
            try
            {
                // A file removed since detection raises FileNotFoundException, an IOException, so
                // it is logged and skipped.
                fileSize = new FileInfo(filePath).Length;
            }
            catch (IOException ex)
            {
                AppendLog($"  {string.Format(Strings.Watch_LogExceptionFormat, ex.Message)}");
                continue;
            }

            // The relative path is just the file name, and the root passed to the converter below
            // is the file's own directory.
            var fileInfo = new JalmeTra.Core.Conversion.WpdFileInfo
            {
                FullPath = filePath,
                FileName = Path.GetFileName(filePath),
                RelativePath = Path.GetFileName(filePath),
                Directory = Path.GetDirectoryName(filePath) ?? "",
                FileSize = fileSize,
                IsSelected = true
            };

            // Cleared after every format attempt, including failures, so quota is billed only if
            // the first format in the list succeeds. For example, with Docx then Pdf, a failed
            // Docx and a converted Pdf record nothing.
            bool isFirstFormat = true;
            foreach (var format in formats)
            {
                try
                {
                    AppendLog(string.Format(Strings.Watch_LogConvertingFormat, fileInfo.FileName, format));
                    
                    // Converts one file in one format per call and overwrites existing outputs;
                    // each successful output is queued for the library index under the output
                    // folder or the file's directory.
                    var result = await _conversionService.ConvertParallelAsync(
                        new[] { fileInfo },
                        format,
                        outputMode,
                        outputPath,
                        fileInfo.Directory,
                        keepFolderStructure: true,
                        conflictResolution: JalmeTra.Core.Conversion.ConflictResolution.Overwrite,
                        onSuccessfulFile: converted => App.TryEnqueueLibraryIndex(
                            converted.OutputPath,
                            App.ResolveLibraryIndexRoot(outputPath, fileInfo.Directory)));

                    foreach (var converted in result.SuccessfulFiles)
                        aggregated.SuccessfulFiles.Add(converted);
                    foreach (var failure in result.FailedFiles)
                        aggregated.FailedFiles.Add(failure);
                    // Stores enum names such as "Pdf" for the session record.
                    if (!completedFormats.Contains(format.ToString()))
                        completedFormats.Add(format.ToString());

                    if (result.SuccessCount > 0)
                    {
                        AppendLog($"  {string.Format(Strings.Watch_LogConvertedFormat, fileInfo.FileName, format)}");
                        // Watch-folder conversions record quota here as well.
                        // Only count the first format so multi-format watch runs don't
                        // double/triple-bill an input file.
                        if (isFirstFormat && licenseStatusBefore.State == LicenseState.Trial)
                        {
                            App.LicenseManager.RecordConversions(1);
                            UpdateOwnerTrialBanner();
                        }
                    }
                    else
                    {
                        // Uses the first failure's error, or the localized unknown-error text if
                        // it has none.
                        var reason = result.FailedFiles.FirstOrDefault().Error ?? Strings.Watch_UnknownError;
                        AppendLog($"  {string.Format(Strings.Watch_LogFailedFormat, fileInfo.FileName, reason)}");
                    }
                }
                catch (Exception ex)
                {
                    AppendLog($"  {string.Format(Strings.Watch_LogExceptionFormat, ex.Message)}");
                }
                // Placed after the try/catch so an exception on the first format also ends its
                // chance to bill quota.
                isFirstFormat = false;
            }
        }

        batchStopwatch.Stop();

        // Deferred library index flush for this watch-folder batch, rooted at the
        // configured output folder or the watched folder for same-folder output.
        var watchIndexRoot = App.ResolveLibraryIndexRoot(outputPath, filePaths.Count > 0 ? Path.GetDirectoryName(filePaths[0]) : outputPath);
        App.TryFlushLibraryIndexInBackground(aggregated.SuccessfulFiles.Select(f => f.OutputPath), watchIndexRoot);

        // Persist a session record for the watch-folder batch (the user's auto-run work) and
        // update the MainWindow Recent panel via CompletionDialog.RememberResultAndRefreshRecents
        // so watch-folder runs aren't missing from the UI.
        if (aggregated.SuccessCount > 0 || aggregated.FailureCount > 0)
        {
            try
            {
                // Copies the current conversion log so the session keeps its own log file.
                var snapshotPath = JalmeTra.Core.Services.ConversionHistory.SnapshotLogFile(
                    JalmeTra.Core.Conversion.ConversionService.GetLogFilePath());
                // The save task is discarded rather than awaited, so the surrounding catch only
                // sees exceptions thrown before it returns.
                _ = JalmeTra.Core.Services.ConversionHistory.SaveSessionAsync(new JalmeTra.Core.Services.ConversionSession
                {
                    Date = DateTime.Now,
                    Formats = completedFormats,
                    TotalFiles = aggregated.TotalCount,
                    SuccessCount = aggregated.SuccessCount,
                    FailedCount = aggregated.FailureCount,
                    SkippedCount = aggregated.SkippedCount,
                    ElapsedSeconds = batchStopwatch.Elapsed.TotalSeconds,
                    TotalInputBytes = aggregated.TotalInputSize,
                    TotalOutputBytes = aggregated.TotalOutputSize,
                    LogFilePath = snapshotPath
                });
            }
            catch { /* non-fatal — session save must never break the watch flow */ }
        }

        // Remember the batch result and refresh the MainWindow Recent panel.
        var firstPath = filePaths.Select(Path.GetDirectoryName).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));
        // Uses the first detected file with a non-blank directory as the fallback root.
        var rememberedIndexRoot = App.ResolveLibraryIndexRoot(outputPath, firstPath);
        // Runs even when no file was converted, unlike the session save above.
        CompletionDialog.RememberResultAndRefreshRecents(this, aggregated, batchStopwatch.Elapsed, rememberedIndexRoot);
    }

    private void AppendLog(string message)
    {
        // Timestamps use local time in 24-hour format.
        var time = DateTime.Now.ToString("HH:mm:ss");
        LogText.Text += $"[{time}] {message}\n";
        // ScrollToEnd keeps the newest entry visible; the null check covers a scroll viewer that
        // does not exist yet.
        LogScrollViewer?.ScrollToEnd();
    }

    private void UpdateOwnerTrialBanner()
    {
        // The banner is only refreshed when this window's owner is the main window.
        if (Owner is MainWindow main)
        {
            try { main.UpdateTrialBanner(); } catch { /* banner refresh must never break a watch tick */ }
        }
    }

    private void StartStop_Click(object sender, RoutedEventArgs e)
    {
        // Toggles on the service's own state rather than the button text.
        if (_watchService.IsWatching)
            StopWatching();
        else
            StartWatching();
    }

    private void BrowseWatch_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the current path; cancelling or choosing an empty path leaves the
        // box unchanged.
        var dialog = new FolderBrowserWindow(WatchPathBox.Text) { Owner = this };
        dialog.ConfigureForWatchFolder();
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
        {
            WatchPathBox.Text = dialog.SelectedPath;
        }
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(OutputPathBox.Text) { Owner = this };
        dialog.ConfigureForOutputFolder();
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
        {
            OutputPathBox.Text = dialog.SelectedPath;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
