/*
 * Builds a full-screen success overlay and plays its entrance. The backdrop fade, glow, falling
 * confetti, expanding rings, dot burst, popping check disc and staggered text and button are all
 * added as animations to one Storyboard, which starts when the root loads. Build returns the root
 * Grid, and the button calls the caller's dismiss action. Busy is separate: it swaps a button's
 * content for a spinner and returns an action that puts it back. One shared Random sets piece
 * sizes, colours, positions and timings, so each overlay looks different.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace DataLens.App.Kit;

public static class Celebration
{
    /// <summary>
    /// Shared by every call to Build, so repeated overlays draw from one random sequence.
    /// </summary>
    static readonly Random Rnd = new();

    /// <summary>
    /// Forwards to Fx unchanged; every transform animation below targets the transform this
    /// returns.
    /// </summary>
    static CompositeTransform Xf(UIElement e) => Fx.Xf(e);

    /// <summary>
    /// Forwards all arguments to Fx unchanged, with times in milliseconds.
    /// </summary>
    static DoubleAnimation Anim(DependencyObject target, string prop, double from, double to,
                                double ms, double beginMs = 0,
                                EasingFunctionBase? ease = null) => Fx.A(target, prop, from, to, ms, beginMs, ease);

    /// <summary>
    /// Opacity is set to 0 before animating so the element stays hidden during its delay. For
    /// example, a delay of 850 ms gives a 450 ms fade and a 550 ms slide up from rise pixels below.
    /// </summary>
    static void Reveal(Storyboard sb, UIElement e, double delayMs, double rise = 22)
    {
        var t = Xf(e);
        e.Opacity = 0;
        sb.Children.Add(Anim(e, "Opacity", 0, 1, 450, delayMs));
        sb.Children.Add(Anim(t, "TranslateY", rise, 0, 550, delayMs, new CubicEase { EasingMode = EasingMode.EaseOut }));
    }

    public static UIElement Build(double width, double height, string title, string subtitle,
                                  string? chip, Action dismiss)
    {
        // Sizes of 100 or less, including 0 from an unmeasured host, fall back to 1100 x 760 for
        // the confetti canvas and fall distance.
        width = width > 100 ? width : 1100;
        height = height > 100 ? height : 760;
        var sb = new Storyboard();

        var celebColors = new[] { T.Cyan, T.Blue, T.Green, T.LightBlue, T.Orange, T.Yellow, Colors.White };

        var root = new Grid { Background = T.B(Windows.UI.Color.FromArgb(225, 6, 8, 14)), Opacity = 0 };
        sb.Children.Add(Anim(root, "Opacity", 0, 1, 280));
        // The clip follows the grid's size, so confetti that drifts past the edges is cut off.
        root.SizeChanged += (_, e) => root.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };

        var glow = new Ellipse { Width = 520, Height = 520, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 90), Fill = new RadialGradientBrush { GradientStops = { new GradientStop { Color = T.Alpha(T.Green, .30), Offset = 0 }, new GradientStop { Color = T.Alpha(T.Green, 0), Offset = 1 } } }, Opacity = 0 };
        var gt = Xf(glow); root.Children.Add(glow);
        sb.Children.Add(Anim(glow, "Opacity", 0, 1, 700, 150));
        sb.Children.Add(Anim(gt, "ScaleX", .4, 1, 900, 150, new CubicEase { EasingMode = EasingMode.EaseOut }));
        sb.Children.Add(Anim(gt, "ScaleY", .4, 1, 900, 150, new CubicEase { EasingMode = EasingMode.EaseOut }));

        var area = new Canvas { IsHitTestVisible = false, Width = width, Height = height };
        // Rnd.Next(3) != 0 makes about two in three of the 70 pieces rectangles (7–11 wide, 12–19
        // tall); the rest are 8 px circles.
        for (int i = 0; i < 70; i++)
        {
            var c = celebColors[Rnd.Next(celebColors.Length)];
            FrameworkElement p;
            if (Rnd.Next(3) != 0)
            {
                p = new Rectangle { Width = 7 + Rnd.Next(5), Height = 12 + Rnd.Next(8), Fill = T.B(c), RadiusX = 2, RadiusY = 2 };
            }
            else
            {
                p = new Ellipse { Width = 8, Height = 8, Fill = T.B(c) };
            }
            // Each piece starts 40 px above the top at a random x within the width.
            Canvas.SetLeft(p, Rnd.NextDouble() * width); Canvas.SetTop(p, -40);
            var t = Xf(p);
            p.Opacity = 0;
            area.Children.Add(p);
            double delay = 350 + Rnd.NextDouble() * 1100, dur = 2200 + Rnd.NextDouble() * 1800;
            // Going from 1 to 1 over 10 ms acts as a switch that shows the piece at its delay
            // (350–1450 ms); until then the opacity of 0 set above hides it.
            sb.Children.Add(Anim(p, "Opacity", 1, 1, 10, delay));
            // The piece falls height + 80, so it leaves the bottom: with height 760 it moves 840
            // px over 2200–4000 ms, drifting up to ±130 px sideways and spinning up to ±550
            // degrees.
            sb.Children.Add(Anim(t, "TranslateY", 0, height + 80, dur, delay, new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            sb.Children.Add(Anim(t, "TranslateX", 0, (Rnd.NextDouble() - .5) * 260, dur, delay, new SineEase { EasingMode = EasingMode.EaseInOut }));
            sb.Children.Add(Anim(t, "Rotation", 0, (Rnd.NextDouble() - .5) * 1100, dur, delay));
        }
        root.Children.Add(area);

        var col = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var pop = new Grid { Width = 190, Height = 190, HorizontalAlignment = HorizontalAlignment.Center };
        for (int r = 0; r < 3; r++)
        {
            var ring = new Ellipse { Width = 120, Height = 120, Stroke = T.B(T.Green), StrokeThickness = 3, Opacity = 0, IsHitTestVisible = false };
            var rt = Xf(ring); pop.Children.Add(ring);
            // The rings start at 650, 1030 and 1410 ms, and each fades from .7 to 0 while growing
            // to 2.1 times its size.
            double delay = 650 + r * 380;
            sb.Children.Add(Anim(ring, "Opacity", .7, 0, 1300, delay));
            sb.Children.Add(Anim(rt, "ScaleX", 1, 2.1, 1300, delay, new CubicEase { EasingMode = EasingMode.EaseOut }));
            sb.Children.Add(Anim(rt, "ScaleY", 1, 2.1, 1300, delay, new CubicEase { EasingMode = EasingMode.EaseOut }));
        }
        for (int i = 0; i < 26; i++)
        {
            var d = new Ellipse { Width = 6 + Rnd.Next(5), Height = 6 + Rnd.Next(5), Fill = T.B(celebColors[Rnd.Next(celebColors.Length)]), Opacity = 0, IsHitTestVisible = false };
            var dt = Xf(d); pop.Children.Add(d);
            // The 26 dots fly from the centre in random directions for 150–340 px, starting
            // between 420 and 540 ms.
            double angle = Rnd.NextDouble() * Math.PI * 2, dist = 150 + Rnd.NextDouble() * 190, delay = 420 + Rnd.NextDouble() * 120;
            sb.Children.Add(Anim(d, "Opacity", 1, 0, 1100, delay, new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            sb.Children.Add(Anim(dt, "TranslateX", 0, Math.Cos(angle) * dist, 1100, delay, new CubicEase { EasingMode = EasingMode.EaseOut }));
            sb.Children.Add(Anim(dt, "TranslateY", 0, Math.Sin(angle) * dist, 1100, delay, new CubicEase { EasingMode = EasingMode.EaseOut }));
        }
        var disc = new Ellipse { Width = 124, Height = 124, Fill = T.Grad(T.Green, T.Cyan) };
        var dct = Xf(disc); pop.Children.Add(disc);
        var glyph = Ui.Icon(G.Check, 60, Colors.White);
        glyph.HorizontalAlignment = HorizontalAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center;
        var gyt = Xf(glyph); pop.Children.Add(glyph);
        // BackEase overshoots before settling, which makes the pop. The disc grows from 300 ms,
        // and the check follows at 620 ms while turning from -40 to 0 degrees.
        var pb = new BackEase { Amplitude = .7, EasingMode = EasingMode.EaseOut };
        sb.Children.Add(Anim(dct, "ScaleX", 0, 1, 620, 300, pb));
        sb.Children.Add(Anim(dct, "ScaleY", 0, 1, 620, 300, pb));
        sb.Children.Add(Anim(gyt, "ScaleX", 0, 1, 520, 620, pb));
        sb.Children.Add(Anim(gyt, "ScaleY", 0, 1, 520, 620, pb));
        sb.Children.Add(Anim(gyt, "Rotation", -40, 0, 520, 620, new CubicEase { EasingMode = EasingMode.EaseOut }));
        col.Children.Add(pop);

        // Title and subtitle appear at 850 and 1050 ms, before the chip and button, so content
        // shows top to bottom.
        var t1 = Ui.Text(title, 36, true, null, false, 1, TextWrapping.NoWrap); t1.HorizontalAlignment = HorizontalAlignment.Center;
        Reveal(sb, t1, 850); col.Children.Add(t1);
        var t2 = new TextBlock { Text = subtitle, FontSize = 15, Foreground = T.W(.72), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center };
        Reveal(sb, t2, 1050); col.Children.Add(t2);

        // A null chip leaves out the pill; the button still reveals at 1450 ms, with a smaller 14
        // px rise.
        if (chip is not null)
        {
            var b = Ui.Pill(chip, T.Green); b.HorizontalAlignment = HorizontalAlignment.Center;
            Reveal(sb, b, 1250, 14); col.Children.Add(b);
        }
        var ok = Ui.Glow("Start using DataLens", T.Cyan, dismiss, G.Check);
        ok.HorizontalAlignment = HorizontalAlignment.Center;
        ok.Margin = new Thickness(0, 10, 0, 0);
        ok.Padding = new Thickness(22, 10, 22, 10);
        Reveal(sb, ok, 1450, 14);
        col.Children.Add(ok);
        root.Children.Add(col);

        // Begins only once the overlay is in the visual tree; until then the root's opacity of 0
        // keeps it hidden.
        root.Loaded += (_, _) => sb.Begin();
        return root;
    }

    // Lightweight "busy" feedback for a button (no heavy overlay): disable + spinner.
    public static Action Busy(Button b, string text)
    {
        // The previous content is captured first. The returned action restores it and re-enables
        // the button, and it is the only way out of the busy state.
        var old = b.Content; b.IsEnabled = false;
        b.Content = Ui.H(8, new ProgressRing { IsActive = true, Width = 14, Height = 14 },
                         Ui.Text(text, 12, true, T.B(T.Cyan)));
        return () => { b.Content = old; b.IsEnabled = true; };
    }
}
