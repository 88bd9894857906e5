/*
 * Shows one or more chosen files or folders in a small window and converts them to every checked
 * output format. The constructors store deduplicated full paths first, because the summary, the
 * default output folder and the conversion base path all read from that list, with the first entry
 * taking precedence. Saved settings restore the format checkboxes and the output folder, and the
 * license state can disable the Convert button. Convert_Click saves preferences, checks the
 * license, starts the engine and collects WPD files from folder scans or direct paths. It then
 * runs one parallel pass per format, merges the results, and finishes by indexing outputs, writing
 * history and showing the completion panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Licensing;
using JalmeTra.Core.Services;

namespace JalmeTra.App.Views;

/// <summary>
/// Compact conversion window for the selected files and folders.
/// </summary>
public partial class QuickConvertWindow : Window
{
    /// <summary>
    /// Holds absolute paths with no case-insensitive duplicates; index 0 sets the default output
    /// folder and the default base path for conversion.
    /// </summary>
    private readonly List<string> _inputPaths = new();
    /// <summary>
    /// Becomes true once any added path is an existing directory and is never reset, so together
    /// with the path count it picks the summary layout.
    /// </summary>
    private bool _hasDirectory;
    /// <summary>
    /// One service instance serves every Convert click; InitializeAsync is awaited again at the
    /// start of each run.
    /// </summary>
    private readonly ConversionService _conversionService = new() { PdfRenderer = App.PdfRenderer };
    /// <summary>
    /// A new source is created for each run; it stays null until the first run, so Cancel_Click
    /// uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stays null until InitializeOutputDir runs; afterwards it holds either the saved setting, the
    /// user's pick or a folder derived from the first input.
    /// </summary>
    private string? _outputDir;
    /// <summary>
    /// While true, Format_Changed ignores checkbox changes, so changes made in code are not undone
    /// by the at-least-one-format rule.
    /// </summary>
    private bool _suppressFormatCheck;

    /// <summary>
    /// The path must be added before PopulateFileInfo and InitializeOutputDir, because both index
    /// _inputPaths[0]; UpdateLicenseStatus runs last and may disable ConvertButton.
    /// </summary>
    public QuickConvertWindow(string inputPath)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        AddPathInternal(inputPath);
        PopulateFileInfo();
        LoadSavedFormats();
        InitializeOutputDir();
        UpdateLicenseStatus();
    }

    /// <summary>
    /// Multi-file constructor for when user selects multiple files/folders.
    /// </summary>
    public QuickConvertWindow(IEnumerable<string> inputPaths) : this(inputPaths.First())
    {
        // Add remaining paths beyond the first
        foreach (var path in inputPaths.Skip(1))
            AddPathInternal(path);
        // Runs the summary again because the chained constructor only described the first path;
        // the output folder is left as it was derived from that first path.
        PopulateFileInfo();
    }

    private void AddPathInternal(string path)
    {
        // Normalizing to a full path makes relative and absolute spellings of the same item
        // compare equal, so "docs\..\a.wpd" and "a.wpd" in the same working folder are stored
        // once.
        var full = Path.GetFullPath(path);
        if (!_inputPaths.Contains(full, StringComparer.OrdinalIgnoreCase))
        {
            _inputPaths.Add(full);
            // A path that does not exist as a directory, including one that does not exist at all,
            // is treated as a file here.
            if (Directory.Exists(full)) _hasDirectory = true;
        }
    }

    /// <summary>Adds another file or folder to the batch.</summary>
    public void AddInputPath(string path)
    {
        // After adding, the summary and output folder are recomputed; a saved output folder still
        // wins, and otherwise an existing current choice is kept.
        AddPathInternal(path);
        PopulateFileInfo();
        InitializeOutputDir();
    }

    private void UpdateLicenseStatus()
    {
        // Only these three states change the label; any other state leaves the text and colour as
        // they were.
        var status = App.LicenseManager.GetStatus();
        switch (status.State)
        {
            case LicenseState.Licensed:
                LicenseStatusText.Text = Localization.Strings.Quick_Licensed;
                LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                break;
            case LicenseState.Trial:
                LicenseStatusText.Text = string.Format(JalmeTra.App.Localization.Strings.Quick_TrialFormat, status.TrialFilesRemaining, App.LicenseManager.TrialFileLimit);
                // The warning colour starts at five or fewer remaining files, so 5 remaining shows
                // the warning brush and 6 shows the secondary brush.
                LicenseStatusText.Foreground = status.TrialFilesRemaining <= 5
                    ? (System.Windows.Media.Brush)FindResource("WarningBrush")
                    : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                break;
            case LicenseState.TrialExpired:
                LicenseStatusText.Text = Strings.Quick_TrialExpiredStatus;
                LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
                // This is the only place the button is disabled for an expired trial; nothing in
                // this switch enables it again.
                ConvertButton.IsEnabled = false;
                break;
        }
    }

    private void PopulateFileInfo()
    {
        // Picks one of three layouts: a single file, a single folder, or a mixed or multiple
        // selection.
        if (_inputPaths.Count == 1 && !_hasDirectory)
        {
            // Single file
            var fileInfo = new FileInfo(_inputPaths[0]);
            FileNameText.Text = fileInfo.Name;
            FileInfoText.Text = FormatSize(fileInfo.Length);
        }
        else if (_inputPaths.Count == 1 && _hasDirectory)
        {
            // Single folder
            var dirInfo = new DirectoryInfo(_inputPaths[0]);
            FileNameText.Text = dirInfo.Name;
            try
            {
                // Counts files only by the .wpd extension in all subfolders; when none match, the
                // text says the folder will be scanned by content, and any exception during the
                // search falls back to the plain folder label.
                var fileCount = dirInfo.GetFiles("*.wpd", SearchOption.AllDirectories).Length;
                FileInfoText.Text = fileCount > 0
                    ? string.Format(
                        fileCount == 1 ? Strings.Quick_FolderSourceFoundOneFormat : Strings.Quick_FolderSourceFoundManyFormat,
                        fileCount,
                        ".wpd")
                    : string.Format(Strings.Quick_FolderScanByContentFormat, "WPD");
            }
            catch
            {
                FileInfoText.Text = Strings.Quick_Folder;
            }
        }
        else
        {
            // Multiple items (mixed file/folder selection)
            var fileCount = _inputPaths.Count(p => File.Exists(p));
            // A path that no longer exists is counted as neither a file nor a folder.
            var folderCount = _inputPaths.Count(p => Directory.Exists(p));
            FileNameText.Text = string.Format(Strings.Quick_ItemsSelectedFormat, _inputPaths.Count);
            var parts = new List<string>();
            if (fileCount > 0)
                parts.Add(string.Format(
                    fileCount == 1 ? Strings.FileBrowser_FileCountOne : Strings.FileBrowser_FileCountMany,
                    fileCount));
            if (folderCount > 0)
                parts.Add(string.Format(
                    folderCount == 1 ? Strings.Quick_FolderCountOneFormat : Strings.Quick_FolderCountManyFormat,
                    folderCount));
            // Only direct file inputs add to the size, so folders contribute nothing; two files of
            // 1,000 and 2,000 bytes give 3,000, shown as "2.9 KB".
            var totalSize = _inputPaths.Where(File.Exists).Sum(p => new FileInfo(p).Length);
            if (totalSize > 0)
                parts.Add(FormatSize(totalSize));
            FileInfoText.Text = string.Join(" · ", parts);
        }
    }

    private void InitializeOutputDir()
    {
        // Use persisted last-used output directory if it exists
        var saved = Properties.Settings.Default.LastQuickOutputDir;
        // A saved folder that still exists takes priority over everything else; otherwise a
        // current choice is kept if it still exists, and only then is a default derived.
        if (!string.IsNullOrEmpty(saved) && Directory.Exists(saved))
        {
            _outputDir = saved;
        }
        else if (_outputDir == null || !Directory.Exists(_outputDir))
        {
            // Default output directory: alongside the first item (or its parent for files)
            var firstPath = _inputPaths[0];
            // A folder input becomes its own output folder, and a file input uses its parent;
            // GetDirectoryName returns null for a root path, which then falls back to the path
            // itself.
            _outputDir = Directory.Exists(firstPath)
                ? firstPath
                : Path.GetDirectoryName(firstPath) ?? firstPath;
        }
        OutputDirText.Text = _outputDir;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // The browser opens at the current output folder and is owned by this window, so it shows
        // as a modal child.
        var browserWindow = new FolderBrowserWindow(_outputDir)
        {
            Owner = this
        };
        browserWindow.ConfigureForOutputFolder();

        // Only a confirmed, non-empty selection changes anything; cancelling leaves both the field
        // and the saved setting unchanged.
        if (browserWindow.ShowDialog() == true && !string.IsNullOrEmpty(browserWindow.SelectedPath))
        {
            _outputDir = browserWindow.SelectedPath;
            OutputDirText.Text = _outputDir;
            // Save for next time
            var settings = Properties.Settings.Default;
            // Saving right away means later calls to InitializeOutputDir, such as from
            // AddInputPath, keep this choice.
            settings.LastQuickOutputDir = _outputDir;
            settings.Save();
        }
    }

    private void LoadSavedFormats()
    {
        var saved = Properties.Settings.Default.LastOutputFormats;
        // With nothing saved, the checkbox defaults from the XAML stay in place.
        if (string.IsNullOrEmpty(saved)) return;

        // Suppression lets every box be cleared without Format_Changed re-checking the last one.
        _suppressFormatCheck = true;
        // Clear defaults first
        FormatDocx.IsChecked = false;
        FormatPdf.IsChecked = false;
        FormatRtf.IsChecked = false;
        FormatTxt.IsChecked = false;
        FormatHtml.IsChecked = false;
        FormatMarkdown.IsChecked = false;
        FormatOdt.IsChecked = false;
        FormatEpub.IsChecked = false;

        // The setting holds enum names joined by commas, for example "Docx,Pdf"; matching ignores
        // case and unknown names are skipped.
        foreach (var fmt in saved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (fmt.ToLower())
            {
                case "docx": FormatDocx.IsChecked = true; break;
                case "pdf": FormatPdf.IsChecked = true; break;
                case "rtf": FormatRtf.IsChecked = true; break;
                case "txt": FormatTxt.IsChecked = true; break;
                case "html": FormatHtml.IsChecked = true; break;
                case "markdown": FormatMarkdown.IsChecked = true; break;
                case "odt": FormatOdt.IsChecked = true; break;
                case "epub": FormatEpub.IsChecked = true; break;
            }
        }
        // Once the flag is cleared, an empty result from the saved list still leaves DOCX checked,
        // so at least one format is always selected after loading.
        _suppressFormatCheck = false;

        // Safety: at least one must be checked
        if (GetSelectedFormats().Count == 0)
            FormatDocx.IsChecked = true;
    }

    /// <summary>
    /// The order of these checks sets both the order in which formats are converted and the order
    /// of the saved string; the null checks allow calls before the named controls are assigned.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = new List<OutputFormat>();
        if (FormatDocx?.IsChecked == true) formats.Add(OutputFormat.Docx);
        if (FormatPdf?.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (FormatRtf?.IsChecked == true) formats.Add(OutputFormat.Rtf);
        if (FormatTxt?.IsChecked == true) formats.Add(OutputFormat.Txt);
        if (FormatOdt?.IsChecked == true) formats.Add(OutputFormat.Odt);
        if (FormatHtml?.IsChecked == true) formats.Add(OutputFormat.Html);
        if (FormatMarkdown?.IsChecked == true) formats.Add(OutputFormat.Markdown);
        if (FormatEpub?.IsChecked == true) formats.Add(OutputFormat.Epub);
        return formats;
    }

    private void Format_Changed(object sender, RoutedEventArgs e)
    {
        // Prevent unchecking when it would leave zero formats
        if (_suppressFormatCheck) return;
        // Undoing an uncheck that would leave no format selected sets the suppress flag, so the
        // re-check does not come back into this handler.
        if (sender is System.Windows.Controls.Primitives.ToggleButton tb &&
            tb.IsChecked == false && GetSelectedFormats().Count == 0)
        {
            _suppressFormatCheck = true;
            tb.IsChecked = true;
            _suppressFormatCheck = false;
        }
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        var formats = GetSelectedFormats();
        if (formats.Count == 0)
        {
            return;
        }
        var formatNames = formats.Select(f => f.ToString()).ToList();

        // Save preferences for next time
        var settings = Properties.Settings.Default;
        // Preferences are saved before the license check and engine start, so they persist even if
        // the run stops early.
        settings.LastOutputFormats = string.Join(",", formatNames);
        if (!string.IsNullOrEmpty(_outputDir))
            settings.LastQuickOutputDir = _outputDir;
        settings.Save();

        // Check license status — abort if trial expired
        var licenseStatus = App.LicenseManager.GetStatus();
        // The license is read again at click time, because the status shown when the window opened
        // may be stale.
        if (licenseStatus.State == LicenseState.TrialExpired)
        {
            StyledMessageBox.Show(
                Strings.Msg_TrialExpiredPurchase,
                Strings.Msg_TrialExpiredTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
            return;
        }

        // Show progress, hide buttons
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressText.Text = Strings.Quick_Initializing;
        ConvertButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;

        // Initialize engine
        var initialized = await _conversionService.InitializeAsync();
        // If the engine fails to start, the UI goes back to its idle state before the error is
        // shown, so the user can try again.
        if (!initialized)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            ConvertButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Collapsed;
            StyledMessageBox.Show(Strings.Engine_NotFoundShort, Strings.Msg_EngineMissingTitle, MessageBoxButton.OK, MessageBoxImage.Error, this);
            return;
        }

        // Scan for WPD files (or use direct file paths)
        ProgressText.Text = Strings.Quick_ScanningFiles;
        var scanner = new DirectoryScanner();
        var files = new List<WpdFileInfo>();
        // Default to the first input's parent as base path; the first input replaces it when it is a scanned folder.
        var rootPath = Path.GetDirectoryName(_inputPaths[0]) ?? _inputPaths[0];

        foreach (var inputPath in _inputPaths)
        {
            if (Directory.Exists(inputPath))
            {
                // Folders go through the scanner and add its selected files; a scan that fails
                // adds nothing and produces no message.
                var scanResult = await scanner.ScanAsync(inputPath);
                if (scanResult.Success && scanResult.RootFolder != null)
                {
                    files.AddRange(scanner.GetSelectedFiles(scanResult.RootFolder));
                    // The first input replaces the base path only when it is a folder that scanned
                    // successfully; otherwise the base stays the first input's parent.
                    if (string.Equals(inputPath, _inputPaths[0], StringComparison.OrdinalIgnoreCase))
                        rootPath = inputPath;
                }
            }
            else if (File.Exists(inputPath))
            {
                // A file chosen directly is added without any extension check, and its relative
                // path is just its name.
                var fi = new FileInfo(inputPath);
                files.Add(new WpdFileInfo
                {
                    FileName = fi.Name,
                    FullPath = fi.FullName,
                    RelativePath = fi.Name,
                    Directory = fi.DirectoryName ?? "",
                    FileSize = fi.Length,
                    IsSelected = true
                });
            }
        }

        if (files.Count == 0)
        {
            ShowError(Strings.Status_NoWpdFound);
            return;
        }

        // Apply trial file limit
        if (licenseStatus.State == LicenseState.Trial && files.Count > licenseStatus.TrialFilesRemaining)
        {
            // In trial mode the list is cut to the remaining allowance in scan order; for example,
            // 12 files with 10 remaining converts the first 10.
            files = files.Take(licenseStatus.TrialFilesRemaining).ToList();
        }

        // Start conversion (multi-format loop)
        _cts = new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();
        // Progress counts file-and-format pairs: 10 files in 3 formats gives 30 steps.
        var totalSteps = files.Count * formats.Count;
        var aggregated = new ConversionResult();

        ProgressText.Text = string.Format(Strings.Quick_ConvertingFilesFormat, files.Count, formats.Count);

        try
        {
            for (var fi = 0; fi < formats.Count; fi++)
            {
                var format = formats[fi];
                // Each pass starts its progress where the previous one ended; the second format
                // (fi = 1) with 10 files starts at step 10.
                var passOffset = fi * files.Count;

                var progressWindow = new System.Progress<ParallelConversionProgress>(p =>
                {
                    var stepDone = passOffset + p.CompletedCount;
                    // Worked example: offset 10 plus 5 completed out of 30 steps gives 15 steps
                    // and 50 percent.
                    var percent = totalSteps > 0 ? (int)(stepDone * 100.0 / totalSteps) : 0;
                    ConvertProgress.Value = percent;
                    var activity = string.IsNullOrEmpty(p.ActivityMessage) ? p.StatusMessage : p.ActivityMessage;
                    ProgressText.Text = string.Format(Strings.Quick_ProgressFormat, activity, stepDone, totalSteps, percent);
                });

                // If an output directory other than the source root was chosen, use it.
                // Otherwise converted files go next to their sources.
                var useOutputFolder = !string.Equals(
                    Path.GetFullPath(_outputDir ?? rootPath),
                    Path.GetFullPath(rootPath),
                    StringComparison.OrdinalIgnoreCase);
                // Output goes to the chosen folder only when it differs from the base path; for a
                // single file C:\Docs\a.wpd with the default output folder C:\Docs, the paths
                // match and output is written beside the sources.
                var outMode = useOutputFolder
                    ? OutputMode.OutputFolder
                    : OutputMode.MixedInSourceFolder;
                var outDir = useOutputFolder ? _outputDir : null;

                // Existing outputs are overwritten, each successful file is queued for library
                // indexing as it finishes, and cancelling the token ends the run with
                // OperationCanceledException.
                var formatResult = await _conversionService.ConvertParallelAsync(
                    files, format, outMode, outDir,
                    rootPath, true, ConflictResolution.Overwrite,
                    progressWindow, _cts.Token,
                    onSuccessfulFile: @file => App.TryEnqueueLibraryIndex(@file.OutputPath, App.ResolveLibraryIndexRoot(outDir, rootPath)));

                // Results are merged across all passes, so the totals count file-and-format pairs
                // rather than distinct input files.
                foreach (var s in formatResult.SuccessfulFiles) aggregated.SuccessfulFiles.Add(s);
                foreach (var f in formatResult.FailedFiles) aggregated.FailedFiles.Add(f);
                foreach (var sk in formatResult.SkippedFiles) aggregated.SkippedFiles.Add(sk);

                // Trial usage is recorded only after the first format pass, so a file converted to
                // several formats counts once; for example, 10 successes in pass one records 10.
                if (fi == 0 && licenseStatus.State == LicenseState.Trial && formatResult.SuccessCount > 0)
                {
                    App.LicenseManager.RecordConversions(formatResult.SuccessCount);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancel, outputs already queued are still flushed to the index, the error path
            // puts the idle UI back, and no history is saved.
            App.TryFlushLibraryIndexInBackground();
            ShowError(Strings.Quick_Cancelled);
            return;
        }

        // After a full run, every successful output is handed over for indexing under the same
        // root used for the refresh below.
        App.TryFlushLibraryIndexInBackground(
            aggregated.SuccessfulFiles.Select(f => f.OutputPath),
            App.ResolveLibraryIndexRoot(_outputDir, rootPath));

        stopwatch.Stop();

        // Update license display after conversions
        UpdateLicenseStatus();

        // Save conversion history
        var logPath = JalmeTra.Core.Services.ConversionHistory.SnapshotLogFile(ConversionService.GetLogFilePath());
        _ = ConversionHistory.SaveSessionAsync(new ConversionSession
        {
            Date = DateTime.Now,
            Formats = formatNames,
            TotalFiles = aggregated.TotalCount,
            SuccessCount = aggregated.SuccessCount,
            FailedCount = aggregated.FailureCount,
            SkippedCount = aggregated.SkippedCount,
            ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
            TotalInputBytes = aggregated.TotalInputSize,
            TotalOutputBytes = aggregated.TotalOutputSize,
            LogFilePath = logPath
        });

        // Show completion — swap buttons
        ConvertProgress.Value = 100;
        // On completion, the progress and Convert controls are replaced by the completion panel,
        // the open-folder button and the close button.
        ProgressPanel.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        ConvertButton.Visibility = Visibility.Collapsed;
        CompletionPanel.Visibility = Visibility.Visible;
        OpenFolderButton.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;

        // Only failures switch to the warning text; skipped files still count as a clean
        // completion.
        if (aggregated.FailureCount == 0)
        {
            CompletionText.Text = JalmeTra.App.Localization.Strings.Quick_Complete;
            CompletionText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }
        else
        {
            CompletionText.Text = JalmeTra.App.Localization.Strings.Quick_FinishedErrors;
            CompletionText.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
        }

        // Format names are shown in capitals, for example "DOCX, PDF".
        var formatList = string.Join(", ", formatNames.Select(f => f.ToUpper()));
        CompletionDetails.Text = string.Format(JalmeTra.App.Localization.Strings.Status_ConversionSummary,
            aggregated.SuccessCount, aggregated.FailureCount, formatList, stopwatch.Elapsed.TotalSeconds);

        var quickRefreshRoot = App.ResolveLibraryIndexRoot(_outputDir, rootPath);
        CompletionDialog.RememberResultAndRefreshRecents(this, aggregated, stopwatch.Elapsed, quickRefreshRoot);
    }

    /// <summary>
    /// Puts the window back to its idle state so the user can change settings and run again.
    /// </summary>
    private void ShowError(string message)
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        ConvertButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Collapsed;
        StyledMessageBox.Show(message, Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error, this);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // There may be no run yet, hence the null check; cancelling only signals the token that
        // the running pass observes.
        _cts?.Cancel();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The shell opens the folder held in _outputDir; when outputs were written beside their
        // sources, this is the folder that was shown as the output folder.
        if (!string.IsNullOrEmpty(_outputDir) && Directory.Exists(_outputDir))
        {
            Process.Start(new ProcessStartInfo { FileName = _outputDir, UseShellExecute = true });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string FormatSize(long bytes)
    {
        // Thresholds are binary: 1,023 shows "1023 B", 1,536 shows "1.5 KB", and 5,242,880 shows
        // "5.0 MB".
        return bytes switch
        {
            >= 1024 * 1024 => $"{bytes / (1024.0 * 1024.0):F1} MB",
            >= 1024 => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }
}
