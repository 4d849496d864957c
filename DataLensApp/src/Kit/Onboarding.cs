/*
 * Runs a four-page first-run flow over an animated backdrop: a welcome page, per-feature on/off
 * cards, a few launch and tray preferences, and a closing summary. Go is the single route between
 * pages: it builds a fresh page through Build, slides it in while sliding the previous one out,
 * and updates the progress dots, Back button and Next label. The Next button, Advance and Retreat
 * all end up in Go or Finish. Feature switches and preference rows write straight into the shared
 * Prefs object, except the start-with-Windows choice, which waits in a field until Finish. Finish
 * saves, fades the control out and only then calls the done callback, while a _busy flag keeps
 * transitions from overlapping.
 */
using DataLens.App.State;
using DataLens.Platform.Disk;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace DataLens.App.Kit;

/// <summary>
/// First-run welcome. Picks what DataLens is allowed to look at, then lands on the dashboard.
/// </summary>
public sealed class Onboarding : Grid
{
    /// <summary>
    /// Page count, used for the dot count, Go's range check and the last-page test; Build maps 0, 1
    /// and 2 to their pages and anything else to Ready, so indices 0 to 3 each get a distinct page.
    /// </summary>
    private const int Steps = 4;

    /// <summary>
    /// Called once, from the completion handler of Finish's exit storyboard, after the fade has
    /// run.
    /// </summary>
    private readonly Action _done;
    /// <summary>
    /// Holds the current page; during a transition it briefly holds the outgoing page as well,
    /// until that page's exit storyboard completes and removes it.
    /// </summary>
    private readonly Grid _stage = new();
    private readonly Button _next;
    private readonly Button _back;
    private readonly TextBlock _nextText;
    /// <summary>
    /// One entry per step, in order; Go scales the active dot's transform to 1 and all others to
    /// 0.2.
    /// </summary>
    private readonly List<(Border dot, CompositeTransform xf)> _dots = [];
    private readonly Prefs _p = AppState.I.Prefs;
    /// <summary>
    /// Keyed by feature key and filled by FeatureCard each time the Choose page is built, so a
    /// revisit replaces the entries and FlipFeature always reaches the switches on the latest page.
    /// </summary>
    private readonly Dictionary<string, FluidSwitch> _switches = new();

    /// <summary>
    /// -1 means no page is shown yet; the Loaded handler moves to page 0, and Advance before that
    /// also lands on Go(0, 1).
    /// </summary>
    private int _step = -1;
    private UIElement? _current;
    /// <summary>
    /// Set by Go and Finish and cleared only when Go's incoming storyboard completes, so clicks
    /// during a slide are dropped rather than queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Seeded from the current startup registration, changed by the Preferences row, and applied
    /// only in Finish.
    /// </summary>
    private bool _startWithWindows = StartupTask.Enabled;

    public Onboarding(Action done)
    {
        _done = done;
        // Starts transparent so the Loaded handler's 0-to-1 opacity animation is the first thing
        // seen.
        Opacity = 0;
        Background = new SolidColorBrush(Color.FromArgb(255, 9, 11, 18));

        // Called before the card layout is added, so the orbs and the speck canvas come earlier in
        // Children and draw beneath the card.
        BuildBackdrop();

        // Three rows: progress dots, the page stage in the stretching middle row, and the
        // Back/Next bar.
        var root = new Grid { MaxWidth = 820, Margin = new Thickness(36, 28, 36, 28), HorizontalAlignment = HorizontalAlignment.Center };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Progress dots.
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        for (int i = 0; i < Steps; i++)
        {
            var dot = new Border { Width = 44, Height = 6, CornerRadius = new CornerRadius(3), Background = T.W(0.28) };
            var xf = Fx.Xf(dot);
            // Every dot starts narrow; Go widens only the active one.
            xf.ScaleX = 0.2;
            dots.Children.Add(dot);
            _dots.Add((dot, xf));
        }
        root.Children.Add(dots);

        Grid.SetRow(_stage, 1);
        root.Children.Add(_stage);

        // Starts invisible and ignores clicks; Go reveals it from page 1 onward.
        _back = Ui.Glow("Back", T.Slate, () => Go(_step - 1, -1), G.Left);
        _back.Opacity = 0;
        _back.IsHitTestVisible = false;

        _nextText = Ui.Text("Get started", 14, true, T.B(Colors.White));
        _next = PrimaryButton(_nextText);
        // Same branch as Advance: on the last page the button finishes the flow instead of moving
        // on.
        _next.Click += (_, _) => { if (_step >= Steps - 1) Finish(); else Go(_step + 1, 1); };

        var nav = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        nav.ColumnDefinitions.Add(new ColumnDefinition());
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _back.HorizontalAlignment = HorizontalAlignment.Left;
        _next.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(_next, 1);
        nav.Children.Add(_back);
        nav.Children.Add(_next);
        Grid.SetRow(nav, 2);
        root.Children.Add(nav);

        Children.Add(root);

        // Fades the whole control in and shows the first page; the direction 1 makes the page
        // enter from the right.
        Loaded += (_, _) =>
        {
            var sb = new Storyboard();
            sb.Children.Add(Fx.A(this, "Opacity", 0, 1, 500));
            sb.Begin();
            Go(0, 1);
        };
    }

    /// <summary>
    /// Mirrors the Next button's click handler.
    /// </summary>
    public void Advance()
    {
        if (_step >= Steps - 1) Finish();
        else Go(_step + 1, 1);
    }

    /// <summary>
    /// At page 0 this asks for -1, which Go's range check rejects, so it does nothing.
    /// </summary>
    public void Retreat() => Go(_step - 1, -1);

    /// <summary>
    /// Does nothing for an unknown key or before the Choose page has been built.
    /// </summary>
    public void FlipFeature(string key)
    {
        if (_switches.TryGetValue(key, out var sw)) sw.Flip();
    }

    /// <summary>
    /// Registers the same gradient for the pointer-over and pressed states and white text on hover,
    /// so the button keeps its look in every state.
    /// </summary>
    private static Button PrimaryButton(TextBlock label)
    {
        var grad = T.Grad(T.Cyan, T.Blue);
        var b = new Button
        {
            Content = Ui.H(8, label, Ui.Icon(G.Right, 13, Colors.White)),
            Padding = new Thickness(26, 11, 22, 11),
            CornerRadius = new CornerRadius(24),
            Background = grad,
            BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Colors.White),
        };
        b.Resources["ButtonBackgroundPointerOver"] = grad;
        b.Resources["ButtonBackgroundPressed"] = grad;
        b.Resources["ButtonForegroundPointerOver"] = new SolidColorBrush(Colors.White);
        return b;
    }

    // A slow, cheap aurora behind the card. Nothing physical going on, nothing to look at directly.
    private void BuildBackdrop()
    {
        var sb = new Storyboard();

        // Each tuple is colour, starting X and Y offset, and the length value d passed to the
        // drift animations.
        foreach (var (c, x, y, d) in new[] { (T.Cyan, -380.0, -170.0, 7000), (T.Blue, 360.0, 150.0, 9500), (T.Green, -60.0, 260.0, 11000) })
        {
            var orb = new Ellipse { Width = 640, Height = 640, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            orb.Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop { Color = T.Alpha(c, 0.26), Offset = 0 },
                    new GradientStop { Color = T.Alpha(c, 0.0), Offset = 1 },
                },
            };
            var xf = Fx.Xf(orb);
            xf.TranslateX = x;
            xf.TranslateY = y;
            Children.Add(orb);

            // Each orb drifts from its start toward a mirrored, shrunken point and back forever;
            // the cyan orb at (-380, -170) heads to (228, 85).
            foreach (var (prop, from, to) in new[] { ("TranslateX", x, -x * 0.6), ("TranslateY", y, -y * 0.5) })
            {
                var a = Fx.A(xf, prop, from, to, d, 0, Fx.Soft);
                a.AutoReverse = true;
                a.RepeatBehavior = RepeatBehavior.Forever;
                sb.Children.Add(a);
            }
            // Breathing.
            var breathe = Fx.A(xf, "ScaleX", 0.85, 1.20, d + 1500, 0, Fx.Soft); breathe.AutoReverse = true; breathe.RepeatBehavior = RepeatBehavior.Forever; sb.Children.Add(breathe);
            var breatheY = Fx.A(xf, "ScaleY", 0.85, 1.20, d + 1500, 0, Fx.Soft); breatheY.AutoReverse = true; breatheY.RepeatBehavior = RepeatBehavior.Forever; sb.Children.Add(breatheY);
        }

        // Specks. Sized responsively because the ambient surface has no definite area until it's laid out.
        var rnd = new Random(7);
        var specks = new Canvas { IsHitTestVisible = false };
        Children.Add(specks);
        // Specks are placed once, on the first size change with width at least 100; later resizes
        // leave them where they are.
        bool built = false;
        SizeChanged += (_, e) =>
        {
            if (built || e.NewSize.Width < 100) return;
            built = true;
            for (int i = 0; i < 26; i++)
            {
                // Size is 2 to 4 because Next(3) yields 0 to 2, and opacity ranges from 0.12 to
                // 0.42.
                var d = new Ellipse { Width = 2 + rnd.Next(3), Height = 2 + rnd.Next(3), Fill = new SolidColorBrush(Colors.White), Opacity = 0.12 + rnd.NextDouble() * 0.30 };
                Canvas.SetLeft(d, rnd.NextDouble() * e.NewSize.Width);
                Canvas.SetTop(d, rnd.NextDouble() * e.NewSize.Height);
                var xf = Fx.Xf(d);
                specks.Children.Add(d);
                // Each speck rises by 120 to 380 and sways sideways by up to 60 either way, with
                // randomised lengths so they drift apart.
                var up = Fx.A(xf, "TranslateY", 0, -(120 + rnd.NextDouble() * 260), 9000 + rnd.NextDouble() * 9000, 0, Fx.Soft);
                up.AutoReverse = true; up.RepeatBehavior = RepeatBehavior.Forever;
                var side = Fx.A(xf, "TranslateX", 0, (rnd.NextDouble() - 0.5) * 120, 8000 + rnd.NextDouble() * 6000, 0, Fx.Soft);
                side.AutoReverse = true; side.RepeatBehavior = RepeatBehavior.Forever;
                // Each speck gets its own storyboard, started at once, since the handler runs
                // after layout; the orbs wait for Loaded below.
                var s = new Storyboard();
                s.Children.Add(up);
                s.Children.Add(side);
                s.Begin();
            }
        };

        Loaded += (_, _) => sb.Begin();
    }

    /// <summary>
    /// Moves to page n, sliding new content in from dir * 90 and the old one out toward -dir * 90,
    /// so forward pages enter from the right and backward ones from the left. Calls while busy or
    /// with n outside 0 to Steps - 1 are ignored.
    /// </summary>
    private void Go(int n, int dir)
    {
        if (_busy || n < 0 || n >= Steps) return;
        _busy = true;

        // A new page is built on every visit, so Choose and Ready read the preferences as they are
        // now.
        var (content, items) = Build(n);
        var outgoing = _current;

        var xf = Fx.Xf(content);
        xf.TranslateX = dir * 90;
        content.Opacity = 0;
        _stage.Children.Add(content);

        var sb = new Storyboard();
        sb.Children.Add(Fx.A(content, "Opacity", 0, 1, 320, 80));
        sb.Children.Add(Fx.A(xf, "TranslateX", dir * 90, 0, 620, 60, Fx.Out));

        // Only the elements Build listed are staggered; other parts of the page appear with the
        // page itself.
        for (int i = 0; i < items.Count; i++)
        {
            var el = items[i];
            var ixf = Fx.Xf(el);
            el.Opacity = 0;
            // The stagger grows by 110 per item: items 0, 1 and 2 get 220, 330 and 440.
            double delay = 220 + i * 110;
            sb.Children.Add(Fx.A(el, "Opacity", 0, 1, 420, delay));
            sb.Children.Add(Fx.A(ixf, "TranslateY", 26, 0, 640, delay, Fx.Out));
        }
        sb.Completed += (_, _) => _busy = false;

        if (outgoing is not null)
        {
            // The cast relies on the outgoing page's RenderTransform being a CompositeTransform
            // when it entered; the slide starts from its current TranslateX.
            var oxf = (CompositeTransform)outgoing.RenderTransform;
            var o = new Storyboard();
            o.Children.Add(Fx.A(outgoing, "Opacity", 1, 0, 240, 0, Fx.In));
            o.Children.Add(Fx.A(oxf, "TranslateX", oxf.TranslateX, -dir * 90, 280, 0, Fx.In));
            // Removing the page here keeps the stage down to the single current page once the exit
            // is done.
            o.Completed += (_, _) => _stage.Children.Remove(outgoing);
            o.Begin();
        }

        // The step is recorded before anything animates, so the dot and label updates below use
        // the new page.
        _current = content;
        _step = n;
        sb.Begin();

        // Progress dots and the primary action.
        var dsb = new Storyboard();
        for (int i = 0; i < Steps; i++)
        {
            var (dot, xf2) = _dots[i];
            bool active = i == n;
            // For n = 2, dots 0 and 1 show half-strength cyan as done, dot 2 the gradient, and dot
            // 3 the dim default.
            dot.Background = active ? T.Grad(T.Cyan, T.Blue) : i < n ? T.B(T.Alpha(T.Cyan, 0.5)) : T.W(0.28);
            // Animating from the dot's current ScaleX keeps the motion smooth even if a previous
            // dot animation was cut short.
            dsb.Children.Add(Fx.A(xf2, "ScaleX", xf2.ScaleX, active ? 1 : 0.2, 420, 0, Fx.Pop));
        }
        dsb.Children.Add(Fx.A(_back, "Opacity", _back.Opacity, n == 0 ? 0 : 1, 260));
        // Hit testing flips at once while the opacity only fades, so Back can't be clicked on page
        // 0 even mid-fade.
        _back.IsHitTestVisible = n > 0;
        dsb.Begin();

        // Steps - 1 is a constant, so it works as a switch pattern: page 0 reads "Get started",
        // page 3 the open label, and pages 1 and 2 "Continue".
        _nextText.Text = n switch { 0 => "Get started", Steps - 1 => "Open DataLens", _ => "Continue" };
    }

    /// <summary>
    /// Sets _busy and never clears it, so a second Finish and any later Go are ignored. Pressing
    /// Next while the last page is still sliding in does nothing until that slide ends.
    /// </summary>
    private void Finish()
    {
        if (_busy) return;
        _busy = true;

        // Onboarded is saved first, so completion is recorded even if the startup registration
        // below fails.
        _p.Onboarded = true;
        _p.Save();

        if (!AppState.I.Demo)
        {
            // Skipped in demo mode. If StartupTask.Set throws, the catch drops the error before
            // LaunchAtLogin is written, so the stored flag keeps its earlier value.
            try { StartupTask.Set(_startWithWindows, Environment.ProcessPath); _p.LaunchAtLogin = _startWithWindows; _p.Save(); } catch { }
        }

        AppState.I.ApplyFeatures(false);

        var xf = Fx.Xf(this);
        var sb = new Storyboard();
        // The control fades out while growing slightly, to 1.05 on both axes.
        sb.Children.Add(Fx.A(this, "Opacity", 1, 0, 450, 0, Fx.In));
        sb.Children.Add(Fx.A(xf, "ScaleX", 1, 1.05, 450, 0, Fx.In));
        sb.Children.Add(Fx.A(xf, "ScaleY", 1, 1.05, 450, 0, Fx.In));
        // The callback runs only once the exit animation completes.
        sb.Completed += (_, _) => _done();
        sb.Begin();
    }

    // ---- Pages --------------------------------------------------------------------------------

    private static StackPanel Panel(double spacing = 16)
        => new() { Spacing = spacing, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 700 };

    /// <summary>
    /// Centred, wrapping heading; size defaults to 34 and pages pass their own.
    /// </summary>
    private static TextBlock Title(string s, double size = 34)
    {
        var t = Ui.Text(s, size, true);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextAlignment = TextAlignment.Center;
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// Centred, wrapping subtitle, capped in width so long sentences break into lines.
    /// </summary>
    private static TextBlock Sub(string s) => new()
    {
        Text = s, FontSize = 15, Foreground = T.W(0.68), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// Returns the page root and the elements Go should stagger in; any n other than 0, 1 or 2
    /// gives Ready.
    /// </summary>
    private (UIElement, List<UIElement>) Build(int n) => n switch
    {
        0 => Welcome(),
        1 => Choose(),
        2 => Preferences(),
        _ => Ready(),
    };

    private (UIElement, List<UIElement>) Welcome()
    {
        var s = Panel(18);
        var items = new List<UIElement>();

        // The app mark, with two pulses sent out behind it.
        var glow = new Grid { Width = 190, Height = 190, HorizontalAlignment = HorizontalAlignment.Center };
        var pulse = new Storyboard();
        // Two identical rings; the second one's offset of i * 1300 is half of the 2600 value, so
        // the pulses alternate evenly.
        for (int i = 0; i < 2; i++)
        {
            var ring = new Ellipse { Width = 120, Height = 120, Stroke = T.B(T.Alpha(T.Cyan, 0.8)), StrokeThickness = 2, Opacity = 0, IsHitTestVisible = false };
            var xf = Fx.Xf(ring);
            glow.Children.Add(ring);
            foreach (var a in new[] { Fx.A(ring, "Opacity", 0.55, 0, 2600, i * 1300), Fx.A(xf, "ScaleX", 1, 1.9, 2600, i * 1300, Fx.Out), Fx.A(xf, "ScaleY", 1, 1.9, 2600, i * 1300, Fx.Out) })
            {
                a.RepeatBehavior = RepeatBehavior.Forever;
                pulse.Children.Add(a);
            }
        }
        var halo = new Ellipse { Width = 150, Height = 150, IsHitTestVisible = false };
        halo.Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = T.Alpha(T.Cyan, 0.45), Offset = 0 },
                new GradientStop { Color = T.Alpha(T.Cyan, 0), Offset = 1 },
            },
        };
        glow.Children.Add(halo);

        // If building the image throws, mark stays null and the glow shows only its rings and
        // halo.
        Image? mark = null;
        try
        {
            mark = new Image { Width = 96, Height = 96, Source = new BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "DataLens.png"))) };
        }
        catch { }
        if (mark is not null)
        {
            var xf = Fx.Xf(mark);
            glow.Children.Add(mark);
            var pop = new Storyboard();
            pop.Children.Add(Fx.A(xf, "ScaleX", 0.3, 1, 800, 250, Fx.Pop));
            pop.Children.Add(Fx.A(xf, "ScaleY", 0.3, 1, 800, 250, Fx.Pop));
            pop.Children.Add(Fx.A(xf, "Rotation", -25, 0, 800, 250, Fx.Out));
            // The bob goes into the pulse storyboard, so it starts with the rings, while the pop
            // has its own storyboard.
            var bob = Fx.A(xf, "TranslateY", 0, -7, 2400, 1100, Fx.Soft); bob.AutoReverse = true; bob.RepeatBehavior = RepeatBehavior.Forever;
            pulse.Children.Add(bob);
            glow.Loaded += (_, _) => pop.Begin();
        }
        // Both handlers hang off the glow's Loaded event, so nothing animates until the page is in
        // the visual tree.
        glow.Loaded += (_, _) => pulse.Begin();
        s.Children.Add(glow);

        // Each element is added both to items, for the stagger, and to the panel, for layout;
        // items[^1] is the element just added.
        items.Add(Title("Welcome to DataLens", 40)); s.Children.Add(items[^1]);
        items.Add(Sub("Let's set it up in under a minute. You decide what DataLens is allowed to look at, and you can change it any time.")); s.Children.Add(items[^1]);

        var reassurance = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (t, col) in new[] { ("Stays on your PC", T.Green), ("Read-only", T.Cyan), ("No account needed", T.Blue) })
            reassurance.Children.Add(Ui.Pill(t, col, 12));
        items.Add(reassurance); s.Children.Add(reassurance);

        return (s, items);
    }

    private (UIElement, List<UIElement>) Choose()
    {
        var s = Panel(14);
        var items = new List<UIElement>();
        items.Add(Title("What should DataLens look at?", 30)); s.Children.Add(items[^1]);
        items.Add(Sub("Switch off anything you don't need. DataLens then won't read it, and its tabs disappear.")); s.Children.Add(items[^1]);

        // One card per entry in Features.All, in that order.
        foreach (var f in Features.All)
        {
            var card = FeatureCard(f);
            items.Add(card); s.Children.Add(card);
        }
        var hint = Ui.Dim("Nothing leaves your PC. DataLens only goes online to check your license.", 12);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        items.Add(hint); s.Children.Add(hint);

        return (s, items);
    }

    /// <summary>
    /// Builds one feature card whose switch and whole-card tap both route into the local Toggle,
    /// which writes the preference and animates the card.
    /// </summary>
    private UIElement FeatureCard(FeatureInfo f)
    {
        // The card's starting state comes from the preferences, so a revisit shows earlier
        // choices.
        bool on = Features.Get(_p, f.Key);
        var sw = new FluidSwitch(on, f.Color, "Allow DataLens to look at: " + f.Title);
        // Indexing rather than Add lets a rebuilt page replace the previous switch for the same
        // key.
        _switches[f.Key] = sw;

        var icon = Ui.IconBox(f.Glyph, f.Color, 46);
        var it = Fx.Xf(icon);

        // Title and a small on/off pill that morphs when you flip the switch.
        var title = Ui.Text(f.Title, 16, true);
        // Toggle swaps this pill for a new one in slot 1 of tag rather than changing it.
        var state = Ui.Pill(on ? "On" : "Off", on ? f.Color : T.Slate);
        var tag = Ui.H(8, title, state);
        ((FrameworkElement)tag.Children[0]).VerticalAlignment = VerticalAlignment.Center;

        var reads = Ui.H(6, Ui.Icon(G.Check, 10, T.Green), new TextBlock { Text = f.Reads, FontSize = 11, Foreground = T.W(0.5), TextWrapping = TextWrapping.Wrap, MaxWidth = 430 });
        ((FrameworkElement)reads.Children[0]).VerticalAlignment = VerticalAlignment.Top;
        ((FrameworkElement)reads.Children[0]).Margin = new Thickness(0, 2, 0, 0);

        var bottom = Ui.V(4, tag,
            new TextBlock { Text = f.Summary, FontSize = 13, Foreground = T.W(0.78), TextWrapping = TextWrapping.Wrap, MaxWidth = 470 },
            reads,
            Ui.Dim("Tabs: " + f.Tabs, 11));

        // Columns 0 and 2 are set to Auto afterwards so they fit the icon and the switch.
        var body = Ui.Cols(16, [0, 1, 0], icon, bottom, sw);
        body.ColumnDefinitions[0].Width = GridLength.Auto;
        body.ColumnDefinitions[2].Width = GridLength.Auto;
        icon.VerticalAlignment = VerticalAlignment.Top;
        sw.VerticalAlignment = VerticalAlignment.Center;

        // Coloured overlay shown only while the feature is on; it ignores hit testing so taps pass
        // through to the card.
        var tint = new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = T.B(T.Alpha(f.Color, 0.10)),
            BorderBrush = T.B(T.Alpha(f.Color, 0.55)),
            BorderThickness = new Thickness(1.5),
            Opacity = on ? 1 : 0,
            IsHitTestVisible = false,
        };

        var card = new Grid { MaxWidth = 700 };
        card.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = T.W(0.05),
            BorderBrush = T.W(0.09),
            BorderThickness = new Thickness(1),
        });
        card.Children.Add(tint);
        card.Children.Add(new Border { Padding = new Thickness(18), Child = body });
        Fx.Xf(card);
        // Cards for switched-off features stay dimmed at 0.62.
        card.Opacity = on ? 1 : 0.62;
        card.Background = new SolidColorBrush(Colors.Transparent); // a hit target for the whole card

        // The whole card is tappable; taps on the switch itself are left to the switch.
        sw.Toggled += v => Toggle(v, false);
        // Taps whose source lies inside the switch are left to the switch's own Toggled path, so
        // one tap doesn't toggle twice.
        card.Tapped += (s, e) =>
        {
            if (e.OriginalSource is DependencyObject d && IsInside(d, sw)) return; // it dispatches its own
            // The new value is the inverse of the stored preference, not of a captured local, so
            // repeated taps keep alternating.
            Toggle(!Features.Get(_p, f.Key), true);
        };

        // Writes the preference at once (it is saved in Finish), replaces the pill, and fades tint
        // and card from their current opacity. The icon bumps to 1.22 when turned on or 0.88 when
        // off, then settles back at 1.
        void Toggle(bool v, bool tapped)
        {
            Features.Set(_p, f.Key, v);

            var newPill = Ui.Pill(v ? "On" : "Off", v ? f.Color : T.Slate);
            tag.Children[1] = newPill;

            var sb = new Storyboard();
            sb.Children.Add(Fx.A(tint, "Opacity", tint.Opacity, v ? 1 : 0, 320));
            sb.Children.Add(Fx.A(card, "Opacity", card.Opacity, v ? 1 : 0.62, 320));
            var sx = new DoubleAnimationUsingKeyFrames();
            sx.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(0), Value = 1 });
            sx.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(160), Value = v ? 1.22 : 0.88, EasingFunction = Fx.Out });
            sx.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(520), Value = 1, EasingFunction = Fx.Pop });
            Storyboard.SetTarget(sx, it);
            Storyboard.SetTargetProperty(sx, "ScaleX");
            sb.Children.Add(sx);
            var sy = new DoubleAnimationUsingKeyFrames();
            sy.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(0), Value = 1 });
            sy.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(160), Value = v ? 1.22 : 0.88, EasingFunction = Fx.Out });
            sy.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(520), Value = 1, EasingFunction = Fx.Pop });
            Storyboard.SetTarget(sy, it);
            Storyboard.SetTargetProperty(sy, "ScaleY");
            sb.Children.Add(sy);
            sb.Begin();

            // Only card taps move the switch, so its visual state matches the preference.
            if (tapped) sw.Set(v, true);
        }
        return card;
    }

    /// <summary>
    /// Walks up the visual tree from d, counting d itself, and is true only if ancestor is reached;
    /// a null start returns false.
    /// </summary>
    private static bool IsInside(DependencyObject? d, DependencyObject ancestor)
    {
        for (var cur = d; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (cur == ancestor) return true;
        return false;
    }

    /// <summary>
    /// Builds the preference rows: start with Windows, close to tray, and a live-speed row shown
    /// only when UseNetwork is on.
    /// </summary>
    private (UIElement, List<UIElement>) Preferences()
    {
        var s = Panel(14);
        var items = new List<UIElement>();
        items.Add(Title("Make it yours", 30)); s.Children.Add(items[^1]);
        items.Add(Sub("A few small choices. All of them can be changed later in Settings.")); s.Children.Add(items[^1]);

        // The start-with-Windows row writes the _startWithWindows field, applied in Finish, while
        // the tray rows write Prefs directly.
        var rows = new List<UIElement>
        {
            Row(G.Key, T.Cyan, "Start with Windows", "DataLens waits quietly in the tray after you sign in, so your usage keeps being recorded.", _startWithWindows, v => _startWithWindows = v),
            Row(G.Clock, T.Blue, "Keep running in the tray when closed", "Closing the window keeps counting your data. Quit from the tray icon.", _p.CloseToTray, v => _p.CloseToTray = v),
        };
        if (_p.UseNetwork) rows.Add(Row(G.Live, T.Green, "Show live speed in the tray tooltip", "Hover the tray icon to see your current speed.", _p.SpeedInTray, v => _p.SpeedInTray = v));

        foreach (var r in rows) { items.Add(r); s.Children.Add(r); }
        return (s, items);
    }

    /// <summary>
    /// Builds a reusable switch row; each toggle passes the new value to set.
    /// </summary>
    internal static UIElement Row(string glyph, Color c, string title, string detail, bool on, Action<bool> set)
    {
        var sw = new FluidSwitch(on, c, title);
        sw.Toggled += v => set(v);

        var g = Ui.Cols(14, [0, 1, 0],
            Ui.IconBox(glyph, c, 40),
            Ui.V(2, Ui.Text(title, 15, true), new TextBlock { Text = detail, FontSize = 12, Foreground = T.W(0.6), TextWrapping = TextWrapping.Wrap, MaxWidth = 440 }),
            sw);
        // Only the text column is left to stretch; the icon and switch columns fit their content.
        g.ColumnDefinitions[0].Width = GridLength.Auto;
        g.ColumnDefinitions[2].Width = GridLength.Auto;
        sw.VerticalAlignment = VerticalAlignment.Center;

        return new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = T.W(0.05),
            BorderBrush = T.W(0.09),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = g,
            MaxWidth = 700,
        };
    }

    /// <summary>
    /// Builds the closing page: an animated badge and a per-feature on/off list read from the
    /// preferences when the page is built.
    /// </summary>
    private (UIElement, List<UIElement>) Ready()
    {
        var s = Panel(14);
        var items = new List<UIElement>();

        // A tick that pops in on a disc, with a ring sent out behind it.
        var badge = new Grid { Width = 130, Height = 130, HorizontalAlignment = HorizontalAlignment.Center };
        var disc = new Ellipse { Width = 96, Height = 96, Fill = T.Grad(T.Green, T.Cyan) };
        var d = Fx.Xf(disc);
        badge.Children.Add(disc);

        var tick = Ui.Icon(G.Check, 46, Colors.White);
        tick.HorizontalAlignment = HorizontalAlignment.Center;
        tick.VerticalAlignment = VerticalAlignment.Center;
        var tx = Fx.Xf(tick);
        badge.Children.Add(tick);

        var ring = new Ellipse { Width = 96, Height = 96, Stroke = T.B(T.Green), StrokeThickness = 3, Opacity = 0 };
        var rx = Fx.Xf(ring);
        badge.Children.Add(ring);

        // Disc first, then the tick with a later offset and a turn from -45, then the expanding
        // ring, all started on the badge's Loaded event.
        var sb = new Storyboard();
        sb.Children.Add(Fx.A(d, "ScaleX", 0, 1, 600, 150, Fx.Pop));
        sb.Children.Add(Fx.A(d, "ScaleY", 0, 1, 600, 150, Fx.Pop));
        sb.Children.Add(Fx.A(tx, "ScaleX", 0, 1, 520, 420, Fx.Pop));
        sb.Children.Add(Fx.A(tx, "ScaleY", 0, 1, 520, 420, Fx.Pop));
        sb.Children.Add(Fx.A(tx, "Rotation", -45, 0, 520, 420, Fx.Out));
        sb.Children.Add(Fx.A(ring, "Opacity", 0.8, 0, 1100, 500));
        sb.Children.Add(Fx.A(rx, "ScaleX", 1, 1.7, 1100, 500, Fx.Out));
        sb.Children.Add(Fx.A(rx, "ScaleY", 1, 1.7, 1100, 500, Fx.Out));
        badge.Loaded += (_, _) => sb.Begin();
        s.Children.Add(badge);

        items.Add(Title("You're all set", 36)); s.Children.Add(items[^1]);

        items.Add(Sub("Here is what DataLens will look at:")); s.Children.Add(items[^1]);
        var summary = Ui.V(10);
        // Goes true if at least one feature is on, which picks the hint below.
        bool any = false;
        foreach (var f in Features.All)
        {
            bool on = Features.Get(_p, f.Key);
            any |= on;
            summary.Children.Add(Ui.H(12,
                Ui.Icon(on ? G.Check : G.Cancel, 15, on ? T.Green : T.Slate),
                Ui.Text(f.Title, 15, on, on ? null : T.W(0.45)),
                Ui.Dim(on ? "on" : "off", 12)));
            ((FrameworkElement)((StackPanel)summary.Children[^1]).Children[1]).VerticalAlignment = VerticalAlignment.Center;
        }
        var box = new Border
        {
            CornerRadius = new CornerRadius(16), Background = T.W(0.05), BorderBrush = T.W(0.09), BorderThickness = new Thickness(1),
            Padding = new Thickness(26, 18, 26, 18), Child = summary, HorizontalAlignment = HorizontalAlignment.Center,
        };
        items.Add(box); s.Children.Add(box);

        // With every feature off, the hint says nothing will be read yet instead of pointing to
        // Settings.
        var hint = Ui.Dim(any
            ? "Change any of this later in Settings → What DataLens looks at."
            : "Everything is off, so DataLens will not read anything yet. Switch things on any time in Settings.",
            12, TextWrapping.Wrap);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.TextAlignment = TextAlignment.Center;
        items.Add(hint); s.Children.Add(hint);

        return (s, items);
    }
}
