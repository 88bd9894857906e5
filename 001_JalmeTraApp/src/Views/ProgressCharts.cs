using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalroVik.Preview.Views;
using JalmeTra.App.Localization;
using JalmeTra.Core.Conversion;

namespace JalmeTra.App.Views;

/// <summary>
/// The live charts under the progress bar: a ring of finished jobs (succeeded, failed, skipped) and
/// the files completed over time, drawn with plain WPF shapes in the theme's brushes.
/// </summary>
public sealed class ProgressCharts : UserControl
{
    private readonly Canvas _ring = new() { Width = 150, Height = 150 };
    private readonly Canvas _line = new() { ClipToBounds = true, MinHeight = 150 };
    private readonly TextBlock _summary = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 180 };
    private readonly TextBlock _lifetime = new() { FontSize = 11 };
    private ConversionChartSnapshot? _snapshot;

    public ProgressCharts()
    {
        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(_ring);
        left.Children.Add(_summary);
        left.Children.Add(_lifetime);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_line, 1);
        grid.Children.Add(left);
        grid.Children.Add(_line);
        Content = grid;
        _line.SizeChanged += (_, _) => Draw();
        Loaded += (_, _) => ApplyThemeColors();
    }

    public void Reset()
    {
        _snapshot = null;
        Draw();
    }

    public void ApplySnapshot(ConversionChartSnapshot snapshot)
    {
        _snapshot = snapshot;
        Draw();
    }

    public void SetLifetimeTotal(long total) =>
        _lifetime.Text = total > 0
            ? string.Format(Strings.Main_TotalConversionsFormat, total.ToString("N0"))
            : Strings.Main_TotalConversionsZero;

    /// <summary>Shapes take their brushes when drawn, so a theme switch redraws them.</summary>
    public void ApplyThemeColors()
    {
        _summary.Foreground = Brush("TextPrimaryBrush");
        _lifetime.Foreground = Brush("TextSecondaryBrush");
        Draw();
    }

    private Brush Brush(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    private void Draw()
    {
        _ring.Children.Clear();
        _line.Children.Clear();
        var s = _snapshot;
        if (s is null)
        {
            _summary.Text = "";
            FileciteCharts.AddRing(_ring, 60, 14, [], 0, Brush("BorderBrush"));
            return;
        }

        var total = Math.Max(1, s.TotalJobs);
        var percent = (int)(100.0 * s.CompletedJobs / total);
        _summary.Text = string.Format(Strings.Progress_FileConversionsFormat, s.CompletedJobs, s.TotalJobs, percent);
        FileciteCharts.AddRing(_ring, 60, 14,
        [
            new FileciteCharts.Slice(s.SuccessJobs, Brush("SuccessBrush")),
            new FileciteCharts.Slice(s.FailJobs, Brush("ErrorBrush")),
            new FileciteCharts.Slice(s.SkipJobs, Brush("WarningBrush")),
        ], Math.Clamp((double)s.CompletedJobs / total, 0, 1), Brush("BorderBrush"));

        // Completed files over time, scaled to the canvas: time across, count up.
        var points = s.CompletedOverTime;
        double width = _line.ActualWidth, height = _line.ActualHeight;
        if (points.Count < 2 || width < 1 || height < 1)
            return;
        var maxTime = Math.Max(points.Max(p => p.ElapsedSeconds), 1e-6);
        var maxValue = Math.Max(points.Max(p => p.Value), 1);
        var line = new Polyline { Stroke = Brush("AccentBrush"), StrokeThickness = 2 };
        foreach (var p in points)
            line.Points.Add(new Point(width * p.ElapsedSeconds / maxTime, height - height * p.Value / maxValue));
        _line.Children.Add(line);
    }
}
