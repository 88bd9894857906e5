/*
 * Holds plain value records for a screen work area and a saved window position, size and maximized
 * state.
 */
namespace GalroVik.Purchasing;

public readonly record struct ScreenWorkArea(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
}

public readonly record struct WindowPlacementRecord(
    double Left,
    double Top,
    double Width,
    double Height,
    bool Maximized);
