// The Apps page: what installed software takes, and which drive it sits on.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DataLens.App.Kit;
using DataLens.Core.Data;
using DataLens.Platform.Disk;
using DataLens.Platform.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using static DataLens.App.Kit.Ui;

namespace DataLens.App.Pages;

public sealed class AppsPage : StoragePageBase
{
    /// <summary>
    /// Static, so the search text outlives this page instance and stays applied when the page is
    /// rendered again; it only changes the list when Enter or Search triggers a rebuild.
    /// </summary>
    static string _q = "";
    static string _drive = ""; // "" = every drive

    protected override void Render()
    {
        var st = S.Storage;
        // Starts the app load only when no load has finished or is running, so repeated renders
        // never stack up loads.
        if (!st.AppsLoaded && !st.AppsLoading) st.LoadAppsAsync();

        // Clicks made while a load is running are ignored rather than starting a second load.
        var btn = Glow(st.AppsLoading ? "Reading…" : "Refresh", T.Cyan, () => { if (!st.AppsLoading) st.LoadAppsAsync(); }, G.Refresh);
        Root.Children.Add(PageHeader("Apps & Space", st.Volumes.Count > 1 ? "What installed apps take, on every drive" : "What installed apps take on your drive", G.Apps, btn));

        if (!st.AppsLoaded)
        {
            Root.Children.Add(LoadingCard.Make(
                "Reading your installed apps",
                G.Apps,
                "Windows keeps a list of installed apps, but many entries have no size, so DataLens measures their folders itself. It works quietly in the background.",
                new[]
                {
                    "Reading Windows' list of installed apps",
                    "Finding which drive each app lives on",
                    "Measuring apps that report no size",
                    "Sorting the biggest first",
                },
                () => $"{Scanner.FilesSeen:N0} files and folders looked at so far"));
            // Returns early so the search box, drive filter and list are built only once app data
            // exists.
            return;
        }

        var box = new TextBox { PlaceholderText = "Search apps", Text = _q, MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
        // Typing only stores the text; the list is filtered again on Enter or the Search button.
        box.TextChanged += (_, _) => _q = box.Text;
        box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) Rebuild(); };
        Root.Children.Add(H(10, box, Glow("Search", T.Cyan, Rebuild, G.Search), Dim("Sizes come from each app's install entry and are often incomplete.", 11)));

        var apps = st.Apps.Where(a => _q.Length == 0 || a.Name.Contains(_q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Apps with no drive are grouped as "Unknown", which sorts after every real drive; the
        // others sort by name, so C:, D: and Unknown appear in that order.
        var drives = apps.GroupBy(a => a.Drive ?? "Unknown").OrderBy(g => g.Key == "Unknown" ? 1 : 0).ThenBy(g => g.Key)
            .Select(g => (Drive: g.Key, Count: g.Count(), Bytes: g.Sum(a => a.Bytes))).ToList();
        // If the chosen drive has no apps matching the search, the filter falls back to all
        // drives, so the selection always points at an existing group.
        if (_drive != "" && !drives.Any(d => d.Drive == _drive)) _drive = "";

        if (drives.Count > 1)
        {
            var options = new List<string> { $"All drives · {apps.Count}" };
            options.AddRange(drives.Select(d => $"{d.Drive} · {d.Count}"));
            // Segment 0 is "All drives", so the drive at position k in drives is segment k+1; for
            // example, D: at position 1 is segment 2.
            int index = _drive == "" ? 0 : 1 + drives.FindIndex(d => d.Drive == _drive);
            Root.Children.Add(Segmented(options, index, i =>
            {
                _drive = i == 0 ? "" : drives[i - 1].Drive;
                Rebuild();
            }));
        }

        var list = apps.Where(a => _drive == "" || (a.Drive ?? "Unknown") == _drive).ToList();
        // DefaultIfEmpty stops Max from throwing on an empty list, and the floor of 1 avoids
        // dividing by zero. If the largest app is 2 GB, a 500 MB app gets a bar of 0.25.
        double max = Math.Max(1, list.DefaultIfEmpty().Max(a => a?.Bytes ?? 0));
        // Apps whose size is 0 add nothing, so this total covers only sizes that are known.
        long known = list.Sum(a => a.Bytes);

        Root.Children.Add(Row(14,
            StatTile.Make("Apps found", list.Count.ToString("N0"), G.Apps, T.Cyan, _drive == "" ? "from Windows' install list" : "on " + _drive),
            StatTile.Make("Known size", Fmt.Size(known), G.Storage, T.Slate, "estimate")));

        // Only the first 150 apps get rows, in the order the filtered list already has.
        var rows = list.Take(150).Select((a, i) =>
        {
            var head = H(8, Text(a.Name, 13, bold: true), a.Drive == null ? new Border() : Pill(a.Drive, T.Slate, 10));
            ((FrameworkElement)head.Children[0]).VerticalAlignment = VerticalAlignment.Center;

            var first = Cols(10, new double[] { 1, 0 }, V(1, head, a.Publisher != null ? Dim(a.Publisher, 11) : new Border()), Text(a.Bytes > 0 ? Fmt.Size(a.Bytes) : "size unknown", 12, bold: a.Bytes > 0));
            first.ColumnDefinitions[1].Width = GridLength.Auto;

            var actions = H(8);
            // The Explorer button appears only if the folder exists when the row is built.
            if (a.Location != null && Directory.Exists(a.Location))
                actions.Children.Add(Glow("Show in Explorer", T.Cyan, () => Reveal(a.Location)));
            // Opens the general apps page in Settings through the shell, not the entry for this
            // particular app.
            actions.Children.Add(Glow("Uninstall in Settings", T.Orange, () =>
                Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true })));

            var body = V(6, first, Bar(a.Bytes / max, T.At(i)), actions);
            var g = Cols(12, new double[] { 0, 1 }, Letter(a.Name, i), body);
            g.ColumnDefinitions[0].Width = GridLength.Auto;
            ((FrameworkElement)g.Children[0]).VerticalAlignment = VerticalAlignment.Top;
            return (UIElement)g;
        }).ToArray();

        // With no rows, shows "Scanning…" while a scan runs and "No apps found." otherwise.
        Root.Children.Add(Card(rows.Length > 0 ? V(16, rows) : Dim(st.Scanning ? "Scanning…" : "No apps found.", 12)));
    }
}
