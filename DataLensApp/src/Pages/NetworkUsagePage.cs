/*
 * Builds the data-usage dashboard: Render reads the selected network and period, queries the
 * database for a time series, per-app totals, heat data and byte totals, then appends a header, a
 * picker row, stat tiles, a stacked bar chart, an apps card, a monthly budget card, insights and
 * an hourly heat map to Root. The selection lives in static fields, so it survives page
 * recreation. Chips, the period selector and the cap slider update that state and call Rebuild to
 * render again. Tapping an app row opens ShowApp, which charts that app alone for the same network
 * and period.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DataLens.App.Kit;
using DataLens.Core.Data;
using static DataLens.App.Kit.Ui;

namespace DataLens.App.Pages;

public sealed class NetworkUsagePage : PageBase
{
    /// <summary>
    /// Static, so the chosen period and network are shared by every instance and kept across
    /// rebuilds.
    /// </summary>
    static Period _period = Period.Week;
    static readonly Period[] Periods = { Period.Day, Period.Week, Period.Month, Period.Year, Period.All };
    /// <summary>
    /// Null means all networks.
    /// </summary>
    static string? _ssid;

    protected override void Render()
    {
        var db = S.Db;
        var now = DateTime.Now;
        var networks = db.Networks();
        // A remembered network that no longer appears in the list falls back to all networks, so
        // later queries never filter on a missing SSID.
        if (_ssid != null && networks.All(n => n.Ssid != _ssid)) _ssid = null;

        var series = db.Series(_ssid, _period);
        var apps = db.Apps(_ssid, _period);
        var heat = db.Heat(_ssid, _period);
        var bucket = db.BucketFor(_period, _ssid);
        var (down, up) = db.Totals(_ssid, _period.Start(now));
        double total = down + up;
        // Previous-period comparison uses a window of the same length ending at the period start;
        // for a week starting 7 days ago it covers the 7 days before that. When Start yields null
        // the comparison is zero.
        var (pDown, pUp) = _period.Start(now) is { } ps ? db.Totals(_ssid, ps.AddSeconds(-(now - ps).TotalSeconds), ps) : (0, 0);
        double pTotal = pDown + pUp;
        // Divisor for the daily average. The open-ended case counts days since the first recorded
        // hour, at least 1, so 0.3 days of history still divides by 1.
        double daysWindow = _period switch
        {
            Period.Day => 1, Period.Week => 7, Period.Month => 30, Period.Year => 365,
            _ => Math.Max((now - (db.FirstHour(_ssid) ?? now)).TotalDays, 1)
        };

        Root.Children.Add(PageHeader("Data Usage", "Every network you join, every app that used it", G.Wifi));

        // network selector + period
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        chips.Children.Add(Chip("All Networks", _ssid == null, () => { _ssid = null; Rebuild(); }, G.Overview));
        foreach (var n in networks.Take(8))
        {
            var s = n.Ssid;
            // Each chip's lambda captures its own SSID from this local.
            chips.Children.Add(Chip(s, _ssid == s, () => { _ssid = s; Rebuild(); }, G.Wifi));
        }
        var chipScroll = new ScrollViewer { Content = chips, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Enabled };
        var segment = Segmented(Periods.Select(x => x.Short()).ToList(), Array.IndexOf(Periods, _period), i => { _period = Periods[i]; Rebuild(); });
        var pickerRow = Cols(12, new double[] { 1, 0 }, chipScroll, segment);
        // The period selector sizes to its content while the chip scroller takes the remaining
        // width.
        pickerRow.ColumnDefinitions[1].Width = GridLength.Auto;
        Root.Children.Add(pickerRow);

        // Percent subtitles are replaced by a dash when total is zero, avoiding a division by
        // zero.
        Root.Children.Add(Row(14,
            StatTile.Make("Total", Fmt.Bytes(total), G.Sum, T.Cyan, $"{_period.Title()} · {_ssid ?? "all networks"}"),
            StatTile.Make("Downloaded", Fmt.Bytes(down), G.Down, T.Blue, total > 0 ? $"{Fmt.Percent(down / total)} of total" : "–"),
            StatTile.Make("Uploaded", Fmt.Bytes(up), G.Up, T.LightBlue, total > 0 ? $"{Fmt.Percent(up / total)} of total" : "–"),
            StatTile.Make("Daily average", Fmt.Bytes(total / daysWindow), G.Clock, T.Slate, "per day")));

        // over time
        var bars = new BarChart(250);
        bars.Set(NetCommon.ToColumns(series, bucket));
        var legend = H(14, H(6, Icon("\uE91F", 8, T.Down), Dim("Download")), H(6, Icon("\uE91F", 8, T.Up), Dim("Upload")));
        legend.HorizontalAlignment = HorizontalAlignment.Right;
        Root.Children.Add(Card(V(10, Section("Usage over time", G.Sum, "Hover to inspect · stacked download / upload"),
            legend,
            bars), 18));

        // apps
        double max = apps.Count == 0 ? 1 : apps.Max(a => a.Total);
        // Only the ten largest apps get slices, but the centre shows the sum over all apps; max
        // above falls back to 1 when the list is empty.
        var donut = Rings.Donut(apps.Take(10).Select((a, i) => (T.At(i), a.Total, a.Name)).ToList(), size: 190, thickness: 24,
            center: V(0, Dim("Apps"), Text(Fmt.Bytes(apps.Sum(a => a.Total)), size: 18, bold: true)));
        donut.VerticalAlignment = VerticalAlignment.Top;

        var appsCard = Card(V(14, Section("Which apps used your data", G.Apps, "Tap an app for its own history"),
            apps.Count == 0 ? Dim("No per-app usage in this period.", 12)
                : Cols(22, new double[] { 0, 1 }, donut, V(14, apps.Take(12).Select((a, i) => NetCommon.AppRow(a, i, max, () => ShowApp(a))).ToArray()))));
        // With usage, the card's second child is the donut grid and its first column becomes auto
        // so the donut keeps its natural width; with no apps that child is text and this step is
        // skipped.
        if (appsCard.Child is StackPanel appsStack && appsStack.Children[1] is Grid appsGrid)
            appsGrid.ColumnDefinitions[0].Width = GridLength.Auto;

        // monthly cap
        double cap = S.Prefs.MonthlyCapGB;
        // The budget always covers the calendar month to date, whatever period is selected, but
        // keeps the network filter.
        var monthStart = new DateTime(now.Year, now.Month, 1);
        var (mDown, mUp) = db.Totals(_ssid, monthStart);
        double month = mDown + mUp;
        // Linear projection: on day 11 at noon, 10.5 days have elapsed, so 21 GB used gives 2
        // GB/day, or 60 GB over a 30-day month. The 0.5 floor keeps the first minutes of a month
        // from dividing by near zero.
        double forecast = month / Math.Max(now.Day - 1 + now.TimeOfDay.TotalDays, 0.5) * DateTime.DaysInMonth(now.Year, now.Month);
        // The cap is stored in GB and converted at 1e9 bytes; a cap of zero means none and yields
        // a zero ratio.
        double ratio = cap > 0 ? month / (cap * 1e9) : 0;
        // Red once over the cap, orange above 80 percent.
        var ringColor = ratio > 1 ? T.Red : ratio > 0.8 ? T.Orange : T.Cyan;
        var slider = new Slider { Minimum = 0, Maximum = 1000, StepFrequency = 10, Value = cap, MinWidth = 160 };
        var label = Dim(cap > 0 ? $"Cap {cap:0} GB" : "No cap");
        // Every value change saves the preference and updates the label immediately.
        slider.ValueChanged += (_, e) => { S.Prefs.MonthlyCapGB = e.NewValue; S.Prefs.Save(); label.Text = e.NewValue > 0 ? $"Cap {e.NewValue:0} GB" : "No cap"; };
        // The full rebuild waits until the pointer is released, so dragging does not re-render the
        // page at each step.
        slider.PointerCaptureLost += (_, _) => Rebuild();

        var budgetRing = Rings.Progress(ratio, ringColor, T.Blue, 120, 14,
            Text(cap > 0 ? Fmt.Percent(ratio) : "–", size: 20, bold: true));
        var budgetCard = Card(V(12, Section("Monthly budget", G.Info, _ssid ?? "All networks"),
            H(16, budgetRing, V(4, Text($"{Fmt.Bytes(month)} this month", 15, bold: true),
                Dim(cap > 0 ? (forecast > cap * 1e9 ? $"On track for {Fmt.Bytes(forecast)}, over your cap" : $"On track for {Fmt.Bytes(forecast)}") : $"On track for {Fmt.Bytes(forecast)}", 12, TextWrapping.Wrap))),
            label, slider));

        // insights
        var insights = NetCommon.Insights(apps, series, heat, bucket, down, up, pTotal, _period);
        // The section header is always first, followed by one row per insight or a placeholder
        // when there are none.
        var insightsView = Card(V(12, new UIElement[] { Section("Insights", G.Info) }.Concat(
            insights.Count == 0
                ? new UIElement[] { Dim("Insights appear once there is some usage.", 12) }
                : insights.Select(i => (UIElement)H(10, Icon(i.Icon, 14, i.Color), Text(i.Text, 12, wrap: TextWrapping.Wrap))).ToArray()).ToArray()));

        // Apps take two thirds of the width; budget and insights stack in the remaining third.
        Root.Children.Add(Cols(16, new double[] { 2, 1 }, appsCard, V(16, budgetCard, insightsView)));

        Root.Children.Add(Card(V(12, Section("When you use data", G.Clock, "Busiest hours of the week (last 4+ weeks)"), Heat.Build(heat))));
    }

    /// <summary>
    /// Uses the page's current network and period, so the dialog matches the dashboard the row was
    /// tapped on.
    /// </summary>
    async Task ShowApp(AppUsage a)
    {
        var series = S.Db.AppSeries(a.Name, _ssid, _period);
        var bucket = S.Db.BucketFor(_period, _ssid);
        var chart = new BarChart(200) { MinWidth = 420 };
        chart.Set(NetCommon.ToColumns(series, bucket));
        await Info(a.Name, V(10,
            Text($"{Fmt.Bytes(a.Total)} in {_period.Title()} · ↓ {Fmt.Bytes(a.Down)}  ↑ {Fmt.Bytes(a.Up)}"),
            chart));
    }
}
