/*
 * Shows the summary window for a finished file conversion run and turns its ConversionResult into
 * on-screen counts, a plain-text log, a history entry and printable reports. The constructor
 * stores the run data in read-only fields and computes a timestamped log path under local
 * application data. When persistSession is true, it writes the log before filling the counters and
 * then saves the session to history; both steps swallow their own errors. Later button handlers
 * reuse the same fields to open the log, open the export folder, or render a QuestPDF report and
 * offer to open it. An HTML renderer builds the same figures as one string. Every total shown or
 * written is the sum of the success, failure and skipped counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using HEICConverter.Core.Conversion;
using HEICConverter.Core.History;
using QuestPDF.Fluent;

namespace HEICConverter.App.Views;

public partial class ConversionCompleteDialog : Window
{
    /// <summary>
    /// The run's outcome: every count, file list and size in the window, the log, the history entry
    /// and both reports is read from this object.
    /// </summary>
    private readonly ConversionResult _result;
    /// <summary>
    /// Destination folder of the run; it may be null or empty, in which case the log leaves out the
    /// folder line and the folder button stays collapsed.
    /// </summary>
    private readonly string _outputFolder;
    private readonly OutputFormat _format;
    private readonly OutputMode _mode;
    /// <summary>
    /// Used in four ways: the on-screen minutes:seconds text, the seconds in the log and reports,
    /// the ElapsedSeconds of the history entry, and the files-per-minute rate.
    /// </summary>
    private readonly TimeSpan _elapsedTime;
    /// <summary>
    /// Set in the constructor even when persistSession is false; then no file is written there, and
    /// ViewLogButton_Click reports that the log was not found.
    /// </summary>
    private readonly string _logFilePath;

    /// <summary>
    /// Shows the conversion-complete summary window.
    /// </summary>
    /// <param name="persistSession">
    /// When true (default), the dialog writes a log file in %LOCALAPPDATA%\HEICConverter and
    /// saves the run to the conversion history.
    /// </param>
    public ConversionCompleteDialog(
        ConversionResult result,
        string outputFolder,
        OutputFormat format,
        OutputMode mode,
        TimeSpan elapsedTime,
        bool persistSession = true)
    {
        // Must run before anything else so the named text blocks and buttons from the XAML exist
        // when UpdateStatistics and the visibility assignment use them.
        InitializeComponent();
        _result = result;
        _outputFolder = outputFolder;
        _format = format;
        _mode = mode;
        _elapsedTime = elapsedTime;

        // Create log file path
        var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HEICConverter");
        // The log folder is created whenever the dialog is constructed, even if persistSession is
        // false and nothing will be written into it.
        if (!Directory.Exists(logFolder))
        {
            Directory.CreateDirectory(logFolder);
        }
        // The name carries local time down to the second, so each dialog opened in a different
        // second gets its own log file.
        _logFilePath = Path.Combine(logFolder, $"conversion_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

        // Write log file immediately
        if (persistSession)
        {
            // WriteLog catches its own exceptions, so a disk or permission error while logging
            // cannot stop the dialog from opening.
            WriteLog();
        }

        // Runs after the log so the counters come from the same result object just written out; it
        // does not depend on persistSession.
        UpdateStatistics();

        if (persistSession)
        {
            // Like WriteLog, SaveToHistory swallows every exception, so a failing history store
            // leaves the summary window working.
            SaveToHistory();
        }

        // Only show View Output Folder for Export mode
        ViewOutputFolderButton.Visibility = _mode == OutputMode.Export && !string.IsNullOrEmpty(_outputFolder) && Directory.Exists(_outputFolder)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
    
    /// <summary>
    /// Copies the counts into the summary text blocks; the total is derived, not stored, e.g. 7
    /// successful, 2 failed and 1 skipped show a total of 10.
    /// </summary>
    private void UpdateStatistics()
    {
        var total = _result.SuccessCount + _result.FailureCount + _result.SkippedCount;
        TotalText.Text = total.ToString();
        SuccessText.Text = _result.SuccessCount.ToString();
        FailedText.Text = _result.FailureCount.ToString();
        // Whole minutes plus zero-padded seconds: 125.4 s gives TotalMinutes 2.09, truncated to 2,
        // and Seconds 5, so "2:05"; an hour and a quarter shows "75:00" because minutes are not
        // split into hours.
        TimeText.Text = $"{(int)_elapsedTime.TotalMinutes}:{_elapsedTime.Seconds:D2}";
    }

    /// <summary>
    /// Builds one ConversionFileRecord per successful file, then one per failed file, and stores
    /// them in a ConversionSession; skipped files appear only in SkippedCount and TotalFiles, not
    /// as records.
    /// </summary>
    private void SaveToHistory()
    {
        try
        {
            // Maps the mode to the fixed strings stored in history; an undefined enum value throws
            // here, the outer catch absorbs it, and nothing is saved for that run.
            var modeName = _mode switch
            {
                OutputMode.Alongside => "Alongside",
                OutputMode.Replace => "Replace",
                OutputMode.Export => "Export",
                _ => throw new ArgumentOutOfRangeException(nameof(_mode), _mode, null)
            };

            // Successful records carry both sizes; failed records below leave OutputSize unset and
            // carry the error text instead.
            var files = new List<ConversionFileRecord>();
            foreach (var file in _result.SuccessfulFiles)
            {
                files.Add(new ConversionFileRecord
                {
                    SourcePath = file.SourceFile.FullPath,
                    SourceFileName = file.SourceFile.FileName,
                    OutputPath = file.OutputPath,
                    InputSize = file.SourceFile.FileSize,
                    OutputSize = file.OutputFileSize,
                    Status = "success"
                });
            }

            // Failed entries are tuples deconstructed by position into the source file, the
            // intended output path and the error message.
            foreach (var (file, outputPath, error) in _result.FailedFiles)
            {
                files.Add(new ConversionFileRecord
                {
                    SourcePath = file.FullPath,
                    SourceFileName = file.FileName,
                    OutputPath = outputPath,
                    InputSize = file.FileSize,
                    Status = "failed",
                    Error = error
                });
            }

            // InputDirectory comes from the first successful file, or else from the first failed
            // one; when both lists are empty, FirstOrDefault yields a default tuple whose first
            // element is null, so the directory ends up null.
            var session = new ConversionSession
            {
                Formats = new List<string> { _format.GetDisplayName() },
                InputDirectory = _result.SuccessfulFiles.FirstOrDefault()?.SourceFile.Directory
                    ?? _result.FailedFiles.FirstOrDefault().Item1?.Directory,
                OutputDirectory = _outputFolder,
                OutputMode = modeName,
                TotalFiles = _result.SuccessCount + _result.FailureCount + _result.SkippedCount,
                SuccessCount = _result.SuccessCount,
                FailureCount = _result.FailureCount,
                SkippedCount = _result.SkippedCount,
                ElapsedSeconds = _elapsedTime.TotalSeconds,
                Files = files
            };

            // A new history service is created for each save; how and where it stores the session
            // is decided by that service.
            new ConversionHistoryService().AddSession(session);
        }
        catch
        {
            // History is best-effort
        }
    }
    
    /// <summary>
    /// Writes the plain-text log: a header block, the totals, then a detail section for each
    /// non-empty list in the order successful, failed, skipped. The writer is disposed at the end
    /// of the method, which flushes it; an exception midway can leave a partly written file, and it
    /// is swallowed.
    /// </summary>
    private void WriteLog()
    {
        try
        {
            using var writer = new StreamWriter(_logFilePath);
            writer.WriteLine("HEIC Converter - Conversion Log");
            writer.WriteLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Format and mode are written with their enum names here, whereas history uses
            // GetDisplayName and its own mode strings.
            writer.WriteLine($"Output Format: {_format}");
            writer.WriteLine($"Output Mode: {_mode}");
            if (!string.IsNullOrEmpty(_outputFolder))
            {
                writer.WriteLine($"Output Folder: {_outputFolder}");
            }
            writer.WriteLine($"Processing Time: {_elapsedTime.TotalSeconds:F1}s");
            writer.WriteLine();
            writer.WriteLine($"Total Files: {_result.SuccessCount + _result.FailureCount + _result.SkippedCount}");
            writer.WriteLine($"Successful: {_result.SuccessCount}");
            writer.WriteLine($"Failed: {_result.FailureCount}");
            writer.WriteLine($"Skipped: {_result.SkippedCount}");
            writer.WriteLine();
            
            // Detail section for successful conversions
            if (_result.SuccessfulFiles.Count > 0)
            {
                writer.WriteLine("=== SUCCESSFUL CONVERSIONS ===");
                foreach (var file in _result.SuccessfulFiles)
                {
                    writer.WriteLine($"  {file.SourceFile.FileName}");
                    writer.WriteLine($"    Input: {file.SourceFile.FullPath}");
                    writer.WriteLine($"    Output: {file.OutputPath}");
                    writer.WriteLine($"    Input Size: {FormatSize(file.SourceFile.FileSize)}");
                    writer.WriteLine($"    Output Size: {FormatSize(file.OutputFileSize)}");
                    // Change is relative to the input size: 2,000,000 bytes in and 500,000 out
                    // give (500,000 − 2,000,000) / 2,000,000 × 100 = −75; an input size of zero
                    // reports 0 so no division by zero happens.
                    var sizeChange = file.SourceFile.FileSize > 0 
                        ? (double)(file.OutputFileSize - file.SourceFile.FileSize) / file.SourceFile.FileSize * 100 
                        : 0;
                    // The three format sections give a plus sign for growth, a minus for shrinkage
                    // and a bare 0 for exactly zero, e.g. 12.34 prints "+12.3" and −75 prints
                    // "-75.0".
                    writer.WriteLine($"    Size Change: {sizeChange:+0.0;-0.0;0}%");
                    writer.WriteLine();
                }
            }
            
            // Detail section for failed conversions
            if (_result.FailedFiles.Count > 0)
            {
                writer.WriteLine("=== FAILED CONVERSIONS ===");
                foreach (var (file, outputPath, error) in _result.FailedFiles)
                {
                    writer.WriteLine($"  {file.FileName}");
                    writer.WriteLine($"    Input: {file.FullPath}");
                    // Failed entries list only the source name, its full path and the error; the
                    // intended output path is not written to the log.
                    writer.WriteLine($"    Error: {error}");
                    writer.WriteLine();
                }
            }
            
            // Detail section for skipped files
            if (_result.SkippedFiles.Count > 0)
            {
                writer.WriteLine("=== SKIPPED FILES ===");
                // Skipped entries are pairs of file and reason, written one per line with no blank
                // line between them.
                foreach (var (file, reason) in _result.SkippedFiles)
                {
                    writer.WriteLine($"  {file.FileName}: {reason}");
                }
            }
        }
        catch
        {
            // Logging is best-effort
        }
    }
    
    /// <summary>
    /// Uses binary units with one decimal: 1,048,576 bytes or more become MB, anything smaller KB,
    /// e.g. 3,500,000 gives "3.3 MB", 512 gives "0.5 KB" and 0 gives "0.0 KB".
    /// </summary>
    private string FormatSize(long bytes)
    {
        if (bytes >= 1_048_576)
        {
            return $"{bytes / 1_048_576.0:F1} MB";
        }
        return $"{bytes / 1024.0:F1} KB";
    }

    /// <summary>
    /// Triggers the Save PDF report dialog as if the user clicked the Save Report
    /// button.
    /// </summary>
    internal void PromptSavePdf()
    {
        // Runs the same flow as the Save Report button, with this window as sender and fresh event
        // arguments, so callers get the same dialog, PDF generation and open prompt.
        SaveReportButton_Click(this, new RoutedEventArgs());
    }
    
    /// <summary>
    /// Asks for a target path, renders the PDF there, then offers to open it. Cancelling, or a
    /// dialog result without a path, does nothing; any exception from generating or opening the
    /// file ends in an error message box instead of escaping the handler.
    /// </summary>
    private void SaveReportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveReportDialog
        {
            // From the completion summary this dialog is never shown; its owner, the summary, owns the prompt then.
            Owner = IsVisible ? this : Owner,
            DefaultFileName = $"HEIC_Conversion_Report_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        
        // ShowDialog returns a nullable bool, so only an explicit true together with a non-empty
        // path starts generation.
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedFilePath))
        {
            try
            {
                GeneratePdfReport(dialog.SelectedFilePath);
                if (ShowReportSavedDialog(dialog.SelectedFilePath))
                {
                    // UseShellExecute makes the operating system open the PDF with its associated
                    // application instead of trying to start the file as a program.
                    Process.Start(new ProcessStartInfo { FileName = dialog.SelectedFilePath, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save report: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Builds a small Yes/No confirmation window entirely in code and returns true only when Yes
    /// was clicked; closing it any other way returns false. Brushes are looked up by resource key,
    /// so those keys must be present in the resources this window can reach.
    /// </summary>
    private bool ShowReportSavedDialog(string filePath)
    {
        // WPF allows AllowsTransparency only together with WindowStyle.None; the transparent
        // background lets the Border's rounded corners show instead of a square frame.
        var dlg = new Window
        {
            Title = "Report Saved",
            Width = 380,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = IsVisible ? this : Owner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false
        };

        var border = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(12),
            Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(30, 25, 30, 25)
        };

        // A grid with three auto-height rows holds the header, the message and the buttons, each
        // placed by Grid.SetRow.
        var stack = new System.Windows.Controls.Grid();
        stack.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        var headerStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 15) };
        headerStack.Children.Add(new System.Windows.Controls.TextBlock { Text = "📊", FontSize = 22, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        // The title color is a fixed green built from RGB values, not a theme resource, so it does
        // not follow the resource brushes.
        headerStack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Report Saved", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128)), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        System.Windows.Controls.Grid.SetRow(headerStack, 0);
        stack.Children.Add(headerStack);

        var messageText = new System.Windows.Controls.TextBlock
        {
            Text = "Report saved successfully! Would you like to open it?",
            Foreground = (System.Windows.Media.Brush)FindResource("SecondaryForegroundBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20),
            FontSize = 13
        };
        System.Windows.Controls.Grid.SetRow(messageText, 1);
        stack.Children.Add(messageText);

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        var yesBtn = new System.Windows.Controls.Button
        {
            Content = "Yes",
            Padding = new Thickness(30, 10, 30, 10),
            Margin = new Thickness(0, 0, 12, 0),
            Background = (System.Windows.Media.Brush)FindResource("ButtonBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush")
        };
        // DialogResult set here becomes the value returned by ShowDialog below, which is what the
        // caller tests.
        yesBtn.Click += (s, args) => { dlg.DialogResult = true; dlg.Close(); };

        var noBtn = new System.Windows.Controls.Button
        {
            Content = "No",
            Padding = new Thickness(30, 10, 30, 10),
            Background = (System.Windows.Media.Brush)FindResource("ButtonBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("SecondaryForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush")
        };
        // No sets DialogResult to false, so ShowDialog returns false and the report is not opened.
        noBtn.Click += (s, args) => { dlg.DialogResult = false; dlg.Close(); };

        buttons.Children.Add(yesBtn);
        buttons.Children.Add(noBtn);
        System.Windows.Controls.Grid.SetRow(buttons, 2);
        stack.Children.Add(buttons);

        border.Child = stack;
        dlg.Content = border;

        // ShowDialog blocks until the window closes; a close without a result returns null, which
        // fails the comparison with true.
        return dlg.ShowDialog() == true;
    }
    
    /// <summary>
    /// Builds an A4 document from one page template whose content flows onto further pages, with
    /// the footer numbering them. Sizes are summed over successful files only, so failed and
    /// skipped inputs add nothing; e.g. 10 MB in and 4 MB out give a change of −60 percent. Totals
    /// are computed once here and passed to ComposeContent.
    /// </summary>
    private void GeneratePdfReport(string filePath)
    {
        // Sets the library's license type before generating; it is assigned again on every report.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        var total = _result.SuccessCount + _result.FailureCount + _result.SkippedCount;
        var totalInputSize = _result.SuccessfulFiles.Sum(f => f.SourceFile.FileSize);
        var totalOutputSize = _result.SuccessfulFiles.Sum(f => f.OutputFileSize);
        var sizeChange = totalInputSize > 0 ? ((double)(totalOutputSize - totalInputSize) / totalInputSize) * 100 : 0;
        
        // Same undefined-mode rule as in SaveToHistory, but here the exception reaches
        // SaveReportButton_Click and is shown as a save failure.
        var modeText = _mode switch
        {
            OutputMode.Alongside => "Alongside originals",
            OutputMode.Replace => "Replace originals",
            OutputMode.Export => "Export to folder",
            _ => throw new ArgumentOutOfRangeException(nameof(_mode), _mode, null)
        };

        // The document is written straight to the chosen path; any layout or file error propagates
        // to the caller.
        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(10).FontColor(QuestPDF.Helpers.Colors.Grey.Darken3));

                page.Header().Element(ComposeHeader);
                page.Content().Element(c => ComposeContent(c, total, totalInputSize, totalOutputSize, sizeChange, modeText));
                page.Footer().Element(ComposeFooter);
            });
        }).GeneratePdf(filePath);
    }
    
    /// <summary>
    /// Title and subtitle fill the flexible left part; a fixed 100-point column on the right shows
    /// the date and time of generation.
    /// </summary>
    private void ComposeHeader(QuestPDF.Infrastructure.IContainer container)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(column =>
            {
                column.Item().Text("HEIC Converter").FontSize(24).Bold().FontColor(QuestPDF.Helpers.Colors.Blue.Medium);
                column.Item().Text("Conversion Audit Report").FontSize(12).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
            });
            row.ConstantItem(100).AlignRight().Column(column =>
            {
                column.Item().Text(DateTime.Now.ToString("yyyy-MM-dd")).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                column.Item().Text(DateTime.Now.ToString("HH:mm:ss")).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
            });
        });
    }
    
    /// <summary>
    /// Lays out, top to bottom with 15-point spacing: summary box, four stat cards, a stacked
    /// success/failure/skip bar with percent labels, three size boxes, then the successful and
    /// failed file tables when those lists are non-empty.
    /// </summary>
    private void ComposeContent(QuestPDF.Infrastructure.IContainer container, int total, long totalInputSize, long totalOutputSize, double sizeChange, string modeText)
    {
        container.PaddingVertical(20).Column(column =>
        {
            column.Spacing(15);
            
            // Summary section
            column.Item().Text("Conversion Summary").FontSize(14).Bold();
            
            column.Item().Border(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(15).Column(summaryCol =>
            {
                summaryCol.Spacing(8);
                // The format is shown by its upper-cased enum name, not by its display name.
                ComposeSummaryRow(summaryCol, "Output Format:", _format.ToString().ToUpper());
                ComposeSummaryRow(summaryCol, "Output Location:", modeText);
                ComposeSummaryRow(summaryCol, "Total Processing Time:", $"{_elapsedTime.TotalSeconds:F1}s");
                // Throughput is total files over elapsed minutes: 30 files in 1.5 minutes gives
                // "20.0 files/min"; zero elapsed time shows "N/A" instead of dividing by zero.
                var filesPerMin = _elapsedTime.TotalMinutes > 0 ? $"{total / _elapsedTime.TotalMinutes:F1} files/min" : "N/A";
                ComposeSummaryRow(summaryCol, "Processing Speed:", filesPerMin);
            });
            
            // Stats cards
            column.Item().PaddingTop(10).Text("Statistics").FontSize(14).Bold();
            
            column.Item().Row(row =>
            {
                row.RelativeItem().Element(c => ComposeStatBox(c, total.ToString(), "Total Files", QuestPDF.Helpers.Colors.Blue.Medium));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeStatBox(c, _result.SuccessCount.ToString(), "Successful", QuestPDF.Helpers.Colors.Green.Medium));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeStatBox(c, _result.FailureCount.ToString(), "Failed", QuestPDF.Helpers.Colors.Red.Medium));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeStatBox(c, _result.SkippedCount.ToString(), "Skipped", QuestPDF.Helpers.Colors.Orange.Medium));
            });
            
            // Progress bar
            var successPercent = total > 0 ? ((double)_result.SuccessCount / total) * 100 : 0;
            // Segment widths are relative weights equal to the percentages, e.g. 6 successful, 3
            // failed and 1 skipped give weights 60, 30 and 10; failed and skipped segments are
            // added only when their counts are nonzero.
            column.Item().PaddingTop(5).Height(20).Row(row =>
            {
                row.RelativeItem((float)successPercent).Background(QuestPDF.Helpers.Colors.Green.Lighten2);
                if (_result.FailureCount > 0)
                {
                    // total cannot be zero here, because FailureCount is one of its terms and is
                    // positive in this branch; the same holds for the skipped segment.
                    var failPercent = ((double)_result.FailureCount / total) * 100;
                    row.RelativeItem((float)failPercent).Background(QuestPDF.Helpers.Colors.Red.Lighten2);
                }
                if (_result.SkippedCount > 0)
                {
                    var skipPercent = ((double)_result.SkippedCount / total) * 100;
                    row.RelativeItem((float)skipPercent).Background(QuestPDF.Helpers.Colors.Orange.Lighten2);
                }
            });
            column.Item().Row(row =>
            {
                row.RelativeItem().Text($"{successPercent:F0}% Success").FontSize(9).FontColor(QuestPDF.Helpers.Colors.Green.Medium);
                // The failed and skipped labels repeat the zero-total guard inline, so an empty
                // run prints 0% for each.
                row.RelativeItem().AlignCenter().Text($"{(total > 0 ? (double)_result.FailureCount / total * 100 : 0):F0}% Failed").FontSize(9).FontColor(QuestPDF.Helpers.Colors.Red.Medium);
                row.RelativeItem().AlignRight().Text($"{(total > 0 ? (double)_result.SkippedCount / total * 100 : 0):F0}% Skipped").FontSize(9).FontColor(QuestPDF.Helpers.Colors.Orange.Medium);
            });
            
            // Size summary
            column.Item().PaddingTop(10).Text("Size Summary").FontSize(14).Bold();
            
            column.Item().Row(row =>
            {
                row.RelativeItem().Element(c => ComposeSizeBox(c, "Total Input Size", FormatSize(totalInputSize), QuestPDF.Helpers.Colors.Grey.Darken3));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeSizeBox(c, "Total Output Size", FormatSize(totalOutputSize), QuestPDF.Helpers.Colors.Grey.Darken3));
                row.ConstantItem(10);
                // Shrinkage is green; growth and an unchanged size are both red.
                row.RelativeItem().Element(c => ComposeSizeBox(c, "Size Change", $"{sizeChange:+0.0;-0.0;0}%", sizeChange < 0 ? QuestPDF.Helpers.Colors.Green.Medium : QuestPDF.Helpers.Colors.Red.Medium));
            });
            
            // File details - all successful
            if (_result.SuccessfulFiles.Count > 0)
            {
                // Only the first 50 successful files get rows; e.g. with 73, rows cover 50 and a
                // closing line reads "... and 23 more files".
                column.Item().PaddingTop(15).Text($"Successful Conversions ({_result.SuccessCount})").FontSize(14).Bold();
                
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Five relative columns in a 3:3:1:1:1 ratio give the two file names most
                        // of the width.
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1);
                    });
                    
                    table.Header(header =>
                    {
                        header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3).Padding(5).Text("Source File").FontSize(9).Bold();
                        header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3).Padding(5).Text("Output File").FontSize(9).Bold();
                        header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3).Padding(5).Text("Input").FontSize(9).Bold();
                        header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3).Padding(5).Text("Output").FontSize(9).Bold();
                        header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3).Padding(5).Text("Change").FontSize(9).Bold();
                    });
                    
                    foreach (var file in _result.SuccessfulFiles.Take(50))
                    {
                        var change = file.SourceFile.FileSize > 0 
                            ? (double)(file.OutputFileSize - file.SourceFile.FileSize) / file.SourceFile.FileSize * 100 
                            : 0;
                        
                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(5)
                            .Text(file.SourceFile.FileName).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(5)
                            .Text(file.OutputFileName).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(5)
                            .Text(FormatSize(file.SourceFile.FileSize)).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(5)
                            .Text(FormatSize(file.OutputFileSize)).FontSize(8);
                        // Per-file change is rounded to a whole percent here, e.g. −62.4 prints
                        // "-62%", unlike the one-decimal figure in the log.
                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(5)
                            .Text($"{change:+0;-0;0}%").FontSize(8).FontColor(change < 0 ? QuestPDF.Helpers.Colors.Green.Medium : QuestPDF.Helpers.Colors.Red.Medium);
                    }
                    
                    if (_result.SuccessfulFiles.Count > 50)
                    {
                        // ColumnSpan(5) matches the five defined columns so the note spans the
                        // full table width.
                        table.Cell().ColumnSpan(5).Padding(5).Text($"... and {_result.SuccessfulFiles.Count - 50} more files").FontSize(8).Italic().FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                    }
                });
            }
            
            // Failed files
            if (_result.FailedFiles.Count > 0)
            {
                column.Item().PaddingTop(15).Text($"Failed Conversions ({_result.FailureCount})").FontSize(14).Bold().FontColor(QuestPDF.Helpers.Colors.Red.Medium);
                
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(3);
                    });
                    
                    table.Header(header =>
                    {
                        header.Cell().Background(QuestPDF.Helpers.Colors.Red.Lighten4).Padding(5).Text("Source File").FontSize(9).Bold();
                        header.Cell().Background(QuestPDF.Helpers.Colors.Red.Lighten4).Padding(5).Text("Error").FontSize(9).Bold();
                    });
                    
                    // The failed table has no row limit; every failed file gets a name and error
                    // row, and the output path element is discarded.
                    foreach (var (file, _, error) in _result.FailedFiles)
                    {
                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(5)
                            .Text(file.FileName).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(5)
                            .Text(error).FontSize(8).FontColor(QuestPDF.Helpers.Colors.Red.Medium);
                    }
                });
            }
        });
    }
    
    /// <summary>
    /// Puts the label in a fixed 150-point column and the bold value in the remaining width, so all
    /// summary values line up.
    /// </summary>
    private void ComposeSummaryRow(QuestPDF.Fluent.ColumnDescriptor column, string label, string value)
    {
        column.Item().Row(row =>
        {
            row.ConstantItem(150).Text(label).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
            row.RelativeItem().Text(value).Bold();
        });
    }
    
    /// <summary>
    /// Draws one bordered stat card with a large colored number over a small grey label; color is
    /// the hex string taken from the library's palette.
    /// </summary>
    private void ComposeStatBox(QuestPDF.Infrastructure.IContainer container, string value, string label, string color)
    {
        container.Border(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(15).Column(column =>
        {
            column.Item().AlignCenter().Text(value).FontSize(28).Bold().FontColor(color);
            column.Item().AlignCenter().Text(label).FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
        });
    }
    
    /// <summary>
    /// Like the stat card but left-aligned, label above value, with slightly smaller padding and
    /// value size.
    /// </summary>
    private void ComposeSizeBox(QuestPDF.Infrastructure.IContainer container, string label, string value, string color)
    {
        container.Border(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(12).Column(column =>
        {
            column.Item().Text(label).FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
            column.Item().PaddingTop(5).Text(value).FontSize(18).Bold().FontColor(color);
        });
    }
    
    private void ComposeFooter(QuestPDF.Infrastructure.IContainer container)
    {
        // Uses the first three version components of the entry assembly, falling back to the
        // literal when the assembly or its version is not available.
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "6.1.0";
        container.BorderTop(1).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).PaddingTop(10).Row(row =>
        {
            row.RelativeItem().Text($"Generated by HEIC Converter v{version}").FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
            // The page number and page count are placeholders the library fills in when rendering,
            // so each page shows its own "Page n / m".
            row.RelativeItem().AlignRight().Text(x =>
            {
                x.Span("Page ").FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                x.CurrentPageNumber().FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                x.Span(" / ").FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                x.TotalPages().FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
            });
        });
    }

    /// <summary>
    /// Renders the same report as one self-contained HTML file. Unlike the PDF, the speed line adds
    /// MB per minute, the successful table lists every file, and the footer is a fixed "1 / 1".
    /// Sizes, percentages and the mode text are derived exactly as in GeneratePdfReport.
    /// </summary>
    private void GenerateHtmlReport(string filePath)
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "6.1.0";
        var total = _result.SuccessCount + _result.FailureCount + _result.SkippedCount;
        var totalInputSize = _result.SuccessfulFiles.Sum(f => f.SourceFile.FileSize);
        var totalOutputSize = _result.SuccessfulFiles.Sum(f => f.OutputFileSize);
        var sizeChange = totalInputSize > 0 ? ((double)(totalOutputSize - totalInputSize) / totalInputSize) * 100 : 0;
        var successPercent = total > 0 ? (double)_result.SuccessCount / total * 100 : 0;
        var failPercent = total > 0 ? (double)_result.FailureCount / total * 100 : 0;
        var skipPercent = total > 0 ? (double)_result.SkippedCount / total * 100 : 0;

        var modeText = _mode switch
        {
            OutputMode.Alongside => "Alongside originals",
            OutputMode.Replace => "Replace originals",
            OutputMode.Export => "Export to folder",
            _ => throw new ArgumentOutOfRangeException(nameof(_mode), _mode, null)
        };

        // Both rates use elapsed minutes: 20 files and 50 MB of successful input in 2 minutes give
        // "10.0 files/min, 25.0 MB/min"; zero elapsed time gives "N/A".
        var filesPerMin = _elapsedTime.TotalMinutes > 0 ? $"{total / _elapsedTime.TotalMinutes:F1} files/min, {totalInputSize / 1024.0 / 1024.0 / _elapsedTime.TotalMinutes:F1} MB/min" : "N/A";

        // In this interpolated verbatim string, doubled braces produce the literal CSS braces and
        // doubled quotes produce attribute quotes. The Size Change color is picked by sign in the
        // stylesheet, and only the success share is drawn as a filled bar.
        var htmlContent = $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>HEIC Converter - Conversion Report</title>
    <style>
        body {{ font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Oxygen, Ubuntu, sans-serif; margin: 40px; color: #333; }}
        .header {{ display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 30px; }}
        .title {{ color: #1E88E5; font-size: 28px; font-weight: bold; margin: 0; }}
        .subtitle {{ color: #666; font-size: 14px; margin-top: 5px; }}
        .date {{ color: #666; text-align: right; }}
        h2 {{ color: #333; font-size: 18px; margin-top: 30px; margin-bottom: 15px; }}
        .summary-box {{ border: 1px solid #ddd; border-radius: 8px; padding: 20px; margin-bottom: 20px; }}
        .summary-row {{ display: flex; margin-bottom: 10px; }}
        .summary-label {{ width: 200px; color: #666; }}
        .summary-value {{ font-weight: 500; }}
        .stats-grid {{ display: grid; grid-template-columns: repeat(4, 1fr); gap: 15px; margin-bottom: 20px; }}
        .stat-box {{ border: 1px solid #ddd; border-radius: 8px; padding: 20px; text-align: center; }}
        .stat-value {{ font-size: 32px; font-weight: bold; }}
        .stat-value.blue {{ color: #1E88E5; }}
        .stat-value.green {{ color: #4ade80; }}
        .stat-value.red {{ color: #f87171; }}
        .stat-value.orange {{ color: #fb923c; }}
        .stat-label {{ color: #666; font-size: 12px; margin-top: 5px; }}
        .progress-bar {{ height: 20px; background: #eee; border-radius: 4px; overflow: hidden; margin-bottom: 10px; }}
        .progress-fill {{ height: 100%; background: #4ade80; }}
        .progress-labels {{ display: flex; justify-content: space-between; font-size: 12px; }}
        .progress-labels .green {{ color: #4ade80; }}
        .progress-labels .red {{ color: #f87171; }}
        .progress-labels .orange {{ color: #fb923c; }}
        .size-grid {{ display: grid; grid-template-columns: repeat(3, 1fr); gap: 15px; margin-bottom: 20px; }}
        .size-box {{ border: 1px solid #ddd; border-radius: 8px; padding: 20px; }}
        .size-label {{ color: #666; font-size: 12px; }}
        .size-value {{ font-size: 24px; font-weight: bold; margin-top: 5px; }}
        .size-value.change {{ color: {(sizeChange < 0 ? "#4ade80" : "#f87171")}; }}
        table {{ width: 100%; border-collapse: collapse; margin-top: 15px; }}
        th, td {{ padding: 12px; text-align: left; border-bottom: 1px solid #eee; }}
        th {{ background: #f8f9fa; font-weight: 600; font-size: 12px; color: #666; }}
        .change-positive {{ color: #f87171; }}
        .change-negative {{ color: #4ade80; }}
        .footer {{ margin-top: 40px; padding-top: 20px; border-top: 1px solid #eee; color: #999; font-size: 12px; display: flex; justify-content: space-between; }}
    </style>
</head>
<body>
    <div class=""header"">
        <div>
            <h1 class=""title"">HEIC Converter</h1>
            <div class=""subtitle"">Conversion Audit Report</div>
        </div>
        <div class=""date"">{DateTime.Now:yyyy-MM-dd}<br/>{DateTime.Now:HH:mm:ss}</div>
    </div>
    
    <h2>Conversion Summary</h2>
    <div class=""summary-box"">
        <div class=""summary-row""><div class=""summary-label"">Output Format:</div><div class=""summary-value"">{_format.ToString().ToUpper()}</div></div>
        <div class=""summary-row""><div class=""summary-label"">Output Location:</div><div class=""summary-value"">{modeText}</div></div>
        <div class=""summary-row""><div class=""summary-label"">Total Processing Time:</div><div class=""summary-value"">{_elapsedTime.TotalSeconds:F1}s</div></div>
        <div class=""summary-row""><div class=""summary-label"">Processing Speed:</div><div class=""summary-value"">{filesPerMin}</div></div>
    </div>
    
    <h2>Statistics</h2>
    <div class=""stats-grid"">
        <div class=""stat-box""><div class=""stat-value blue"">{total}</div><div class=""stat-label"">Total Files</div></div>
        <div class=""stat-box""><div class=""stat-value green"">{_result.SuccessCount}</div><div class=""stat-label"">Successful</div></div>
        <div class=""stat-box""><div class=""stat-value red"">{_result.FailureCount}</div><div class=""stat-label"">Failed</div></div>
        <div class=""stat-box""><div class=""stat-value orange"">{_result.SkippedCount}</div><div class=""stat-label"">Skipped</div></div>
    </div>
    
    <div class=""progress-bar""><div class=""progress-fill"" style=""width: {successPercent}%""></div></div>
    <div class=""progress-labels"">
        <span class=""green"">{successPercent:F0}% Success</span>
        <span class=""red"">{failPercent:F0}% Failed</span>
        <span class=""orange"">{skipPercent:F0}% Skipped</span>
    </div>
    
    <h2>Size Summary</h2>
    <div class=""size-grid"">
        <div class=""size-box""><div class=""size-label"">Total Input Size</div><div class=""size-value"">{FormatSize(totalInputSize)}</div></div>
        <div class=""size-box""><div class=""size-label"">Total Output Size</div><div class=""size-value"">{FormatSize(totalOutputSize)}</div></div>
        <div class=""size-box""><div class=""size-label"">Size Change</div><div class=""size-value change"">{sizeChange:+0.0;-0.0;0}%</div></div>
    </div>
    
    {(_result.SuccessfulFiles.Count > 0 ? GenerateSuccessfulTable() : "")}
    {(_result.FailedFiles.Count > 0 ? GenerateFailedTable() : "")}
    
    <div class=""footer"">
        <span>Generated by HEIC Converter v{version}</span>
        <span>1 / 1</span>
    </div>
</body>
</html>";

        // The text is written with File.WriteAllText's default UTF-8 encoding, matching the
        // charset declared in the page head.
        File.WriteAllText(filePath, htmlContent);
    }

    /// <summary>
    /// Builds one table row per successful file, with no limit, joined by newlines, under a heading
    /// with the success count.
    /// </summary>
    private string GenerateSuccessfulTable()
    {
        var rows = string.Join("\n", _result.SuccessfulFiles.Select(f => 
        {
            var change = f.SourceFile.FileSize > 0 ? ((double)(f.OutputFileSize - f.SourceFile.FileSize) / f.SourceFile.FileSize) * 100 : 0;
            // A change of exactly zero gets the change-positive (red) class, the same coloring the
            // PDF uses.
            var changeClass = change < 0 ? "change-negative" : "change-positive";
            return $@"<tr>
                <td>{f.SourceFile.FileName}</td>
                <td>{f.OutputFileName}</td>
                <td>{FormatSize(f.SourceFile.FileSize)}</td>
                <td>{FormatSize(f.OutputFileSize)}</td>
                <td class=""{changeClass}"">{change:+0;-0;0}%</td>
            </tr>";
        }));
        
        return $@"<h2>Successful Conversions ({_result.SuccessCount})</h2>
        <table>
            <tr><th>Source File</th><th>Output File</th><th>Input</th><th>Output</th><th>Change</th></tr>
            {rows}
        </table>";
    }

    /// <summary>
    /// Reads the failed tuples by their element names File and Error, building one two-cell row
    /// each with the error in red.
    /// </summary>
    private string GenerateFailedTable()
    {
        var rows = string.Join("\n", _result.FailedFiles.Select(f => 
        {
            return $@"<tr><td>{f.File.FileName}</td><td style=""color: #f87171"">{f.Error}</td></tr>";
        }));
        
        return $@"<h2 style=""color: #f87171"">Failed Conversions ({_result.FailureCount})</h2>
        <table>
            <tr><th>Source File</th><th>Error</th></tr>
            {rows}
        </table>";
    }
    
    /// <summary>
    /// Opens the log with its associated application; when no log was written (persistSession false
    /// or a failed write), a warning box appears instead.
    /// </summary>
    private void ViewLogButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(_logFilePath))
            {
                Process.Start(new ProcessStartInfo { FileName = _logFilePath, UseShellExecute = true });
            }
            else
            {
                MessageBox.Show("Log file not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to open log: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the folder only if it is set and still exists; any failure while starting the
            // shell is ignored without a message.
            if (!string.IsNullOrEmpty(_outputFolder) && Directory.Exists(_outputFolder))
            {
                Process.Start(new ProcessStartInfo { FileName = _outputFolder, UseShellExecute = true });
            }
        }
        catch { }
    }
    
    /// <summary>
    /// Closes the window without setting a dialog result.
    /// </summary>
    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
