/*
 * Builds the app's visual language and the widgets made from it. T holds colors, palettes, fonts
 * and brush helpers. G maps names and category keys to icon-font codepoint strings. Ui composes
 * new XAML elements from these, for example text, icons, stacks, grids, cards, pills, buttons,
 * progress bars and avatars, all styled on a translucent-white-on-dark scheme. Each Ui method
 * returns a fresh element tree and keeps no state between calls. Any click behavior goes out
 * through the caller's delegate.
 */
using System;
using System.Collections.Generic;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DataLens.App.Kit;

/// <summary>Design tokens — the app's shared color/type language.</summary>
public static class T
{
    /// <summary>
    /// Takes the channels in r, g, b order and moves alpha to the front for Color.FromArgb. Alpha
    /// defaults to fully opaque.
    /// </summary>
    public static Color C(byte r, byte g, byte b, byte a = 255) => Color.FromArgb(a, r, g, b);

    // Electric-blue / white palette.
    public static readonly Color Cyan      = C( 97, 163, 255);  // #61A3FF — electric sky blue (accent)
    public static readonly Color Blue      = C( 71, 133, 245);  // #4785F5 — primary blue
    public static readonly Color Slate     = C(133, 158, 204);  // #859ECC — steel neutral
    public static readonly Color LightBlue = C(184, 209, 250);  // #B8D1FA — soft sky blue
    public static readonly Color Orange    = C(250, 173,  77);  // #FAAD4D
    public static readonly Color Yellow    = C(245, 204,  97);  // #F5CC61
    public static readonly Color Green     = C( 82, 204, 143);  // #52CC8F
    public static readonly Color Red       = C(240, 102, 107);  // #F0666B — error
    public static readonly Color Down      = Cyan;                     // aliases
    public static readonly Color Up        = LightBlue;
    public static readonly Color BgTop     = C( 13,  14,  19);  // solid surface
    public static readonly Color BgBottom  = C( 18,  20,  27);

    /// <summary>Categorical palette — rotates for pies, lists and series.</summary>
    public static readonly Color[] Palette = {
        C( 97, 163, 255), C( 71, 133, 245), C(140, 194, 255), C( 51, 102, 204),
        C(133, 158, 204), C(179, 204, 242), C( 92, 117, 163), C(158, 179, 209),
        C( 61,  77, 117), C(122, 138, 168), C(245, 204,  97), C( 82, 204, 143),
        C(250, 173,  77), C(240, 102, 107),
    };

    /// <summary>Network series palette — blue-led with a cool support hue.</summary>
    public static readonly Color[] Nets = {
        C( 97, 163, 255), C( 64, 210, 190), C(250, 173,  77), C(184, 150, 245),
        C(245, 204,  97), C(240, 120, 150), C(133, 158, 204), C(120, 200, 120),
    };

    /// <summary>
    /// The comma-separated family list acts as a fallback chain. The second face is used where the
    /// first is not installed.
    /// </summary>
    public static readonly FontFamily Rounded = new("Segoe UI Variable Display, Segoe UI");
    public static readonly FontFamily Icons   = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static SolidColorBrush B(Color c) => new(c);
    /// <summary>
    /// Builds white at the given opacity, which is expected in 0 to 1. The byte cast truncates, so
    /// 0.9 gives 229.5, stored as alpha 229.
    /// </summary>
    public static SolidColorBrush W(double alpha) => new(Color.FromArgb((byte)(alpha * 255), 255, 255, 255));
    /// <summary>
    /// Index wraps around the palette, so series never run out of colors. With 14 entries, i = 15
    /// picks entry 1. i must be non-negative, because a negative remainder would index below zero.
    /// </summary>
    public static Color At(int i) => Palette[i % Palette.Length];
    /// <summary>
    /// Same wrap-around as At, over the 8-entry network palette. For example, i = 9 gives entry 1.
    /// </summary>
    public static Color Net(int i) => Nets[i % Nets.Length];

    /// <summary>
    /// Keeps the RGB of c and replaces only its alpha, using the same truncating 0 to 1 scaling as
    /// W. For example, 0.16 gives 40.
    /// </summary>
    public static Color Alpha(Color c, double a) => Color.FromArgb((byte)(a * 255), c.R, c.G, c.B);

    /// <summary>
    /// The shared accent fill: sky blue fading into primary blue along the diagonal.
    /// </summary>
    public static LinearGradientBrush Accent() => Grad(Cyan, Blue);

    /// <summary>
    /// Start (0,0) and end (1,1) are relative to the element's bounds, so the blend runs from
    /// top-left to bottom-right whatever the element's size.
    /// </summary>
    public static LinearGradientBrush Grad(Color a, Color b) => new()
    {
        StartPoint = new Windows.Foundation.Point(0, 0),
        EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops =
        {
            new GradientStop { Color = a, Offset = 0 },
            new GradientStop { Color = b, Offset = 1 },
        },
    };
}

/// <summary>Segoe Fluent Icons glyph codepoints.</summary>
public static class G
{
    public const string Overview = "\uE80F";
    public const string Wifi     = "\uE701";
    public const string History  = "\uE787";
    public const string Live     = "\uE9D9";
    public const string Storage  = "\uEDA2";
    public const string Apps     = "\uE71D";
    public const string Cleanup  = "\uE945";
    public const string Ssd      = "\uEB51";
    public const string Settings = "\uE713";
    public const string Down     = "\uE896";
    public const string Up       = "\uE898";
    public const string Sum      = "\uE9D2";
    public const string Clock    = "\uE121";
    public const string Sun      = "\uE706";
    public const string Calendar = "\uE787";
    public const string Key      = "\uE192";
    public const string Folder   = "\uE8B7";
    public const string Doc      = "\uE8A5";
    public const string Desktop  = "\uE7F4";
    public const string Video    = "\uE714";
    public const string Music    = "\uE8D6";
    public const string Photo    = "\uE91B";
    public const string Code     = "\uE943";
    public const string Cloud    = "\uE753";
    public const string Trash    = "\uE74D";
    public const string Wrench   = "\uE90F";
    public const string Globe    = "\uE774";
    public const string Box      = "\uE7B8";
    public const string Hammer   = "\uE90F";
    public const string Check    = "\uE73E";
    public const string Info     = "\uE946";
    public const string Warn     = "\uE7BA";
    public const string Left     = "\uE76B";
    public const string Right    = "\uE76C";
    public const string Refresh  = "\uE72C";
    public const string Flame    = "\uE945";
    public const string Leaf     = "\uE945";
    public const string Phone    = "\uE8EA";
    public const string Gear     = "\uE713";
    public const string Search   = "\uE721";
    public const string Cancel   = "\uE711";
    public const string Link     = "\uE71B";

    /// <summary>Mini-app card glyph.</summary>
    public const string Heart    = "\uEB51";

    /// <summary>Category badge → glyph.</summary>
    public static string ForCategory(string icon) => icon switch
    {
        "apps"    => Apps,
        "doc"     => Doc,
        "desktop" => Desktop,
        "download"=> Down,
        "film"    => Video,
        "music"   => Music,
        "photo"   => Photo,
        "hammer"  => Hammer,
        "clock"   => Clock,
        "drive"   => Storage,
        "cloud"   => Cloud,
        "wrench"  => Wrench,
        "globe"   => Globe,
        "box"     => Box,
        "code"    => Code,
        "trash"   => Trash,
        "gear"    => Settings,
        "leaf"    => Leaf,
        "phone"   => Phone,
        "cube"    => Box,
        _         => Folder,
    };
}

/// <summary>XAML widget factories.</summary>
public static class Ui
{
    /// <summary>
    /// Builds the base text block that the other factories reuse. When no brush is given, bold or
    /// semi text gets 0.95 white and regular text gets 0.9. Bold takes precedence over semi.
    /// Ellipsis trimming is applied only in NoWrap mode, since wrapped text flows onto more lines
    /// instead. maxLines 0 leaves the line count unlimited.
    /// </summary>
    public static TextBlock Text(string s, double size = 13, bool bold = false,
        Brush? fg = null, bool semi = false, double opacity = 1,
        TextWrapping wrap = TextWrapping.NoWrap, int maxLines = 0) =>
        new()
        {
            Text = s, FontSize = size, FontFamily = T.Rounded, MaxLines = maxLines,
            Foreground = fg ?? T.W(bold || semi ? 0.95 : 0.9),
            TextWrapping = wrap,
            Opacity = opacity,
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.Bold
                : semi ? Microsoft.UI.Text.FontWeights.SemiBold
                : Microsoft.UI.Text.FontWeights.Normal,
            TextTrimming = wrap == TextWrapping.NoWrap
                ? TextTrimming.CharacterEllipsis : TextTrimming.None,
        };

    /// <summary>
    /// Secondary text: the same as Text but at 55% white, and never bold.
    /// </summary>
    public static TextBlock Dim(string s, double size = 12, TextWrapping wrap = TextWrapping.NoWrap) =>
        Text(s, size, fg: T.W(0.55), wrap: wrap);

    /// <summary>
    /// Glyph is drawn with the icon font stack. The color defaults to opaque white when none is
    /// given.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 14, Color? color = null) =>
        new()
        {
            Glyph = glyph,
            FontFamily = T.Icons,
            FontSize = size,
            Foreground = T.B(color ?? Microsoft.UI.Colors.White),
        };

    /// <summary>
    /// Vertical stack; children appear in argument order, top to bottom.
    /// </summary>
    public static StackPanel V(double spacing, params UIElement[] kids)
    {
        var s = new StackPanel { Spacing = spacing };
        foreach (var k in kids) s.Children.Add(k);
        return s;
    }

    /// <summary>
    /// Horizontal stack; children appear in argument order, left to right.
    /// </summary>
    public static StackPanel H(double spacing, params UIElement[] kids)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var k in kids) s.Children.Add(k);
        return s;
    }

    /// <summary>Equal-width columns separated by <paramref name="gap"/>.</summary>
    public static Grid Row(double gap, params UIElement[] kids)
    {
        // Every child gets a one-star column, so the width left after the gaps is split evenly.
        // With three kids and a gap of 12, each gets a third of (width − 24).
        var g = new Grid { ColumnSpacing = gap };
        for (var i = 0; i < kids.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The cast requires each kid to be a FrameworkElement. A bare UIElement would throw
            // here.
            Grid.SetColumn((FrameworkElement)kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    /// <summary>Columns with explicit star weights.</summary>
    public static Grid Cols(double gap, double[] stars, params UIElement[] kids)
    {
        // stars must have at least as many entries as kids; extra weights are ignored. For
        // example, {2, 1} gives the first child two thirds and the second one third of the space
        // after the gap.
        var g = new Grid { ColumnSpacing = gap };
        for (var i = 0; i < kids.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(stars[i], GridUnitType.Star) });
            Grid.SetColumn((FrameworkElement)kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    /// <summary>
    /// With an accent, the card gets a diagonal tint from 16% to 3% of that color. Without one, it
    /// gets a flat 4.5% white wash. Both share the same faint white hairline border.
    /// </summary>
    public static Border Card(UIElement content, double pad = 18, Color? accent = null) =>
        new()
        {
            Child = content,
            Padding = new Thickness(pad),
            CornerRadius = new CornerRadius(22),
            Background = accent is { } t ? T.Grad(T.Alpha(t, 0.16), T.Alpha(t, 0.03)) : T.W(0.045),
            BorderBrush = T.W(0.09),
            BorderThickness = new Thickness(1),
        };

    /// <summary>Rounded icon plate in the given colour.</summary>
    public static Border IconBox(string glyph, Color c, double size = 34) =>
        new()
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.3),
            Background = T.B(T.Alpha(c, 0.22)),
            Child = Icon(glyph, size * 0.44, c),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

    /// <summary>Status / category pill.</summary>
    public static Border Pill(string text, Color c, double size = 11) =>
        new()
        {
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(20),
            Background = T.B(T.Alpha(c, 0.18)),
            BorderBrush = T.B(T.Alpha(c, 0.25)),
            BorderThickness = new Thickness(1),
            Child = Text(text, size, fg: T.B(c), semi: true),
            HorizontalAlignment = HorizontalAlignment.Right,
        };

    /// <summary>Section header: icon · title · optional trailing control.</summary>
    public static UIElement Section(string title, string glyph,
        string? subtitle = null, UIElement? trailing = null)
    {
        // An empty Border takes the subtitle's place when none is given, so the stack always has
        // two children.
        var left = H(10, Icon(glyph, 15, T.Cyan),
            V(1, Text(title, 15, bold: true), subtitle is null ? new Border() : Dim(subtitle, 11)));
        var grid = new Grid();
        // The first column keeps the default one-star width and takes all free space. This pushes
        // the trailing control, placed in the auto-sized second column, to the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        // The trailing control must be a FrameworkElement for the column assignment cast to
        // succeed.
        if (trailing is not null) { Grid.SetColumn((FrameworkElement)trailing, 1); grid.Children.Add(trailing); }
        return grid;
    }

    /// <summary>Small glowing action pill.</summary>
    public static Button Glow(string text, Color c, Action click, string? glyph = null)
    {
        // Without a glyph, the content is the label alone. With one, the icon is placed 7 px
        // before the label, both in the accent color.
        UIElement content = glyph is null
            ? Text(text, 12, bold: true, fg: T.B(c))
            : H(7, Icon(glyph, 12, c), Text(text, 12, bold: true, fg: T.B(c)));
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(14, 7, 14, 7),
            CornerRadius = new CornerRadius(20),
            Background = T.B(T.Alpha(c, 0.16)),
            BorderBrush = T.B(T.Alpha(c, 0.45)),
            BorderThickness = new Thickness(1),
        };
        // These keys override the button's theme brushes for hover and press in this button's own
        // resources only. The hover and pressed states then deepen the same accent (28% and 36%
        // fill, 70% border) instead of switching to the default theme colors.
        b.Resources["ButtonBackgroundPointerOver"] = T.B(T.Alpha(c, 0.28));
        b.Resources["ButtonBackgroundPressed"] = T.B(T.Alpha(c, 0.36));
        b.Resources["ButtonBorderBrushPointerOver"] = T.B(T.Alpha(c, 0.7));
        b.Resources["ButtonBorderBrushPressed"] = T.B(T.Alpha(c, 0.7));
        // The handler ignores the sender and event arguments and just runs the caller's action.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Compact segmented switch.</summary>
    public static Border Segmented(IReadOnlyList<string> labels, int selected, Action<int> changed)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (var i = 0; i < labels.Count; i++)
        {
            // Copies the loop counter so that each handler captures its own index. A captured i
            // would be shared, and every button would report labels.Count.
            var idx = i;
            // The highlight is fixed at build time. A click only reports the index through
            // changed. If selected matches no index, no button is highlighted.
            var on = i == selected;
            var b = new Button
            {
                Content = Text(labels[i], 12, semi: true,
                    fg: T.B(on ? Microsoft.UI.Colors.White : Color.FromArgb(190, 255, 255, 255))),
                Padding = new Thickness(14, 6, 14, 6),
                CornerRadius = new CornerRadius(16),
                Background = on ? T.B(T.Blue) : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            // The selected button keeps its blue on hover. The others get an 8% white wash.
            b.Resources["ButtonBackgroundPointerOver"] = on ? T.B(T.Blue) : T.W(0.08);
            b.Click += (_, _) => changed(idx);
            bar.Children.Add(b);
        }
        return new Border
        {
            Child = bar,
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(20),
            Background = T.W(0.06),
            BorderBrush = T.W(0.08),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>Rounded selectable chip.</summary>
    public static Border Chip(string text, bool on, Action click, string? glyph = null)
    {
        // Unselected chips use white at alpha 200 for both the text and the icon. Selected chips
        // use solid white on a 90% blue fill.
        var fg = T.B(on ? Microsoft.UI.Colors.White : Color.FromArgb(200, 255, 255, 255));
        UIElement content = glyph is null
            ? Text(text, 12, semi: true, fg: fg)
            : H(6, Icon(glyph, 12,
                on ? Microsoft.UI.Colors.White : Color.FromArgb(200, 255, 255, 255)),
                Text(text, 12, semi: true, fg: fg));
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(13, 7, 13, 7),
            CornerRadius = new CornerRadius(20),
            Background = on ? T.B(T.Alpha(T.Blue, 0.9)) : T.W(0.06),
            BorderBrush = T.W(on ? 0.25 : 0.09),
            BorderThickness = new Thickness(1),
        };
        b.Resources["ButtonBackgroundPointerOver"] = on ? T.B(T.Blue) : T.W(0.10);
        b.Click += (_, _) => click();
        // The button is returned wrapped in a plain Border, so callers get a Border like the other
        // pill-shaped factories.
        return new Border { Child = b };
    }

    /// <summary>Page title block for each pane.</summary>
    public static UIElement PageHeader(string title, string subtitle, string glyph,
        UIElement? trailing = null)
    {
        // Three columns: the auto-sized icon tile, then the title block stretching over the free
        // space, then an optional auto-sized trailing control.
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A 48 px tile with the diagonal accent gradient, holding a 22 px white glyph. Left in
        // column 0 by default.
        var icon = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(14),
            Background = T.Accent(),
            Child = Icon(glyph, 22),
        };
        var labels = V(1, Text(title, 28, bold: true), Dim(subtitle, 13));
        labels.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(labels, 1);

        grid.Children.Add(icon);
        grid.Children.Add(labels);
        // The trailing control is cast to FrameworkElement for both the column assignment and the
        // centering. A plain UIElement would throw.
        if (trailing is not null) { Grid.SetColumn((FrameworkElement)trailing, 2); ((FrameworkElement)trailing).VerticalAlignment = VerticalAlignment.Center; grid.Children.Add(trailing); }
        return grid;
    }

    /// <summary>A 0–1 progress pill whose filled fraction is driven by layout.</summary>
    public static Border Bar(double fraction, Color c, double height = 5)
    {
        // Two layers share one grid cell. The dim full-width track is added first, so the colored
        // fill, added second, draws on top of it.
        var track = new Grid { Height = height };
        var fill = new Border { CornerRadius = new CornerRadius(height / 2), Background = T.B(c), HorizontalAlignment = HorizontalAlignment.Left };
        // Fill width is recomputed whenever the track resizes, from the fraction captured at
        // creation and clamped to 0 to 1. A 200 px track with fraction 0.37 gets a 74 px fill. An
        // out-of-range fraction such as 1.4 simply fills the track.
        track.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * Math.Clamp(fraction, 0, 1));
        track.Children.Add(new Border { CornerRadius = new CornerRadius(height / 2), Background = T.W(0.08) });
        track.Children.Add(fill);
        return new Border { Child = track };
    }

    /// <summary>Rounded initial-letter avatar for a process / package.</summary>
    public static UIElement Letter(string name, int i, double size = 26)
    {
        // The avatar color comes from the wrapping palette index, so the same i always gives the
        // same hue.
        var c = T.At(i);
        // Shows the name's first character in upper case. An empty name falls back to "?".
        var ch = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.3),
            Background = T.B(T.Alpha(c, 0.28)),
            Child = new TextBlock
            {
                Text = ch, FontSize = size * 0.5, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = T.B(c), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }
}
