/*
 * Shows live network throughput. Render builds the page and keeps references to the speed texts,
 * ring hosts, chart, session totals and per-app host in fields. OnLive then rewrites only those
 * controls each time shared state raises LiveChanged. Adapter details, link speed and signal bars
 * are read only in Render, so they change only when the base class rebuilds the page. The per-app
 * list is filled only for elevated or demo sessions; otherwise the card offers a restart and lists
 * recent per-app totals from the database.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using DataLens.App.Kit;
using DataLens.Core.Data;
using DataLens.Platform.Network;

namespace DataLens.App.Pages;

public sealed class LivePage : PageBase
{
    /// <summary>
    /// Created in Render and rewritten in place by OnLive; they stay null until the first Render.
    /// </summary>
    TextBlock _dn = null!, _up = null!, _peakD = null!, _peakU = null!, _sd = null!, _su = null!;
    Border _talkHost = null!;
    AreaChart _chart = null!;
    Grid _ringD = null!, _ringU = null!;
    Border _ringDHost = null!, _ringUHost = null!;

    protected override void Wire()
    {
        base.Wire();
        // Added next to the base DataChanged handler and removed again in Unwire, so live updates
        // stop while the page is unloaded.
        S.LiveChanged += OnLive;
    }

    protected override void Unwire()
    {
        base.Unwire();
        S.LiveChanged -= OnLive;
    }

    void OnLive()
    {
        var l = S.Live;
        // LiveChanged can arrive before Render has created the controls, and then there is nothing
        // to update.
        if (_dn is null) return;
        _dn.Text = Fmt.Speed(l.Down);
        _up.Text = Fmt.Speed(l.Up);
        _peakD.Text = "peak " + Fmt.Speed(l.PeakDown);
        _peakU.Text = "peak " + Fmt.Speed(l.PeakUp);
        _sd.Text = Fmt.Bytes(l.SessionDown);
        _su.Text = Fmt.Bytes(l.SessionUp);
        // Ring fill is current speed over session peak, with a zero or negative peak drawn as
        // empty; 5 MB/s down against a 20 MB/s peak gives 0.25. Each tick builds a new ring
        // instead of changing the old one.
        _ringDHost.Child = Rings.Progress(l.PeakDown <= 0 ? 0 : l.Down / l.PeakDown, T.Cyan, T.Blue, 104, 12,
            Ui.Icon(G.Down, 22, T.Cyan));
        _ringUHost.Child = Rings.Progress(l.PeakUp <= 0 ? 0 : l.Up / l.PeakUp, T.LightBlue, T.Slate, 104, 12,
            Ui.Icon(G.Up, 22, T.LightBlue));
        // Only the newest 180 history samples are plotted, under the "Last 3 minutes" heading;
        // both series come from the same slice so they stay aligned.
        var h = l.History.TakeLast(180).ToList();
        _chart.Set(h.Select(x => x.Down).ToList(), h.Select(x => x.Up).ToList());
        // Same condition TalkingCard uses to place the host; otherwise _talkHost is never added to
        // the page.
        if (S.IsAdmin || S.Demo) FillTalking();
    }

    void FillTalking()
    {
        if (_talkHost is null) return;
        var list = S.LiveApps();
        // Null and empty mean different things: null is shown as the monitor still starting, an
        // empty list as no traffic.
        if (list is null) { _talkHost.Child = Ui.Dim("Starting the network monitor…"); return; }
        if (list.Count == 0) { _talkHost.Child = Ui.Dim("No app is using the network right now."); return; }
        var g = Ui.V(10);
        // At most six apps are shown, in the order LiveApps returns them.
        for (int i = 0; i < System.Math.Min(list.Count, 6); i++)
        {
            var a = list[i];
            var row = Ui.Cols(8, new[] { 0.0, 1, 0, 0 },
                Ui.Letter(a.Name, i, 22),
                Ui.Text(a.Name, 13, bold: true),
                Ui.Text("↓ " + Fmt.Speed(a.Down), 12, false, T.B(T.Cyan)),
                Ui.Text("↑ " + Fmt.Speed(a.Up), 12, false, T.B(T.LightBlue)));
            // The letter badge column sizes to its content, both speed columns are fixed at 100 so
            // the figures line up across rows, and the name takes the remaining width.
            row.ColumnDefinitions[0].Width = GridLength.Auto;
            row.ColumnDefinitions[2].Width = new GridLength(100);
            row.ColumnDefinitions[3].Width = new GridLength(100);
            g.Children.Add(row);
        }
        _talkHost.Child = g;
    }

    protected override void Render()
    {
        var l = S.Live;
        Root.Children.Add(Ui.PageHeader("Live Network", S.CurrentNetwork, G.Live));

        _dn = Ui.Text(Fmt.Speed(l.Down), 30, true);
        _up = Ui.Text(Fmt.Speed(l.Up), 30, true);
        _peakD = Ui.Dim("peak " + Fmt.Speed(l.PeakDown), 11);
        _peakU = Ui.Dim("peak " + Fmt.Speed(l.PeakUp), 11);
        _ringDHost = new Border();
        _ringUHost = new Border();

        Root.Children.Add(Ui.Row(16,
            Ui.Card(Ui.H(16, _ringDHost, Ui.V(2, Ui.Dim("Download"), _dn, _peakD)),
                pad: 16, accent: T.Cyan),
            Ui.Card(Ui.H(16, _ringUHost, Ui.V(2, Ui.Dim("Upload"), _up, _peakU)),
                pad: 16, accent: T.LightBlue)));

        _chart = new AreaChart(230);
        Root.Children.Add(Ui.Card(Ui.V(8,
            Ui.Section("Last 3 minutes", G.Live), _chart)));

        // connection detail
        var adp = Adapters.Physical().Where(a => a.Status == System.Net.NetworkInformation.OperationalStatus.Up).ToList();
        var rows = new List<UIElement>();
        // With no physical adapter reporting Up, the card shows one placeholder line; a signal
        // line may still follow.
        if (adp.Count == 0) rows.Add(Ui.Dim("No active connection."));
        foreach (var a in adp)
        {
            long sp = 0;
            try
            {
                // Matches a .NET interface to the adapter by Id, with braces trimmed and case
                // ignored. If none matches, First throws, the empty catch leaves sp at 0, and the
                // row reads "Link speed unknown".
                var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .First(n => n.Id.Trim('{', '}').Equals(a.Id, System.StringComparison.OrdinalIgnoreCase));
                sp = nic.Speed; // bits per second
            }
            catch { }
            // Bits per second become whole megabits by integer division, so 866,700,000 shows as
            // 866 Mbps.
            rows.Add(Ui.V(2,
                Ui.Text(a.Name + (a.IsWifi ? " · Wi-Fi" : " · Ethernet"), 13, true),
                Ui.Dim(a.Description ?? "", 11),
                Ui.Dim(sp > 0 ? $"Link speed {sp / 1_000_000:N0} Mbps" : "Link speed unknown", 11)));
        }
        string signal = "";
        try
        {
            // A missing profile or null bar count leaves signal empty and no line is added;
            // exceptions from the call end the same way.
            var prof = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            var lvl = prof?.GetSignalBars();
            if (lvl is not null) signal = $"Signal {lvl} of 5 bars";
        }
        catch { }
        if (signal.Length > 0) rows.Add(Ui.Dim(signal, 11));

        // The section header is put before the adapter rows, and the connection card shares the
        // row equally with the per-app card.
        Root.Children.Add(Ui.Cols(16, new[] { 1.0, 1 },
            Ui.Card(Ui.V(10, new[] { Ui.Section("Connection", G.Wifi, S.CurrentNetwork) }.Concat(rows).ToArray())),
            TalkingCard()));

        // session
        _sd = Ui.Text(Fmt.Bytes(l.SessionDown), 26, true);
        _su = Ui.Text(Fmt.Bytes(l.SessionUp), 26, true);
        Root.Children.Add(Ui.Row(16, StatTileLive("Downloaded this session", _sd, G.Down, T.Cyan),
            StatTileLive("Uploaded this session", _su, G.Up, T.LightBlue)));
        // Fills the empty ring hosts and the chart at once instead of waiting for the next
        // LiveChanged.
        OnLive();
    }

    Border TalkingCard()
    {
        // A new host is made on every Render, so FillTalking always writes into the host of the
        // current layout.
        _talkHost = new Border();
        if (S.IsAdmin || S.Demo)
            return Ui.Card(Ui.V(12,
                Ui.Section("Talking right now", G.Flame, "Apps using the network in the last 10 seconds"),
                _talkHost,
                Ui.Dim("Measured with Windows network events. Speeds are capped so apps never add up to more than your adapters measured.", 10, TextWrapping.Wrap)));

        // not admin: say what we know and offer the restart
        var icon = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
            Background = T.B(T.Alpha(T.Orange, 0.2)), Child = Ui.Icon(G.Key, 18, T.Orange),
            HorizontalAlignment = HorizontalAlignment.Left };
        var body = new System.Collections.Generic.List<UIElement>
        {
            Ui.Section("Talking right now", G.Flame, "Live speed per app"),
            Ui.H(14, icon, Ui.V(4,
                Ui.Text("Needs administrator rights", 14, true),
                Ui.Dim("Windows only lets an elevated app watch which program is using the network right now. DataLens normally runs without administrator rights. You can restart it as administrator for this; Windows asks you to confirm, and DataLens only watches, it changes nothing.", 12, TextWrapping.Wrap))),
            Ui.Glow("Run as administrator", T.Orange, () => S.RestartAsAdmin(), G.Key)
        };
        // show last hour's per-app data instead
        var recent = S.Db.AppsBetween(System.DateTime.Now.AddHours(-1), System.DateTime.Now.AddHours(1)).Take(3).ToList();
        // The query covers one hour back to one hour ahead and keeps the first three results;
        // nothing is added if it returns none.
        if (recent.Count > 0)
        {
            body.Add(Ui.Dim("Without it, here is what used data in the last hour (Windows reports this a few minutes late):", 11, TextWrapping.Wrap));
            body.AddRange(recent.Select(a => (UIElement)Ui.Cols(8, new[] { 1.0, 0 },
                Ui.Text(a.Name, 12, true), Ui.Text(Fmt.Bytes(a.Total), 12, false, T.B(T.Cyan)))));
        }
        return Ui.Card(Ui.V(12, body.ToArray()));
    }

    /// <summary>
    /// Takes a TextBlock the caller keeps, so OnLive can change the value without rebuilding the
    /// tile.
    /// </summary>
    static Border StatTileLive(string title, TextBlock value, string glyph, Windows.UI.Color c)
    {
        // Children[1] is the title text, centred vertically against the 28-pixel icon box.
        var head = Ui.H(10, Ui.IconBox(glyph, c, 28), Ui.Dim(title));
        ((FrameworkElement)head.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        return Ui.Card(Ui.V(8, head, value), pad: 16, accent: c);
    }
}
