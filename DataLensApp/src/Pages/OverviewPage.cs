/*
 * Builds the dashboard from the current state of S. It shows a greeting header, a row of stat
 * tiles, then network cards and storage cards, and each part appears only when its feature is
 * switched on. Wire and Unwire attach the same OnStore handler to the storage and SSD Changed
 * events, and OnStore sends Rebuild through S.RunOnUi. Render adds elements to Root from top to
 * bottom. When network, storage and SSD are all off, a single card pointing to Settings is shown
 * under the header and nothing else follows.
 */
using DataLens.App.Kit;
using DataLens.Core.Data;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DataLens.App.Pages;

/// <summary>The dashboard: a personal overview of network, storage and SSD.</summary>
public sealed class OverviewPage : PageBase
{
    protected override void Wire()
    {
        // The base class wiring runs first, and the storage and SSD events are added on top of it.
        base.Wire();
        S.Storage.Changed += OnStore;
        S.Ssd.Changed += OnStore;
    }

    protected override void Unwire()
    {
        // These detach the same method group that Wire attached, so the page stops rebuilding on
        // store changes once it is unwired.
        base.Unwire();
        S.Storage.Changed -= OnStore;
        S.Ssd.Changed -= OnStore;
    }

    void OnStore() => S.RunOnUi(Rebuild);

    protected override void Render()
    {
        var now = DateTime.Now;
        var db = S.Db;
        bool net = S.NetworkOn, disk = S.StorageOn, ssd = S.SsdOn;

        // Hours 0–11 give morning, 12–17 afternoon, and 18 onward evening.
        string greet = now.Hour < 12 ? "Good morning" : now.Hour < 18 ? "Good afternoon" : "Good evening";
        // An empty Border stands in for the network pill when network is off, so Children[1]
        // always exists for the cast below.
        var head = Ui.Cols(10, [1, 0],
            Ui.V(4, Ui.Text(greet, 32, true), Ui.Dim("Here's what your PC has been up to.", 13)),
            net ? (UIElement)Ui.Pill(S.CurrentNetwork, T.Cyan, 12) : new Border());
        head.ColumnDefinitions[1].Width = GridLength.Auto;
        ((FrameworkElement)head.Children[1]).VerticalAlignment = VerticalAlignment.Top;
        Root.Children.Add(head);

        // Returning here skips the tiles and cards, which would otherwise be an empty row.
        if (!net && !disk && !ssd)
        {
            Root.Children.Add(Ui.Card(Ui.V(12,
                Ui.Text("Everything is switched off", 20, true),
                Ui.Dim("DataLens is not looking at anything on this PC right now. Choose what it may look at, and your numbers will appear here.", 13, wrap: TextWrapping.Wrap),
                Ui.Glow("Choose what DataLens looks at", T.Cyan, () => Go?.Invoke(PageId.Settings), G.Settings)), 22, T.Blue));
            return;
        }

        // The import notice shows only while importing and before the "lastSyncHour" meta value
        // has been written.
        if (net && S.Importing && S.Db.GetMeta("lastSyncHour") is null)
            Root.Children.Add(Ui.Card(Ui.Text("Importing the last 60 days of usage from Windows… this only happens once.", 13), 14, T.Cyan));

        var stats = new List<UIElement>();
        if (net)
        {
            // Totals are taken from midnight today and from the first day of this month, and each
            // tile sums download and upload.
            var today = db.Totals(null, now.Date);
            var month = db.Totals(null, new DateTime(now.Year, now.Month, 1));
            stats.Add(StatTile.Make("Used today", Fmt.Bytes(today.Down + today.Up), G.Sun, T.Cyan, $"↓ {Fmt.Bytes(today.Down)}  ↑ {Fmt.Bytes(today.Up)}"));
            stats.Add(StatTile.Make("This month", Fmt.Bytes(month.Down + month.Up), G.Calendar, T.Slate, "all networks"));
        }
        if (disk)
        {
            var v = S.Storage.Volume;
            // With one volume, the tile turns red above 85% used. With several volumes, the free
            // space is summed and the tile turns red only if any drive is above 90% used. So a
            // single drive at 86% shows red, but the same drive among others stays green.
            stats.Add(S.Storage.Volumes.Count <= 1
                ? StatTile.Make("Free storage", Fmt.Size(v.Free), G.Storage, v.UsedFraction > .85 ? T.Red : T.Green, $"{Fmt.Percent(v.UsedFraction)} of {Fmt.Size(v.Total)} used")
                : StatTile.Make("Free storage", Fmt.Size(S.Storage.Volumes.Sum(x => x.Free)), G.Storage,
                    S.Storage.Volumes.Any(x => x.UsedFraction > .9) ? T.Red : T.Green, $"across {S.Storage.Volumes.Count} drives · {v.Name} {Fmt.Size(v.Free)} free"));
        }
        if (ssd)
        {
            // Score can be null. The value shows "–" when there is no score or it is Limited. The
            // subtitle falls back through the label, then "checking…" while loading, "not
            // available" once loaded, and otherwise a hint to open SSD Health.
            var h = S.Ssd.Score();
            stats.Add(StatTile.Make(S.Ssd.Disks.Count > 1 ? "Drive health" : "SSD health",
                h is null || h.Limited ? "–" : $"{h.Score} / 100", G.Ssd, T.Blue,
                h?.Label ?? (S.Ssd.Loading ? "checking…" : S.Ssd.Loaded ? "not available" : "open SSD Health to check")));
        }
        Root.Children.Add(Ui.Row(14, stats.ToArray()));

        if (net)
        {
            // Shows the week as daily columns next to the five largest entries from Apps for the
            // same week, with the chart card twice as wide.
            var s7 = db.Series(null, Period.Week);
            var top7 = db.Apps(null, Period.Week).Take(5).ToList();
            var spark = new BarChart(190);
            spark.Set(NetCommon.ToColumns(s7, Bucket.Day));
            var left = Ui.Card(Ui.V(10, Ui.Section("Last 7 days", G.Sum, null, Ui.Glow("Details", T.Cyan, () => Go?.Invoke(PageId.Network))), spark), 18);
            var right = Ui.Card(Ui.V(12,
                Ui.Section("Top data users (7 days)", G.Flame),
                top7.Count == 0 ? Ui.Dim("No usage recorded yet.") :
                    Ui.V(10, top7.Select((a, i) =>
                    {
                        // The badge and the total are sized to their content, so the name column
                        // takes the remaining width.
                        var r = Ui.Cols(10, [0, 1, 0], Ui.Letter(a.Name, i, 24), Ui.Text(a.Name, 13, true), Ui.Text(Fmt.Bytes(a.Total), 13, true));
                        r.ColumnDefinitions[0].Width = GridLength.Auto;
                        r.ColumnDefinitions[2].Width = GridLength.Auto;
                        return (UIElement)r;
                    }).ToArray())), 18);
            Root.Children.Add(Ui.Cols(16, [2, 1], left, right));
        }

        if (disk)
        {
            // Shows the five largest categories. When there are none, a message explains whether a
            // scan is running or still needs to be started.
            var cats = S.Storage.Categories.OrderByDescending(c => c.Bytes).Take(5).ToList();
            var left = Ui.Card(Ui.V(12,
                Ui.Section("Storage at a glance", G.Storage, null, Ui.Glow("Open", T.Cyan, () => Go?.Invoke(PageId.Storage))),
                cats.Count == 0 ? Ui.Dim(S.Storage.Scanning ? "Measuring your drive in the background…" : "Open Storage to measure your drive. It is remembered afterwards.") :
                    Ui.V(9, cats.Select(c =>
                    {
                        var r = Ui.Cols(10, [0, 1, 0], Ui.Icon(G.ForCategory(c.Icon), 14, T.Cyan), Ui.Text(c.Name, 12), Ui.Text(Fmt.Size(c.Bytes), 12, true));
                        r.ColumnDefinitions[0].Width = GridLength.Auto;
                        r.ColumnDefinitions[2].Width = GridLength.Auto;
                        return (UIElement)r;
                    }).ToArray())), 18);
            // The suggestions card has three states: the cleanup result when loaded, a searching
            // message while loading, and otherwise a prompt to open Free Up Space.
            long reclaim = S.Storage.Reclaimable;
            var right = Ui.Card(Ui.V(12,
                Ui.Section("Suggestions", G.Cleanup, null, Ui.Glow("Free up space", T.Green, () => Go?.Invoke(PageId.Cleanup))),
                S.Storage.CleanupLoaded
                    ? (reclaim > 0
                        ? Ui.H(8, Ui.Icon(G.Cleanup, 14, T.Green), Ui.Text(Fmt.Size(reclaim) + " can be reclaimed safely (caches, temp files, build data).", 12, wrap: TextWrapping.Wrap))
                        : Ui.Dim("Nothing obvious to clean up right now.", 12, wrap: TextWrapping.Wrap))
                    : Ui.Dim(S.Storage.CleanupLoading ? "Looking for things you can clean up…" : "Open Free Up Space to look for caches and large files.", 12, wrap: TextWrapping.Wrap)), 18);
            Root.Children.Add(Ui.Cols(16, [1, 1], left, right));
        }
    }
}
