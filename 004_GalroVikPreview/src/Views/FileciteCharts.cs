/*
 * Builds donut and pie charts as WPF shapes added straight onto a caller's Canvas, with angles
 * measured in degrees from the 12 o'clock position and running clockwise. AddRing and AddPie turn
 * slice values into sweep angles proportional to their share of the positive total, then pick
 * between an Ellipse for a near-complete circle and a Path built by Arc or Wedge. PointOn supplies
 * every point on the circle, and Interactive attaches the tooltip and optional hover callbacks to
 * each shape. Count and Tip format the text a caller can put into Slice.Label or Slice.Tip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalroVik.Preview.Views;

/// <summary>
/// Small native-WPF charts: one <see cref="Canvas"/> per chart with vector geometry
/// (<c>LineSegment</c>/<c>ArcSegment</c>), drawn with the brushes passed in by the caller.
/// </summary>
public static class FileciteCharts
{
    /// <summary>One proportional slice. Immutable value carried by the donut and pie shapes.</summary>
    public readonly record struct Slice(double Value, Brush Brush, string? Label = null, string? Tip = null);

    /// <summary>
    /// Donut: an optional full-ring <paramref name="track"/> and one segment per slice, together covering
    /// <paramref name="fraction"/> of the circle (0–1), so the filled arc length encodes how complete it is.
    /// </summary>
    public static void AddRing(Canvas canvas, double radius, double thickness, IReadOnlyList<Slice> slices, double fraction, Brush? track, Action<Slice?>? hover = null)
    {
        // The centre comes from the canvas's explicit Width and Height, so the canvas must be
        // sized before this call.
        var center = new Point(canvas.Width / 2, canvas.Height / 2);
        if (track is not null)
        {
            canvas.Children.Add(Circle(center, radius, thickness, track));
        }

        // Negative values add nothing to the total, and the loop skips non-positive slices, so
        // those slices draw no segment.
        var total = slices.Sum(static s => Math.Max(0, s.Value));
        if (total <= 0 || fraction <= 0)
        {
            return;
        }

        // Minus 90 degrees puts the first segment at the top, because screen y grows downward.
        double start = -90;
        foreach (var slice in slices)
        {
            if (slice.Value <= 0)
            {
                continue;
            }

            // With fraction 0.5 and slices 3 and 1 (total 4), the sweeps are 135 and 45, filling
            // half the ring.
            double sweep = 360.0 * fraction * slice.Value / total;
            // An ArcSegment whose end point equals its start draws nothing, so a practically full
            // sweep is drawn as a whole stroked circle instead.
            Shape shape = sweep >= 359.9
                ? Circle(center, radius, thickness, slice.Brush)
                : Arc(center, radius, start, sweep, thickness, slice.Brush);
            Interactive(shape, slice, hover);
            canvas.Children.Add(shape);
            // The next slice starts where this one ended, keeping segments contiguous.
            start += sweep;
        }
    }

    /// <summary>Pie chart: proportional wedges with a separator stroke, plus a percentage label on wedges wide enough to carry it.</summary>
    public static void AddPie(Canvas canvas, Point center, double radius, IReadOnlyList<Slice> slices, Brush labelBrush, Brush separator)
    {
        var total = slices.Sum(static s => Math.Max(0, s.Value));
        if (total <= 0)
        {
            return;
        }

        double start = -90;
        foreach (var slice in slices)
        {
            if (slice.Value <= 0)
            {
                continue;
            }

            // Without a fraction, the wedges together span the full 360 degrees.
            double sweep = 360.0 * slice.Value / total;
            Shape shape = sweep >= 359.9
                ? new Ellipse { Width = radius * 2, Height = radius * 2, Fill = slice.Brush, Margin = new Thickness(center.X - radius, center.Y - radius, 0, 0) }
                : Wedge(center, radius, start, sweep, slice.Brush, separator);
            Interactive(shape, slice, hover: null);
            canvas.Children.Add(shape);

            // Only wedges of at least 26 degrees get a label, placed at 62% of the radius on the
            // wedge's middle angle.
            if (sweep >= 26 && !string.IsNullOrEmpty(slice.Label))
            {
                var point = PointOn(center, radius * 0.62, start + (sweep / 2));
                var label = new TextBlock { Text = slice.Label, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = labelBrush, IsHitTestVisible = false };
                // Measuring with unbounded space fills DesiredSize, so the label can be centred on
                // the point before layout runs.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(label, point.X - (label.DesiredSize.Width / 2));
                Canvas.SetTop(label, point.Y - (label.DesiredSize.Height / 2));
                canvas.Children.Add(label);
            }

            start += sweep;
        }
    }

    /// <summary>A file count rounded to a whole number with group separators of the current culture.</summary>
    public static string Count(double value)
        => Math.Round(value).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>A slice tooltip: name, count and its share of the total.</summary>
    public static string Tip(string name, double count, double total)
    {
        // The singular noun is used only when the count rounds to exactly 1.
        var noun = Math.Round(count) == 1 ? "file" : "files";
        // With count 3 and total 8, the share is 37.5, which Math.Round's default to-even rounding
        // makes 38%; a zero total leaves the share out.
        var share = total > 0 ? " · " + Math.Round(count * 100 / total).ToString(System.Globalization.CultureInfo.CurrentCulture) + "%" : "";
        return $"{name} · {Count(count)} {noun}{share}";
    }

    private static void Interactive(Shape shape, Slice slice, Action<Slice?>? hover)
    {
        if (!string.IsNullOrEmpty(slice.Tip))
        {
            shape.ToolTip = slice.Tip;
        }
        if (hover is null)
        {
            return;
        }
        shape.Cursor = Cursors.Hand;
        // Entering reports the slice and leaving reports null, so the caller can clear any
        // highlight.
        shape.MouseEnter += (_, _) => hover(slice);
        shape.MouseLeave += (_, _) => hover(null);
    }

    private static Ellipse Circle(Point center, double radius, double thickness, Brush stroke)
    {
        var ellipse = new Ellipse { Width = radius * 2, Height = radius * 2, Stroke = stroke, StrokeThickness = thickness };
        ellipse.Margin = new Thickness(center.X - radius, center.Y - radius, 0, 0);
        return ellipse;
    }

    private static Path Arc(Point center, double radius, double startDegrees, double sweepDegrees, double thickness, Brush stroke)
    {
        // Sweeps over 4 degrees lose 0.6 degrees at each end, leaving a small gap between adjacent
        // ring segments; narrower ones are kept whole so they stay visible.
        double overlap = sweepDegrees > 4 ? 1.2 : 0;
        var figure = new PathFigure
        {
            StartPoint = PointOn(center, radius, startDegrees + (overlap / 2)),
            IsClosed = false,
        };
        // The large-arc flag is judged on the trimmed sweep, since that is the arc actually drawn.
        figure.Segments.Add(new ArcSegment(PointOn(center, radius, startDegrees + sweepDegrees - (overlap / 2)), new Size(radius, radius), 0, sweepDegrees - overlap > 180, SweepDirection.Clockwise, isStroked: true));
        return new Path { Data = new PathGeometry([figure]), Stroke = stroke, StrokeThickness = thickness };
    }

    private static Path Wedge(Point center, double radius, double startDegrees, double sweepDegrees, Brush fill, Brush separator)
    {
        // Closing the figure back to the centre adds the second radial edge, which the separator
        // stroke also outlines.
        var figure = new PathFigure { StartPoint = center, IsClosed = true };
        figure.Segments.Add(new LineSegment(PointOn(center, radius, startDegrees), isStroked: true));
        figure.Segments.Add(new ArcSegment(PointOn(center, radius, startDegrees + sweepDegrees), new Size(radius, radius), 0, sweepDegrees > 180, SweepDirection.Clockwise, isStroked: true));
        return new Path { Data = new PathGeometry([figure]), Fill = fill, Stroke = separator, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round };
    }

    private static Point PointOn(Point center, double radius, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        // With y pointing down, increasing degrees move clockwise on screen, matching
        // SweepDirection.Clockwise above.
        return new Point(center.X + (radius * Math.Cos(radians)), center.Y + (radius * Math.Sin(radians)));
    }
}
