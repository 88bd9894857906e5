/*
 * Checks WindowPlacement: all-zero values with an empty state load as nothing, a saved place far
 * left of the screen is moved to x 0 with its size and maximised flag kept, and a 50-by-50 window
 * fits to nothing.
 */
using GalroVik.Purchasing;
using JalmeTra.App.Views;
using Xunit;

namespace Program.Tests.App;

public class WindowPlacementTests
{
    [Fact]
    public void Saved_place_is_read_from_the_settings_and_brought_back_on_screen()
    {
        Assert.Null(WindowPlacement.TryLoad(0, 0, 0, 0, ""));
        var saved = WindowPlacement.TryLoad(-5000, 100, 800, 600, "Maximized");
        Assert.NotNull(saved);
        Assert.Equal(new WindowPlacementRecord(0, 100, 800, 600, true),
            WindowPlacement.Fit(saved.Value, new ScreenWorkArea(0, 0, 1920, 1080)));
        Assert.Null(WindowPlacement.Fit(new WindowPlacementRecord(0, 0, 50, 50, false), new ScreenWorkArea(0, 0, 1920, 1080)));
    }
}
