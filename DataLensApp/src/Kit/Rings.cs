/*
 * Draws circular gauges from stroked arc paths on a square canvas. Pt converts a clockwise angle
 * from 12 o'clock into a point, and Arc turns a start angle and a sweep into a stroked path
 * centred in a size×size box. Progress lays one such arc over a faint ring track, while Donut lays
 * several end to end. Either can centre a caller-supplied element on top, which must be a
 * FrameworkElement.
 */
using System.Numerics;
using DataLens.Core.Data;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace DataLens.App.Kit;

/// <summary>Geometry helpers: ring progress gauges and a multi-segment donut.</summary>
public static class Rings
{
    private static Point Pt(double cx, double cy, double r, double deg)
    {
        // Subtracting 90° puts 0° at the top, and because screen y grows downward the angle runs
        // clockwise: deg 0 gives (cx, cy − r) and deg 90 gives (cx + r, cy).
        double a = (deg - 90) * Math.PI / 180;
        return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
    }

    public static Path Arc(double size, double thickness, double startDeg, double sweepDeg, Brush stroke)
    {
        // The radius reaches the stroke's centre line, so half the thickness fits inside the box
        // on every side.
        double r = (size - thickness) / 2, c = size / 2;
        // Clamping keeps the end point apart from the start point, because an arc between
        // identical points draws nothing; a full turn therefore stops just short of closing.
        sweepDeg = Math.Clamp(sweepDeg, 0.01, 359.99);
        var fig = new PathFigure { StartPoint = Pt(c, c, r, startDeg) };
        fig.Segments.Add(new ArcSegment { Point = Pt(c, c, r, startDeg + sweepDeg), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise, IsLargeArc = sweepDeg > 180 });
        return new Path { Data = new PathGeometry { Figures = { fig } }, Stroke = stroke, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    }

    /// <summary>Progress ring: faint track + gradient arc; optional center element.</summary>
    public static Grid Progress(double fraction, Color a, Color b, double size, double thickness, UIElement? center = null)
    {
        var g = new Grid { Width = size, Height = size };
        var canvas = new Canvas { Width = size, Height = size };
        var track = new Ellipse { Width = size - thickness, Height = size - thickness, Stroke = T.W(0.09), StrokeThickness = thickness };
        // The half-thickness offset puts the track's stroke on the same radius as the arcs.
        Canvas.SetLeft(track, thickness / 2); Canvas.SetTop(track, thickness / 2);
        canvas.Children.Add(track);
        // Fractions up to 0.003 show only the track, and larger ones are capped at a full turn.
        if (fraction > 0.003)
            canvas.Children.Add(Arc(size, thickness, 0, 360 * Math.Min(fraction, 1), T.Grad(a, b)));
        g.Children.Add(canvas);
        if (center is not null)
        {
            ((FrameworkElement)center).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)center).VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(center);
        }
        return g;
    }

    /// <summary>Donut from (color, value, label) parts with a 1.5° gap between segments; tooltip shows label + size.</summary>
    public static Grid Donut(IReadOnlyList<(Color c, double value, string label)> parts, double size, double thickness, UIElement? center = null)
    {
        var g = new Grid { Width = size, Height = size };
        var canvas = new Canvas { Width = size, Height = size };
        double total = parts.Sum(p => p.value), start = 0;
        if (total > 0)
        {
            foreach (var (c, value, label) in parts)
            {
                double sweep = value / total * 360;
                // Parts under 0.8° are not drawn but still advance start, so later segments keep
                // their angles.
                if (sweep < 0.8) { start += sweep; continue; }
                // Each segment is trimmed by 1.5° at both ends, leaving 3° between neighbours. For
                // example, values 30 and 10 give sweeps of 270 and 90, drawn over 1.5–268.5° and
                // 271.5–358.5°. Sweeps under 3.5° are drawn as 0.5°.
                var seg = Arc(size, thickness, start + 1.5, Math.Max(sweep - 3, 0.5), T.B(c));
                // Flat caps keep the gaps open, since round caps would extend each end by half the
                // thickness.
                seg.StrokeStartLineCap = PenLineCap.Flat; seg.StrokeEndLineCap = PenLineCap.Flat;
                ToolTipService.SetToolTip(seg, $"{label}: {Fmt.Bytes(value)}");
                canvas.Children.Add(seg);
                start += sweep;
            }
        }
        else
            canvas.Children.Add(new Ellipse { Width = size - thickness, Height = size - thickness, Stroke = T.W(0.09), StrokeThickness = thickness, Margin = new Thickness(thickness / 2) });
        g.Children.Add(canvas);
        if (center is not null)
        {
            ((FrameworkElement)center).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)center).VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(center);
        }
        return g;
    }
}
