/*
 * Lets the user start and stop watching a folder. Each batch of new files the watcher reports is
 * converted through the UI dispatcher, once per format saved in the settings. Outputs are written
 * beside their sources, and name clashes are auto-renamed. Trial users get at most their remaining
 * allowance per batch, and charged conversions are recorded after each pass. Results and failures
 * go to an in-window log with the newest line on top.
 */
using System.Windows;
using HEICConverter.Core.Conversion;
using HEICConverter.Core.Licensing;
using JalmeTra.Core.Services;

namespace HEICConverter.App.Views;

/// <summary>
/// Watches a folder while open and converts each new HEIC photo next to itself, to the formats chosen
/// in the main window, within the trial allowance.
/// </summary>
public partial class WatchedFolderSettingsDialog : Window
{
    private readonly WatchFolderService _watchService = new(HeicProduct.Configuration);
    private readonly ConversionService _conversionService = new();
    private readonly DirectoryScanner _scanner = new();

    public WatchedFolderSettingsDialog()
    {
        InitializeComponent();
        FolderBox.Text = Settings.Default.LastInputDirectory;
        // Closing the window disposes the watcher, so watching ends with the dialog.
        Closing += (_, _) => _watchService.Dispose();
        // Marshalled to the UI thread so the handler can touch controls whatever thread raises the
        // event. The label and the button both follow IsWatching.
        _watchService.StatusChanged += (_, _) => Dispatcher.Invoke(() =>
        {
            StatusText.Text = _watchService.IsWatching ? $"Watching {_watchService.WatchPath}" : "Stopped";
            StartStopButton.Content = _watchService.IsWatching ? "Stop watching" : "Start watching";
        });
        // Queued on the dispatcher rather than awaited, so the watcher's event handler returns at
        // once.
        _watchService.FilesDetected += (_, files) => Dispatcher.InvokeAsync(() => ConvertAsync(files));
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Helpers.FolderBrowserDialog { Owner = this, InitialPath = FolderBox.Text };
        if (dialog.ShowDialog() == true)
            FolderBox.Text = dialog.SelectedPath;
    }

    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (_watchService.IsWatching)
        {
            _watchService.Stop();
            return;
        }
        // These checks run only when starting; stopping needs neither the folder nor ImageMagick.
        if (!System.IO.Directory.Exists(FolderBox.Text))
        {
            Log("Choose an existing folder first.");
            return;
        }
        if (!await _conversionService.InitializeAsync())
        {
            Log("ImageMagick was not found.");
            return;
        }
        _watchService.Start(FolderBox.Text, SubfoldersCheck.IsChecked == true, false);
    }

    private async Task ConvertAsync(List<string> paths)
    {
        var status = App.LicenseManager.GetStatus();
        if (!App.LicenseManager.CanConvert())
        {
            Log($"Trial limit reached; {paths.Count} file(s) not converted.");
            return;
        }
        // Records are made relative to the watched folder, or to an empty base when no folder is
        // set.
        var files = paths.Select(p => _scanner.GetFileInfo(p, _watchService.WatchPath ?? "")).ToList();
        // Uses the status read before conversion. With 3 files left and 5 detected, only the first
        // 3 are converted and the other 2 are dropped without a log line.
        if (status.State == LicenseState.Trial)
            files = files.Take(status.TrialFilesRemaining).ToList();
        // "Png,Foo,Pdf" gives Png and Pdf. An empty or fully unparsable setting falls back to Jpg
        // alone.
        var formats = (Settings.Default.SelectedFormats ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => Enum.TryParse<OutputFormat>(f, out var format) ? format : (OutputFormat?)null)
            .OfType<OutputFormat>().DefaultIfEmpty(OutputFormat.Jpg).ToList();

        for (var i = 0; i < formats.Count; i++)
        {
            // Passes run one after another, each on a worker thread with an empty progress sink
            // and no cancellation.
            var result = await Task.Run(() => _conversionService.ConvertParallelAsync(files, formats[i], OutputMode.Alongside, null,
                _watchService.WatchPath ?? "", false, ConflictResolution.AutoRename, new Progress<ParallelConversionProgress>(),
                CancellationToken.None, true));
            // The charge depends on the trial state read before the batch, whether this is the
            // first pass, and the pass's success count. Only a positive charge is recorded.
            var charge = TrialPassAccounting.FilesToRecord(status.State == LicenseState.Trial, i == 0, result.SuccessCount);
            if (charge > 0)
                App.LicenseManager.RecordConversions(charge);
            foreach (var f in result.SuccessfulFiles)
                Log($"Converted {f.SourceFile.FileName} → {f.OutputFileName}");
            foreach (var (file, _, error) in result.FailedFiles)
                Log($"Failed {file.FileName}: {error}");
        }
    }

    /// <summary>
    /// Inserting at index 0 keeps the newest line at the top, with a local time stamp.
    /// </summary>
    private void Log(string line) => LogList.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}");
}
