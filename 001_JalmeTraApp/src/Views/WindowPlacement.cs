using System.Windows;
using GalroVik.Purchasing;

namespace JalmeTra.App.Views;

/// <summary>
/// Restores a window to its saved place when it opens and saves the place when it closes.
/// </summary>
public static class WindowPlacement
{
    /// <summary>Smallest saved size taken as real, so a collapsed window is not restored.</summary>
    private const double MinSize = 200;

    public static void Attach(Window window, Func<WindowPlacementRecord?> load, Action<WindowPlacementRecord> save)
    {
        var area = new ScreenWorkArea(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        if (load() is { } saved && Fit(saved, area) is { } placement)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = placement.Left;
            window.Top = placement.Top;
            window.Width = placement.Width;
            window.Height = placement.Height;
            if (placement.Maximized)
                window.SourceInitialized += (_, _) => window.WindowState = WindowState.Maximized;
        }

        window.Closing += (_, _) =>
        {
            // A maximized or minimized window keeps its normal bounds in RestoreBounds.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty)
                return;
            save(new WindowPlacementRecord(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                window.WindowState == WindowState.Maximized));
        };
    }

    /// <summary>
    /// Reads the saved settings; a size of 0 (the settings' default) means nothing was saved.
    /// </summary>
    public static WindowPlacementRecord? TryLoad(double left, double top, double width, double height, string state)
    {
        if (width <= 0 || height <= 0 || double.IsNaN(left) || double.IsNaN(top))
            return null;
        return new WindowPlacementRecord(left, top, width, height,
            string.Equals(state, "Maximized", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shrinks the placement to the screen area and moves it inside, so a window saved on a
    /// monitor that is gone opens where it can be seen; null when the saved size is too small.
    /// </summary>
    public static WindowPlacementRecord? Fit(WindowPlacementRecord saved, ScreenWorkArea area)
    {
        if (saved.Width < MinSize || saved.Height < MinSize)
            return null;
        var width = Math.Min(saved.Width, area.Width);
        var height = Math.Min(saved.Height, area.Height);
        var left = Math.Clamp(saved.Left, area.Left, area.Right - width);
        var top = Math.Clamp(saved.Top, area.Top, area.Bottom - height);
        return saved with { Left = left, Top = top, Width = width, Height = height };
    }
}
