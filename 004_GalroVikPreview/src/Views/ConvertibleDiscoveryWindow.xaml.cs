/*
 * Modal dialog that starts scanning a folder for convertible files as soon as it loads. It updates
 * a summary line from progress reports, then shows the totals and a breakdown by label. Show
 * returns true only when the user picks Use Folder. Back, or closing the window, cancels the scan
 * through the shared token source.
 */
using System.Windows;
using System.Windows.Input;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConvertibleDiscoveryWindow : Window
{
    private readonly string _root;
    private readonly CancellationTokenSource _cancel = new();

    private ConvertibleDiscoveryWindow(string root)
    {
        InitializeComponent();
        _root = root;
        // The scan starts on Loaded so the summary controls already exist. ScanAsync catches every
        // exception, so none escape this async handler.
        Loaded += async (_, _) => await ScanAsync();
        Closed += (_, _) => _cancel.Cancel();
    }

    public static bool Show(Window owner, string root)
        => new ConvertibleDiscoveryWindow(root) { Owner = owner }.ShowDialog() == true;

    private async Task ScanAsync()
    {
        // Progress<T> is created on the UI thread, so ShowProgress runs back on that thread and
        // can update the controls.
        var progress = new Progress<ConvertibleDiscoveryResult>(ShowProgress);
        try
        {
            var result = await ConvertibleFileDiscovery.ScanAsync(_root, progress, _cancel.Token);
            ShowFinal(result);
        }
        catch (OperationCanceledException)
        {
            // The IsLoaded checks skip updating controls once the window has been closed.
            if (IsLoaded)
                SummaryText.Text = "Scan stopped.";
        }
        catch (Exception ex)
        {
            if (!IsLoaded) return;
            SummaryText.Text = $"Could not finish the scan. {ex.Message}";
            // Use Folder is enabled after a failed scan as well as a finished one, so the folder
            // can still be chosen.
            UseFolderButton.IsEnabled = true;
        }
    }

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is no longer pressed, and
        // that case is ignored.
        try { DragMove(); }
        catch (InvalidOperationException) { }
    }

    private void ShowProgress(ConvertibleDiscoveryResult result)
    {
        SummaryText.Text = $"Scanning {_root}\n{result.FilesSeen:N0} files read · {result.Convertible:N0} convertible so far";
    }

    private void ShowFinal(ConvertibleDiscoveryResult result)
    {
        SummaryText.Text = result.Convertible == 0
            ? $"Scanned {result.FilesSeen:N0} files in {_root}. None matched a format we can convert."
            : $"Scanned {result.FilesSeen:N0} files in {_root}. {result.Convertible:N0} can be converted."
              + (result.Unreadable > 0 ? $" {result.Unreadable:N0} could not be read." : "");
        BreakdownList.ItemsSource = result.Breakdown
            .Select(row => $"{row.Count:N0}   {row.Label}")
            .ToList();
        UseFolderButton.IsEnabled = true;
    }

    private void UseFolder_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _cancel.Cancel();
        DialogResult = false;
        Close();
    }
}
