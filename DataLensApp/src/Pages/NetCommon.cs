/*
 * Turns network usage data into pieces for the usage pages: chart columns from a time series, a
 * clickable row for one app, and a list of short insight sentences. The helpers keep no state and
 * work only from their arguments. Date formats and wording change with the Bucket: Month and Day
 * get their own formats, and any other bucket is treated as hourly.
 */
using DataLens.App.Kit;
using DataLens.Core.Data;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DataLens.App.Pages;

/// <summary>Helpers shared by the usage pages.</summary>
internal static class NetCommon
{
    public static List<Column> ToColumns(List<SeriesPoint> s, Bucket b)
    {
        // The axis format is the long form for a column and the label is the short one, e.g. Day
        // gives "ddd d MMM" on the axis and "d MMM" under the bar.
        string axis = b == Bucket.Month ? "MMM yyyy" : b == Bucket.Day ? "ddd d MMM" : "ddd d MMM, HH:mm";
        string label = b == Bucket.Month ? "MMM" : b == Bucket.Day ? "d MMM" : "HH:mm";
        // Each point becomes one column in input order, with the download segment before the
        // upload segment.
        return s.Select(p => new Column(p.Date, new List<Seg> {
            new(T.Down, p.Down, "↓ Download"), new(T.Up, p.Up, "↑ Upload") }, axis, label)).ToList();
    }

    /// <summary>
    /// The index i picks both the colour (T.At) and the letter badge, so the same i should be used
    /// for the same app across a list. The bar fills Total / max, with max floored at 1 to avoid
    /// dividing by zero: Total 50 and max 200 give a quarter-full bar.
    /// </summary>
    public static UIElement AppRow(AppUsage a, int i, double max, Action? click = null)
    {
        var total = Ui.Text(Fmt.Bytes(a.Total), 13, true);
        total.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
        var head = Ui.Cols(8, [1, 0], Ui.Text(a.Name, 13, true), total);
        // The total column is sized to its content, so the name takes the remaining width.
        head.ColumnDefinitions[1].Width = GridLength.Auto;
        var row = Ui.V(4, head,
            Ui.Bar(a.Total / Math.Max(max, 1), T.At(i), 5),
            Ui.H(10,
                Ui.Text("↓ " + Fmt.Bytes(a.Down), 11, false, T.B(T.Cyan)),
                Ui.Text("↑ " + Fmt.Bytes(a.Up), 11, false, T.B(T.LightBlue))));
        var outer = Ui.Cols(12, [0, 1], Ui.Letter(a.Name, i, 26), row);
        outer.ColumnDefinitions[0].Width = GridLength.Auto;
        ((FrameworkElement)outer.Children[0]).VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        // Tap and hover handlers are attached only when a click action is given, so rows without
        // one stay inert.
        if (click is not null)
        {
            outer.Tapped += (_, _) => click();
            outer.PointerEntered += (_, _) => outer.Opacity = 0.85;
            outer.PointerExited += (_, _) => outer.Opacity = 1;
        }
        return outer;
    }

    /// <summary>
    /// Entries are added in a fixed order: lead app, peak bucket, upload/download ratio, change
    /// from the previous period, busiest heat cell. Each is added only when its data exists. An
    /// empty list comes back when down + up is zero or less.
    /// </summary>
    public static List<(string Icon, string Text, Windows.UI.Color Color)> Insights(
        List<AppUsage> apps, List<SeriesPoint> series, List<HeatCell> heat, Bucket b,
        double down, double up, double prev, Period period)
    {
        var l = new List<(string, string, Windows.UI.Color)>();
        double total = down + up;
        if (total <= 0) return l;

        if (apps.Count > 0)
        {
            var first = apps[0];
            // The first app in the list is reported, and its share is taken against the sum of all
            // apps, which is floored at 1.
            double share = first.Total / Math.Max(apps.Sum(a => a.Total), 1);
            l.Add((G.Flame, $"{first.Name} used {Fmt.Percent(share)} of your tracked data ({Fmt.Bytes(first.Total)}).", T.Cyan));
        }

        var peak = series.OrderByDescending(s => s.Total).FirstOrDefault();
        if (peak is not null && peak.Total > 0)
            l.Add((G.Calendar, $"Heaviest {(b == Bucket.Month ? "month" : b == Bucket.Day ? "day" : "hour")}: " +
                             $"{peak.Date.ToString(b == Bucket.Month ? "MMMM yyyy" : b == Bucket.Day ? "ddd d MMM" : "h tt, d MMM")} with {Fmt.Bytes(peak.Total)}.", T.Slate));

        if (down > 0)
        {
            // With up 30 and down 100 the ratio is 0.3, so the text says downloads outweigh
            // uploads 3.3×. Flooring the ratio at 0.01 caps this at 100× when nothing was
            // uploaded.
            double ratio = up / down;
            l.Add(ratio > 0.5
                ? (G.Up, $"You upload a lot: {Fmt.Percent(ratio)} as much as you download. Cloud backups or video calls?", T.LightBlue)
                : (G.Down, $"Downloads outweigh uploads {1 / Math.Max(ratio, .01):F1}×.", T.Cyan));
        }

        if (prev > 0 && period != Period.All)
        {
            // The change is relative to the previous total: 120 now against 100 before gives 0.2,
            // shown as "Up 20%" in red. A drop is shown in green. This is skipped for Period.All.
            double delta = (total - prev) / prev;
            l.Add((G.Refresh, $"{(delta >= 0 ? "Up" : "Down")} {Fmt.Percent(Math.Abs(delta))} compared with the previous {period.Title().ToLowerInvariant()}.",
                   delta >= 0 ? T.Red : T.Green));
        }

        var busiest = heat.OrderByDescending(h => h.Bytes).FirstOrDefault();
        if (busiest is not null && busiest.Bytes > 0)
        {
            // Weekday is used as an index here, with 0 meaning Monday, so it must be in the range
            // 0 to 6.
            string[] days = { "Mondays", "Tuesdays", "Wednesdays", "Thursdays", "Fridays", "Saturdays", "Sundays" };
            l.Add((G.Clock, $"You are busiest on {days[busiest.Weekday]} around {busiest.Hour:00}:00.", T.Blue));
        }
        return l;
    }
}
