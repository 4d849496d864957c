/*
 * Draws two custom chart controls by placing shapes and text blocks on a Canvas inside a Grid.
 * Both charts scale values against a rounded ceiling from Nice.Axis, draw dashed grid lines with
 * scale labels to the right of the plot, and rebuild everything from scratch whenever data is set
 * or the control is resized. BarChart stacks the coloured segments of each Column with a tooltip
 * and optional tap callback, while AreaChart plots two series as smoothed curves, filling the area
 * under only the first.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

using DataLens.Core.Data;
using Windows.UI;

namespace DataLens.App.Kit;

// ---- Data series --------------------------------------------------------
public sealed record Seg(Color Color, double Value, string Label);
public sealed record Column(DateTime Date, List<Seg> Segs, string? Axis = null, string? Label = null)
{
    /// <summary>
    /// Sums every segment, including zero or negative ones, while the bar chart draws only segments
    /// above zero.
    /// </summary>
    public double Total => Segs.Sum(s => s.Value);
}

public static class Nice
{
    // round-up “nice” axis (value, tick) for a 0...max scale with {lines} ticks
    public static (double max, double tick) Axis(double top, int lines = 4)
    {
        if (top <= 0) return (1, 1d / lines);
        // Example with top 730 and 4 lines: raw 182.5, p 100, m 1.825 rounds up to 2, so tick 200
        // and max 800. Non-positive input gives a 0 to 1 scale.
        var raw = top / lines;
        double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double m = raw / p;
        // The mantissa m lies in [1, 10), so rounding it up to 1, 2, 2.5, 5 or 10 always gives a
        // tick at least raw, keeping top within max.
        double nice = (m <= 1 ? 1 : m <= 2 ? 2 : m <= 2.5 ? 2.5 : m <= 5 ? 5 : 10) * p;
        return (nice * lines, nice);
    }
}

// ---- Stacked column history (per day) with a tooltip breakdown ----------
public sealed class BarChart : Grid
{
    public Action<Column>? Clicked;
    readonly Canvas _c = new();
    List<Column> _cols = new();
    Func<double, string> _fmt = v => Fmt.Bytes(v, 2);
    public BarChart(double height = 230)
    {
        Height = height;
        Children.Add(_c);
        SizeChanged += (_, _) => Draw();
    }
    /// <summary>
    /// Passing no formatter keeps the previous one rather than resetting it to the byte default.
    /// </summary>
    public void Set(List<Column> cols, Func<double, string>? fmt = null) { _cols = cols; if (fmt is not null) _fmt = fmt; Draw(); }
    void Draw()
    {
        _c.Children.Clear();
        double w = ActualWidth, h = ActualHeight;
        // Below 40 pixels in either direction the canvas is left empty.
        if (w < 40 || h < 40) return;
        const double leftPad = 62, bot = 24;
        // The plot starts 8 pixels from the top and keeps 24 pixels at the bottom for date labels;
        // the scale labels are placed just right of pw.
        double pw = w - leftPad, ph = h - bot - 8;
        var (max, tick) = Nice.Axis(_cols.Count == 0 ? 0 : _cols.Max(c => c.Total));
        // grid + left scale
        for (double v = 0; v <= max + tick / 2; v += tick)
        {
            double y = 8 + ph - v / max * ph;
            _c.Children.Add(new Line { X1 = 0, X2 = pw, Y1 = y, Y2 = y, Stroke = T.W(0.07), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 3 } });
            var t = Ui.Dim(v == 0 ? "0 B" : _fmt(v), 10);
            Canvas.SetLeft(t, pw + 8); Canvas.SetTop(t, y - 8);
            _c.Children.Add(t);
        }
        int n = _cols.Count;
        if (n == 0) return;
        double colW = pw / n;
        // Bars take 74% of their slot, clamped between 2 and 64 pixels.
        double barW = Math.Max(2, Math.Min(colW * 0.74, 64));
        // Labels every ticks-th column so labels sit at least about 70 pixels apart, e.g. 20-pixel
        // columns give ceil(3.5) = 4.
        int ticks = Math.Max(1, (int)Math.Ceiling(70 / Math.Max(colW, 1)));
        for (int i = 0; i < n; i++)
        {
            var col = _cols[i];
            double x = i * colW + (colW - barW) / 2, y0 = 8 + ph;
            // invisible full-column hit target for the tooltip
            var hit = new Border { Width = colW, Height = ph, Background = new SolidColorBrush(Colors.Transparent) };
            ToolTipService.SetToolTip(hit,
                $"{col.Date.ToString(col.Axis ?? "ddd d MMM")}\n{string.Join("\n", col.Segs.Where(s => s.Value > 0).Select(s => $"{s.Label}: {Fmt.Bytes(s.Value)}"))}\nTotal: {Fmt.Bytes(col.Total)}");
            Canvas.SetLeft(hit, i * colW); Canvas.SetTop(hit, 8);
            // The closure captures cc, so each tap handler reports its own column.
            if (Clicked is not null) { var cc = col; hit.Tapped += (_, _) => Clicked(cc); }
            var segs = col.Segs.Where(s => s.Value > 0).ToList();
            for (int d = 0; d < segs.Count; d++)
            {
                // Stacks upward from the baseline; a 1.5-pixel minimum keeps tiny segments
                // visible, and only the topmost segment gets rounded corners.
                double bh = Math.Max(segs[d].Value / max * ph, 1.5);
                y0 -= bh;
                var r = new Rectangle
                {
                    Width = barW, Height = bh, Fill = T.B(segs[d].Color),
                    RadiusX = d == segs.Count - 1 ? Math.Min(5, barW / 2) : 0,
                    RadiusY = d == segs.Count - 1 ? Math.Min(5, bh) : 0, IsHitTestVisible = false
                };
                Canvas.SetLeft(r, x); Canvas.SetTop(r, y0);
                _c.Children.Add(r);
            }
            // Added after the segments so it sits above them; the segments also opt out of hit
            // testing.
            _c.Children.Add(hit);
            if (i % ticks == 0)
            {
                var lab = Ui.Dim(col.Date.ToString(col.Label ?? "d MMM"), 10);
                Canvas.SetLeft(lab, i * colW); Canvas.SetTop(lab, 8 + ph + 6);
                _c.Children.Add(lab);
            }
        }
    }
}

// ---- Area / line chart (live speed history) ----------------------------
// Downloads (cyan) and uploads (blue), sharing one auto ceiling.
public sealed class AreaChart : Grid
{
    readonly Canvas _c = new();
    List<double> _a = new(), _b = new();
    Func<double, string> _fmt = Fmt.Speed;
    public AreaChart(double height = 220) { Height = height; Children.Add(_c); SizeChanged += (_, _) => Draw(); }
    public void Set(List<double> down, List<double> up, Func<double, string>? fmt = null) { _a = down; _b = up; if (fmt is not null) _fmt = fmt; Draw(); }
    void Draw()
    {
        _c.Children.Clear();
        double w = ActualWidth, h = ActualHeight;
        if (w < 40 || h < 40) return;
        double pw = w - 70, ph = h - 20;
        // DefaultIfEmpty lets empty series yield 0, giving the default 0 to 1 scale.
        var (max, tick) = Nice.Axis(Math.Max(_a.DefaultIfEmpty(0).Max(), _b.DefaultIfEmpty(0).Max()), 3);
        for (double v = 0; v <= max + tick / 2; v += tick)
        {
            double y = 10 + ph - v / max * ph;
            _c.Children.Add(new Line { X1 = 0, X2 = pw, Y1 = y, Y2 = y, Stroke = T.W(0.06), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 3 } });
            var t = Ui.Dim(v == 0 ? "0 B/s" : _fmt(v), 10);
            Canvas.SetLeft(t, pw + 8); Canvas.SetTop(t, y - 8); _c.Children.Add(t);
        }
        // Downloads are drawn first with a 30% fill, so the unfilled upload line lies on top.
        Plot(_a, T.Cyan, 0.30, max, pw, ph, 10);
        Plot(_b, T.LightBlue, 0, max, pw, ph, 10);
    }
    void Plot(List<double> s, Color c, double fill, double max, double pw, double ph, double pad)
    {
        // Two points are needed because x spacing divides by Count - 1.
        if (s.Count < 2) return;
        var pts = new List<Windows.Foundation.Point>();
        // Values are capped at the ceiling so no point rises above the plot.
        for (int i = 0; i < s.Count; i++) pts.Add(new(i * pw / (s.Count - 1), pad + ph - Math.Min(s[i] / max, 1) * ph));
        // smooth cubic through the points (Catmull-ish midpoints)
        PathFigure fig = new() { StartPoint = pts[0], IsClosed = false };
        List<BezierSegment> Segs()
        {
            var list = new List<BezierSegment>();
            for (int i = 1; i < pts.Count; i++)
            {
                var p0 = pts[i - 1]; var p1 = pts[i];
                double mx = (p0.X + p1.X) / 2;
                // Both control points sit at the horizontal midpoint at each endpoint's height, so
                // the curve is level at every data point and cannot overshoot it vertically.
                list.Add(new BezierSegment { Point1 = new(mx, p0.Y), Point2 = new(mx, p1.Y), Point3 = p1 });
            }
            return list;
        }
        foreach (var b in Segs()) fig.Segments.Add(b);
        PathGeometry line = new();
        line.Figures.Add(fig);
        if (fill > 0)
        {
            PathFigure af = new() { StartPoint = new(pts[0].X, pad + ph), IsClosed = true };
            af.Segments.Add(new LineSegment { Point = pts[0] });
            // Segs() is called again so the fill figure gets its own segment objects instead of
            // sharing those in the line figure.
            foreach (var b in Segs()) af.Segments.Add(b);
            af.Segments.Add(new LineSegment { Point = new(pts[^1].X, pad + ph) });
            PathGeometry ag = new(); ag.Figures.Add(af);
            // The gradient runs top to bottom over the filled shape's bounds, fading from the fill
            // alpha to transparent.
            var grad = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
            grad.GradientStops.Add(new GradientStop { Color = T.Alpha(c, fill), Offset = 0 });
            grad.GradientStops.Add(new GradientStop { Color = T.Alpha(c, 0), Offset = 1 });
            _c.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = ag, Fill = grad });
        }
        // The stroke is added after the fill so the line stays visible above it.
        _c.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = line, Stroke = T.B(c), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round });
    }
}
