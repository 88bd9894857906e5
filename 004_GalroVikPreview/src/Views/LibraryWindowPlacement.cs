using System.Windows;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

/// <summary>
/// Restores a window to its last saved bounds (when they still fit the screen) and saves them again
/// when it closes.
/// </summary>
internal static class LibraryWindowPlacement
{
    public static void Attach(
        Window window,
        Func<LibraryWindowPlacementRecord?> load,
        Action<LibraryWindowPlacementRecord> save)
    {
        var saved = load();
        if (saved is { Width: > 0, Height: > 0 }
            && saved.Left + saved.Width > SystemParameters.VirtualScreenLeft
            && saved.Top + saved.Height > SystemParameters.VirtualScreenTop
            && saved.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && saved.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved.Left;
            window.Top = saved.Top;
            window.Width = saved.Width;
            window.Height = saved.Height;
            if (saved.IsMaximized)
                window.SourceInitialized += (_, _) => window.WindowState = WindowState.Maximized;
        }

        window.Closing += (_, _) =>
        {
            // RestoreBounds keeps the normal-state size while the window is maximized or minimized.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
                return;
            save(new LibraryWindowPlacementRecord(
                bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                window.WindowState == WindowState.Maximized));
        };
    }
}
