/*
 * Shows usage history in two parts: a date-range filter over a stacked bar chart of daily usage
 * per network, and a single-day view with an hour-by-hour timeline, an hourly chart and top apps.
 * The static fields hold the chosen range and day. Every control writes to them and then calls
 * Rebuild, and Render builds all the content from those fields. Colours come from each network's
 * position in db.Networks(), so the same SSID has the same colour in the legend, the bars and the
 * timeline.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DataLens.App.Kit; using DataLens.Core.Data;

namespace DataLens.App.Pages;

public sealed class HistoryPage : PageBase
{
    static DateTime _from = DateTime.Now.Date.AddDays(-29);     // Shared: kept while you scroll, gone at restart
    static DateTime _to = DateTime.Now.Date; static DateTime _day = DateTime.Now.Date;
    /// <summary>
    /// Index into Ranges, where -1 means dates picked by hand. The default of 1 ("30 days") matches
    /// the _from default of today minus 29.
    /// </summary>
    static int _range = 1;
    static readonly string[] Ranges = { "7 days", "30 days", "60 days", "All" };

    protected override void Render()
    {
        var db = S.Db;
        var nets = db.Networks();
        var palette = new Dictionary<string, Windows.UI.Color>();
        // Any SSID that db.Networks() doesn't return falls back to Slate in Col.
        for (int i = 0; i < nets.Count; i++) palette[nets[i].Ssid] = T.Net(i);
        Windows.UI.Color Col(string s) => palette.GetValueOrDefault(s, T.Slate);

        // ---- Range: quick picks or pick the dates yourself. You can go back as far as the data goes ----
        void PickRange(int i)
        {
            _range = i; _to = DateTime.Now.Date;
            // Both ends count, so "7 days" is today minus 6. Picked on a Wednesday, that gives
            // last Thursday through today, seven days. "All" starts at the first tracked date, or
            // falls back to 30 days when TrackedRange gives null.
            _from = i switch
            {
                0 => _to.AddDays(-6), 1 => _to.AddDays(-29), 2 => _to.AddDays(-59),
                _ => db.TrackedRange() is { } tr ? tr.Item1.Date : _to.AddDays(-29)
            };
            Rebuild();
        }
        var from = new CalendarDatePicker { Date = _from, MinWidth = 130 };
        var to = new CalendarDatePicker { Date = _to, MinWidth = 130 };
        // Only rebuilds when the picked date really differs, and clears the quick pick so none of
        // the segments is chosen.
        from.DateChanged += (s, e) => { if (e.NewDate is { } d && d.Date != _from) { _from = d.Date; _range = -1; Rebuild(); } };
        to.DateChanged += (s, e) => { if (e.NewDate is { } d && d.Date != _to) { _to = d.Date; _range = -1; Rebuild(); } };
        var filter = Ui.Cols(12, [1, 0], Ui.Segmented(Ranges, _range, PickRange), Ui.H(8, Ui.Dim("From", 12),
            from, Ui.Dim("to", 12), to));
        filter.ColumnDefinitions[1].Width = GridLength.Auto;
        Root.Children.Add(Ui.PageHeader("History", "Pick any date to see where you were and what you used", G.History));
        Root.Children.Add(filter);

        // ---- Usage by day, bars stacked by network, click a bar for that day ----
        var rows = db.UsageBySsid(_from, _to.AddDays(1), Bucket.Day);
        var days = rows.GroupBy(r => r.Date).OrderBy(g => g.Key).ToList();
        var cols = new List<Column>();
        // Walks every day from _from to _to so that days with no rows still get an empty column.
        // If _from is after _to, the chart gets no columns.
        for (var d = _from; d <= _to; d = d.AddDays(1))
        {
            // Matching needs each row's Date to be a bare date at midnight, like d.
            var g = days.FirstOrDefault(x => x.Key == d);
            cols.Add(new Column(d, g?.OrderBy(r => r.Ssid).Select(r => new Seg(Col(r.Ssid), r.Total, r.Ssid)).ToList() ?? new(),
                "ddd d MMM yyyy", "d MMM"));
        }
        var chart = new BarChart(250) { Clicked = c => { _day = c.Date; Rebuild(); } };
        chart.Set(cols);
        var total = rows.Sum(r => r.Total);
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // Only the first eight networks in row order get a legend entry. The bars still show every
        // network.
        foreach (var id in rows.Select(r => r.Ssid).Distinct().Take(8))
            legend.Children.Add(Ui.H(6, Ui.Icon("\uE91F", 8, Col(id)), Ui.Dim(id, 11)));
        Root.Children.Add(Ui.Card(Ui.V(10, Ui.Section("Usage by day and network", G.Sum,
            $"{_from:d MMM yyyy} – {_to:d MMM yyyy} · {total.Bytes()} total · click a bar to open that day"),
            legend, chart)));

        // ---- One whole day: every hour, and which network it belongs to and when ----
        var dayRows = db.UsageBySsid(_day, _day.AddDays(1), Bucket.Hour);
        var dayTotal = dayRows.Sum(r => r.Total);
        var dayPick = new CalendarDatePicker { Date = _day };
        dayPick.DateChanged += (s, e) => { if (e.NewDate is { } d && d.Date != _day) { _day = d.Date; Rebuild(); } };
        var back = Ui.Glow("", T.Cyan, () => { _day = _day.AddDays(-1); Rebuild(); }, glyph: G.Left);
        // Forward stops at today, but back has no lower limit.
        var fwd = Ui.Glow("", T.Cyan, () => { if (_day < DateTime.Now.Date) { _day = _day.AddDays(1); Rebuild(); } }, glyph: G.Right);
        var heading = Ui.V(1, Ui.Text(_day.ToString("dddd, d MMMM yyyy"), 20, bold: true),
            Ui.Dim($"{dayTotal.Bytes()} used · {dayRows.Select(r => r.Ssid).Distinct().Count()} place(s)"));
        var nav = Ui.H(10, back, heading, fwd);
        heading.VerticalAlignment = VerticalAlignment.Center;
        var navRow = Ui.Cols(10, [1, 0], nav, Ui.H(8, dayPick, Ui.Glow("Today", T.Cyan, () => { _day = DateTime.Now.Date; Rebuild(); })));
        navRow.ColumnDefinitions[1].Width = GridLength.Auto;

        // 24 cells: where you were at each hour
        var timeline = new Grid { ColumnSpacing = 3, Height = 26 };
        // Each hour shows only the network with the largest total. On a tie, the earlier row wins
        // because OrderByDescending keeps order.
        var byHour = dayRows.GroupBy(r => r.Date).ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.Total).First().Ssid);
        for (int h = 0; h < 24; h++)
        {
            timeline.ColumnDefinitions.Add(new ColumnDefinition());
            var t = _day.AddHours(h);
            var ssid = byHour.TryGetValue(t, out var s) ? s : null;
            // Hours without rows get a faint cell, so gaps are visible.
            var cell = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new(5), Background = ssid == null ? T.W(.05) : T.B(Col(ssid)) };
            ToolTipService.SetToolTip(cell, ssid == null ? $"{h:00}:00  no data" : $"{h:00}:00  {ssid}");
            Grid.SetColumn(cell, h); timeline.Children.Add(cell);
        }

        // Hour by hour, so it's obvious which place you were in each one
        var hourly = Enumerable.Range(0, 24).Select(h =>
        {
            var key = _day.AddHours(h);
            // Unlike the timeline, this chart keeps every network in the hour as its own segment.
            var segs = dayRows.Where(r => r.Date == key).Select(r => new Seg(Col(r.Ssid), r.Total, r.Ssid)).ToList();
            return new Column(key, segs, "ddd d MMM, HH:00", "HH:00");
        }).ToList();
        var dayChart = new BarChart(190);
        dayChart.Set(hourly);

        var apps = db.AppsBetween(_day, _day.AddDays(1)).Take(8).ToList();
        // Falls back to 1 when there are no apps, because Max over an empty list would throw.
        var max = apps.Count == 0 ? 1 : apps.Max(a => a.Total);
        Root.Children.Add(Ui.Card(Ui.V(14, navRow,
            Ui.Dim("Where you were"), timeline, dayChart,
            Ui.Text("Top apps that day", 14, bold: true),
            apps.Count == 0 ? Ui.Dim("No usage recorded for this day.") :
                Ui.V(12, apps.Select((a, i) => NetCommon.AppRow(a, i, max)).ToArray()))));
    }
}
