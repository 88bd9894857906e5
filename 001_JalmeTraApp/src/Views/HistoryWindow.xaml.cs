using System.Diagnostics;
using System.IO;
using System.Windows;
using JalmeTra.Core.Services;

namespace JalmeTra.App.Views;

/// <summary>Lists the sessions ConversionHistory saved, newest first, and opens a session's log snapshot.</summary>
public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        var rows = ConversionHistory.LoadSessions()
            .OrderByDescending(s => s.Date)
            .Select(s => new Row(s))
            .ToList();
        SessionGrid.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public sealed record Row(ConversionSession Session)
    {
        public DateTime Date => Session.Date;
        public string FormatList => string.Join(", ", Session.Formats);
    }

    private string? SelectedLog => (SessionGrid.SelectedItem as Row)?.Session.LogFilePath;

    private void SessionGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        OpenLogButton.IsEnabled = SelectedLog is { } log && File.Exists(log);

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedLog is not { } log || !File.Exists(log))
            return;
        try { Process.Start(new ProcessStartInfo(log) { UseShellExecute = true }); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
