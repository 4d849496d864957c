/*
 * Renders the SSD Health page from the shared drive store: a score ring for the chosen drive, an
 * optional administrator prompt, a readings table and the factors behind the score. Wire and
 * Unwire attach and detach the store's Changed handler. Each change rebuilds the page by running
 * Render again, and Render itself starts the one-time load, so the first visit shows a loading
 * card until the store reports back.
 */
using DataLens.App.Kit;
using DataLens.Core.Data;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static DataLens.App.Kit.Ui;

namespace DataLens.App.Pages;

/// <summary>SSD Health: a score per physical drive, what it is made of, and the drive's own readings.</summary>
public sealed class SsdPage : PageBase
{
    protected override void Wire()
    {
        base.Wire();
        S.Ssd.Changed += OnSsd;
    }

    protected override void Unwire()
    {
        base.Unwire();
        S.Ssd.Changed -= OnSsd;
    }

    void OnSsd() => S.RunOnUi(Rebuild);

    protected override void Render()
    {
        var ssd = S.Ssd;
        // Drives don't change while the app runs, so they are read once.
        if (!ssd.Loaded && !ssd.Loading) _ = ssd.LoadAsync();
        Root.Children.Add(PageHeader("SSD Health", "How worn, hot and healthy each of your drives is", G.Ssd));

        if (!ssd.Loaded)
        {
            Root.Children.Add(LoadingCard.Make("Checking your drives", G.Ssd,
                "Windows reports on each physical drive through PowerShell, which takes a few seconds. Nothing is written to the drives.",
                ["Listing your physical drives", "Reading Windows' reliability counters", "Reading each drive's own health log", "Working out a score"]));
            return;
        }
        if (ssd.Disks.Count == 0)
        {
            Root.Children.Add(Card(Dim("Windows did not report any drives.", 13)));
            return;
        }
        // The selector appears only with two or more drives. The stored index is clamped, so a
        // Selected value past the end still highlights a valid tab, and picking a tab stores the
        // index and rebuilds the page.
        if (ssd.Disks.Count > 1)
            Root.Children.Add(Segmented(ssd.Disks.Select(x => x.Name).ToList(), Math.Clamp(ssd.Selected, 0, ssd.Disks.Count - 1),
                i => { ssd.Selected = i; Rebuild(); }));

        var d = ssd.Current!;
        var h = ssd.Score(d);
        // A limited score is always slate. Otherwise 80 and up is green, 50 to 79 yellow and below
        // 50 red, so a score of 65 draws a yellow ring and pill.
        var c = h.Limited ? T.Slate : h.Score >= 80 ? T.Green : h.Score >= 50 ? T.Yellow : T.Red;
        // With a limited score the ring stays empty and shows a dash instead of a number.
        var ring = Rings.Progress(h.Limited ? 0 : h.Score / 100.0, c, T.Cyan, 150, 16,
            Text(h.Limited ? "–" : $"{h.Score}", 34, bold: true));
        // Index 1 of this stack is the pill, which is then aligned left so it keeps its own width
        // instead of stretching across the column.
        var about = V(6, Text(d.Name, 20, bold: true), Pill(h.Label, c, 12), Dim($"{d.BusType} · {d.MediaType} · {Fmt.Bytes(d.Size)}", 12));
        ((FrameworkElement)about.Children[1]).HorizontalAlignment = HorizontalAlignment.Left;
        about.VerticalAlignment = VerticalAlignment.Center;
        var hero = Cols(24, [0, 1], ring, about);
        // The ring's column is switched to Auto so it takes the ring's own width and the text
        // column gets the rest.
        hero.ColumnDefinitions[0].Width = GridLength.Auto;
        Root.Children.Add(Card(hero, 20, c));

        // The prompt shows only when the drive needs elevated rights for its details and the app
        // is not already running elevated.
        if (d.DetailsNeedAdmin && !S.IsAdmin)
        {
            var admin = Cols(12, [0, 1, 0], Icon(G.Key, 16, T.Orange),
                Dim("Wear and temperature for this drive need administrator rights: only then can DataLens read the drive's own health log.", 12, TextWrapping.Wrap),
                Glow("Run as administrator", T.Orange, () => S.RestartAsAdmin(), G.Key));
            admin.ColumnDefinitions[0].Width = admin.ColumnDefinitions[2].Width = GridLength.Auto;
            Root.Children.Add(Card(admin, 14, T.Orange));
        }

        var s = d.Smart;
        var readings = V(10, Section("Readings", G.Info, d.Smart?.Source ?? "As reported by Windows"));
        // Every missing value prints as "not reported" instead of being left out, so each drive
        // shows the same rows; a drive with no letters prints "none".
        foreach (var (name, value) in new[]
        {
            ("Bus", d.BusType), ("Media", d.MediaType), ("Size", Fmt.Bytes(d.Size)),
            ("Drive letters", d.Letters.Length > 0 ? d.Letters : "none"),
            ("Wear", d.Wear is { } w ? $"{w:F0}% of rated endurance used" : "not reported"),
            ("Temperature", d.Temp is { } t ? $"{t:F0} °C" : "not reported"),
            ("Power-on hours", d.Hours is { } hr ? $"{hr:N0} h" : "not reported"),
            ("Spare capacity", s?.AvailableSparePercent is { } sp ? $"{sp}%" : "not reported"),
            ("Data written", s?.BytesWritten is { } bw ? Fmt.Bytes(bw) : "not reported"),
        })
        {
            var row = Cols(10, [1, 0], Dim(name, 12), Text(value, 12, semi: true));
            row.ColumnDefinitions[1].Width = GridLength.Auto;
            readings.Children.Add(row);
        }

        var factors = V(12, Section("What the score is made of", G.Check, "Starts at 100 and loses points for each problem"));
        foreach (var f in h.Factors)
        {
            // Levels other than good, warn and bad fall back to an info glyph in slate.
            var (glyph, color) = f.Level switch
            {
                "good" => (G.Check, T.Green),
                "warn" => (G.Warn, T.Yellow),
                "bad" => (G.Warn, T.Red),
                _ => (G.Info, T.Slate),
            };
            var row = Cols(10, [0, 1], Icon(glyph, 14, color), V(2, Text(f.Title, 13, semi: true), Dim(f.Detail, 11, TextWrapping.Wrap)));
            row.ColumnDefinitions[0].Width = GridLength.Auto;
            factors.Children.Add(row);
        }

        Root.Children.Add(Cols(16, [1, 1], Card(readings, 18), Card(factors, 18)));
    }
}
