/*
 * Draws the storage page from the shared S.Storage state. For the Windows drive it shows a usage
 * ring, a stacked bar of categories plus free space, a category list, scan history with recent
 * changes and a list of large system files. For any other selected drive, RenderOther builds a
 * read-only summary from that drive's cached scan instead. Render starts scans itself when data is
 * missing or stale, and the drive picker changes the selected name and calls Rebuild to redraw.
 * Category rows open a dialog that measures one folder's children on a background task and lets
 * the user step down and back up through a stack of visited folders.
 */
using DataLens.App.Kit;
using DataLens.App.State;
using DataLens.Core.Data;
using DataLens.Platform.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.IO;
using Windows.UI;
using static DataLens.App.Kit.Ui;

namespace DataLens.App.Pages;

public sealed class StoragePage : StoragePageBase
{
    protected override void Render()
    {
        var st = S.Storage;
        var v = st.Volume;
        var sel = st.SelectedVolume;
        bool elsewhere = !st.OnSystemVolume;
        // The scan is started here, not awaited, so merely opening the Windows drive with stale
        // data refreshes it while Render goes on with whatever data exists; the !Scanning check
        // stops a second scan from starting while one is running.
        if (!elsewhere && st.ScanIsStale && !st.Scanning) st.ScanAsync();

        // Label and action depend on which drive is shown. For another drive, any running volume
        // scan (ScanningVolume) blocks a new one, and a tap scans the selected drive passing true,
        // where the automatic scan in RenderOther passes false. For the Windows drive, progress
        // shows as a whole percentage, so 0.42 reads as 42 percent.
        var btn = Glow(elsewhere ? (st.ScanningVolume != null ? "Scanning…" : "Scan now")
                                 : (st.Scanning ? $"Scanning… {st.ScanProgress:P0}" : "Scan now"),
                       T.Cyan, () => { if (elsewhere) { if (st.ScanningVolume == null) st.ScanVolumeAsync(sel, true); } else if (!st.Scanning) st.ScanAsync(); }, G.Refresh);
        // The subtitle mentions the drive count only when there are two or more volumes.
        Root.Children.Add(PageHeader("Storage", st.Volumes.Count <= 1 ? "Where every gigabyte of your PC went"
                                                                      : $"{st.Volumes.Count} drives in this PC · where every gigabyte went", G.Storage, btn));

        if (st.Volumes.Count > 1) Root.Children.Add(VolumePicker());

        // Other drives take their own path and return here, so everything below concerns the
        // Windows drive alone.
        if (elsewhere) { RenderOther(sel); return; }

        // Not scanned on this visit yet (first time in the app, or just switched to the
        // Windows drive after viewing another one): a clear in-progress state rather than
        // the chart silently filling itself in.
        if (st.LastScan is null)
        {
            // The last argument is a callback re-read for the live counter. Returning right after
            // it keeps the chart and lists from being built on an empty scan.
            Root.Children.Add(LoadingCard.Make("Measuring your drive", G.Storage,
                "Windows keeps no ready-made list of folder sizes, so DataLens adds up your " +
                "files itself. It works quietly in the background, so you can keep using your PC. " +
                "A drive with millions of files can take a few minutes the first time; after that " +
                "the numbers are remembered.",
                ["Listing your folders", "Adding up the file sizes in each folder",
                 "Separating apps, Windows and your own files", "Working out what is left over"],
                () => $"{Scanner.FilesSeen:N0} files and folders looked at so far"));
            return;
        }

        // Empty categories are dropped and the rest sorted largest first; that order also fixes
        // each category's colour through T.At(i), shared by bar, legend and rows.
        var cats = st.Categories.Where(c => c.Bytes > 0).OrderByDescending(c => c.Bytes).ToList();
        long other = st.OtherBytes;

        // usage ring
        var ring = Rings.Progress(1 - v.UsedFraction, T.Cyan, T.Blue, 200, 22, V(0,
            Text(Fmt.Size(v.Free), 26, true, maxLines:1), Dim("free")));

        // stacked bar + legend
        var bar = new Grid { Height = 28, ColumnSpacing = 2, CornerRadius = new(8) };
        // Each segment keeps its index colour; the leftover "other" bytes are appended last in
        // slate, so they always sit just before the free tail.
        var segs = cats.Select((c, i) => (c.Name, Bytes: c.Bytes, Color: T.At(i))).ToList();
        if (other > 0) segs.Add(("System, hidden & protected", other, T.Slate));
        // Widths are star shares of segments plus free space, floored at 1 so an empty drive
        // cannot divide by zero. Example: categories of 300 and 100 GB, other 50 GB, free 50 GB
        // give total 500 and widths 0.6, 0.2, 0.1 and 0.1.
        double total = Math.Max(segs.Sum(s => s.Bytes) + v.Free, 1);
        foreach (var (name, bytes, color) in segs)
        {
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(bytes / total, GridUnitType.Star) });
            var seg = new Border { Background = T.B(color) };
            ToolTipService.SetToolTip(seg, $"{name}: {Fmt.Size(bytes)}");
            // Count minus one is the column just added, so each segment lands in its own new
            // column.
            Grid.SetColumn(seg, bar.ColumnDefinitions.Count - 1);
            bar.Children.Add(seg);
        }
        // free space tail
        bar.ColumnDefinitions.Add(new() { Width = new GridLength(v.Free / total, GridUnitType.Star) });

        // Only the first 12 segments get a legend entry; with more than 11 categories the "other"
        // entry is cut off.
        var legend = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 250, MaximumRowsOrColumns = 4 };
        foreach (var (name, bytes, color) in segs.Take(12))
            legend.Children.Add(H(6, Icon("\uE91F", 8, color), Text(name, 11, maxLines:1), Dim(Fmt.Size(bytes), 11)));

        var body = V(10, H(10, Text(Fmt.Size(v.Used), 36, true, maxLines:1), Dim($"used of {Fmt.Size(v.Total)} on {v.Name}", 13)), bar, legend);
        ((FrameworkElement)body.Children[0]).VerticalAlignment = VerticalAlignment.Center;
        // The ring column is set to Auto so it keeps its fixed size and the text body takes the
        // rest.
        var hero = Card(Cols(24, [0, 1], [ring, body]), 18);
        ((Grid)hero.Child).ColumnDefinitions[0].Width = GridLength.Auto;
        Root.Children.Add(hero);

        if (st.LastScan is null && st.Scanning)
            Root.Children.Add(Dim("Scanning your drive. The first scan can take a minute or two.", 12));

        // category breakdown
        double max = Math.Max(1, cats.DefaultIfEmpty().Max(c => c?.Bytes ?? 0));
        // Row bars are scaled against the largest category so it fills its bar. DefaultIfEmpty
        // yields a null on an empty list, which ?? turns into 0, and the floor of 1 keeps the
        // division defined.
        var list = V(14, cats.Select((c, i) => (UIElement)CategoryRow(c, i, max)).ToArray());

        // history + changes
        var history = S.Db.StorageHistory();
        var chart = new AreaChart(120);
        // Each history point plots the space used on the Windows drive (total minus free) as that
        // scan recorded it.
        chart.Set(history.Select(h => (double)(h.total - h.free)).ToList(), [], v2 => Fmt.Size(v2));

        // Up to six changes are listed. Growth gets a red up arrow and a plus sign; shrinkage gets
        // a green down arrow, a minus sign and the magnitude from Math.Abs, so -2 GB is formatted
        // as 2 GB with "-" in front.
        UIElement changes = st.Changes.Count == 0
            ? Dim("Run another scan later to see what grew or shrank.", 12, TextWrapping.Wrap)
            : V(8, st.Changes.Take(6).Select(ch =>
            {
                var g = Cols(8, [0, 1, 0], [Icon(ch.Bytes > 0 ? G.Up : G.Down, 12, ch.Bytes > 0 ? T.Red : T.Green),
                             Text(ch.Name, 12, maxLines:1), Text((ch.Bytes > 0 ? "+" : "-") + Fmt.Size(Math.Abs(ch.Bytes)), 12, true, T.B(ch.Bytes > 0 ? T.Red : T.Green), maxLines:1)]);
                g.ColumnDefinitions[0].Width = GridLength.Auto; g.ColumnDefinitions[2].Width = GridLength.Auto;
                return (UIElement)g;
            }).ToArray());

        // The chart needs at least two history points to draw a trend; otherwise an empty Border
        // fills its place. The subtitle shows the ChangesSince date when there is one.
        var detail = Card(V(10,
            Section("What happened to your space?", G.History, st.ChangesSince is { } since ? $"Changes since {since:d MMM yyyy}" : "Needs two scans"),
            history.Count > 1 ? chart : new Border(), changes), 18);

        // hidden eaters
        var eaters = new List<UIElement>();
        // The Recycle Bin is listed only when it holds bytes.
        if (st.RecycleBytes > 0) eaters.Add(Eater("Recycle Bin", $"{st.RecycleItems} deleted item(s) waiting to be emptied.", Fmt.Size(st.RecycleBytes)));
        // Three fixed files on C: are sized directly. Any exception, for example access refused,
        // is swallowed, so that file simply gets no row.
        foreach (var (name, path, note) in new[] {
            ("Hibernation file", "C:\\hiberfil.sys", "Saves your session when the PC hibernates or uses Fast startup."),
            ("Page file", "C:\\pagefile.sys", "Windows' virtual memory on disk."),
            ("Swap file", "C:\\swapfile.sys", "Used by Store apps.") })
            try { var fi = new FileInfo(path); if (fi.Exists && fi.Length > 0) eaters.Add(Eater(name, note, Fmt.Size(fi.Length))); } catch { }
        // No size is read for a previous installation; the row points to the Free Up Space page
        // instead.
        if (Directory.Exists("C:\\Windows.old"))
            eaters.Add(Eater("Previous Windows installation", "Left after a big update. Remove with Disk Cleanup.", "see Free Up Space"));
        if (eaters.Count == 0) eaters.Add(Dim("Nothing unusual found.", 12));

        var eat = Card(V(12, [Section("Hidden space eaters", G.Info, null), .. eaters]), 18);

        // Two columns weighted 2:1: categories on the left, history and space eaters stacked on
        // the right.
        Root.Children.Add(Cols(16, [2, 1], [Card(V(14, Section("By category", G.Overview, "Click a folder row to explore inside it"),
            cats.Count != 0 ? list : Dim("Nothing scanned yet.", 12)), 18), V(16, detail, eat)]));
    }

    // A drive picker is only worth showing when there is more than one. Picking a drive
    // just navigates to it.
    private UIElement VolumePicker()
    {
        var st = S.Storage;
        var wrap = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 246, MaximumRowsOrColumns = 5 };
        foreach (var v in st.Volumes)
        {
            // Case-insensitive, so a drive named "c:" still matches "C:".
            bool sel = v.Name.Equals(st.SelectedVolume.Name, StringComparison.OrdinalIgnoreCase);
            // Accent by fill level: above 90% red, above 75% yellow, otherwise cyan; 0.80 gives
            // yellow.
            var accent = v.UsedFraction > 0.90 ? T.Red : v.UsedFraction > 0.75 ? T.Yellow : T.Cyan;
            var head = Cols(8, [1, 0], [Text(v.Title, 12.5, true, maxLines:1), Icon(v.Removable ? G.Phone : G.Storage, 13, T.Slate)]);
            head.ColumnDefinitions[1].Width = GridLength.Auto;
            var inner = V(7, head, Bar(v.UsedFraction, accent, 6), Dim($"{Fmt.Size(v.Free)} free of {Fmt.Size(v.Total)}", 11));
            var c = Card(inner, 14, sel ? accent : null);
            // Unselected drives are dimmed; only the selected card gets the accent border.
            c.Opacity = sel ? 1 : 0.62;
            c.Margin = new Thickness(0, 0, 12, 12);
            // Tapping the system drive stores null instead of its name; Rebuild then redraws the
            // whole page for the new selection.
            c.Tapped += (_, _) => { st.SelectedName = v.IsSystem ? null : v.Name; Rebuild(); };
            wrap.Children.Add(c);
        }
        return wrap;
    }

    // A quiet, read-only summary of a drive other than the Windows drive. Nothing here can
    // delete a byte.
    private void RenderOther(VolumeInfo v)
    {
        var st = S.Storage;
        // ScanOf returns that drive's cached categories, leftover bytes and scan time, or null
        // when it has not been measured.
        var cached = st.ScanOf(v.Name);
        if (cached is null)
        {
            // A scan starts only when no drive scan is running, so two drives are never measured
            // at once from here.
            if (st.ScanningVolume == null) st.ScanVolumeAsync(v, false);
            Root.Children.Add(LoadingCard.Make($"Measuring {v.Title}", G.Storage,
                "Windows keeps no ready-made list of folder sizes, so DataLens adds up the files on the " +
                "drive itself. A big drive with many small files can take a minute or two. Nothing is " +
                "changed or deleted.",
                [$"Listing the folders on {v.Name}", "Adding up the file sizes in each folder",
                 "Setting aside system and hidden files", "Sorting the biggest first"],
                () => $"{Scanner.FilesSeen:N0} files and folders looked at so far"));
            return;
        }

        var (cats, other, when) = cached.Value;
        // Free space comes from the live volume info while categories come from the cache, so the
        // bar mixes current free space with measured folder sizes.
        long free = v.Free;
        var ring = Rings.Progress(1 - v.UsedFraction, T.Cyan, T.Blue, 200, 22, V(0,
            Text(Fmt.Size(free), 26, true, maxLines:1), Dim("free")));

        var bar = new Grid { Height = 28, ColumnSpacing = 2, CornerRadius = new(8) };
        var segs = cats.Select((c, i) => (c.Name, Bytes: c.Bytes, Color: T.At(i))).ToList();
        if (other > 0) segs.Add(("System, hidden & protected", other, T.Slate));
        double total = Math.Max(segs.Sum(s => s.Bytes) + free, 1);
        foreach (var (name, bytes, color) in segs)
        {
            bar.ColumnDefinitions.Add(new() { Width = new GridLength(bytes / total, GridUnitType.Star) });
            var seg = new Border { Background = T.B(color) };
            ToolTipService.SetToolTip(seg, $"{name}: {Fmt.Size(bytes)}");
            Grid.SetColumn(seg, bar.ColumnDefinitions.Count - 1);
            bar.Children.Add(seg);
        }
        bar.ColumnDefinitions.Add(new() { Width = new GridLength(free / total, GridUnitType.Star) });

        var legend = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 250, MaximumRowsOrColumns = 4 };
        foreach (var (name, bytes, color) in segs.Take(12))
            legend.Children.Add(H(6, Icon("\uE91F", 8, color), Text(name, 11, maxLines:1), Dim(Fmt.Size(bytes), 11)));

        var body = V(10, H(10, Text(Fmt.Size(v.Used), 36, true, maxLines:1), Dim($"used of {Fmt.Size(v.Total)} on {v.Title}", 13)), bar, legend);
        ((FrameworkElement)body.Children[0]).VerticalAlignment = VerticalAlignment.Center;
        var hero = Card(Cols(24, [0, 1], [ring, body]), 18);
        ((Grid)hero.Child).ColumnDefinitions[0].Width = GridLength.Auto;
        Root.Children.Add(hero);

        double max = Math.Max(1, cats.DefaultIfEmpty().Max(c => c?.Bytes ?? 0));
        var list = V(14, cats.Select((c, i) => (UIElement)CategoryRow(c, i, max)).ToArray());
        // The section subtitle shows when the cached scan was taken, formatted as a short time.
        Root.Children.Add(Card(V(14, Section($"Folders on {v.Name}", G.Overview, $"Measured {when:t}. Click a folder to explore inside it"),
            cats.Count != 0 ? list : Dim("Nothing readable found on this drive.", 12)), 18));
        Root.Children.Add(Dim("Free Up Space and app removal only touch your own folders on the Windows " +
            "drive. Other drives are shown so you can see where the space went; open a folder row to " +
            "look inside it.", 11, TextWrapping.Wrap));
    }

    /// <summary>
    /// Title and note on the left; the size in an Auto column on the right so long notes wrap
    /// instead of pushing it off.
    /// </summary>
    private static UIElement Eater(string title, string detail, string size)
    {
        var row = Cols(10, [1, 0], [V(2, Text(title, 13, true, maxLines:1), Dim(detail, 11, TextWrapping.Wrap)), Text(size, 13, true, maxLines:1)]);
        row.ColumnDefinitions[1].Width = GridLength.Auto;
        return row;
    }

    private UIElement CategoryRow(StorageCategory c, int i, double max)
    {
        var head = Cols(10, [1, 0], [Text(c.Name, 13, true, maxLines: 1), Text(Fmt.Size(c.Bytes), 13, true, maxLines: 1)]);
        head.ColumnDefinitions[1].Width = GridLength.Auto;
        // c.Bytes / max gives 0 to 1, with the largest category at 1.
        var col = V(5, head, Bar(c.Bytes / max, T.At(i), 6));
        if (c.Note != null) col.Children.Add(Dim(c.Note, 11));

        // The icon box uses the same index colour as the bar and legend segment for this category.
        var row = Cols(12, [0, 1], [IconBox(G.ForCategory(c.Icon), T.At(i), 36), col]);
        row.ColumnDefinitions[0].Width = GridLength.Auto;

        // Clicking a folder row opens a read-only look inside it. It does nothing else.
        row.Padding = new Thickness(6); row.CornerRadius = new(12);
        // Hover highlight only; it is cleared on exit by setting the background to null.
        row.PointerEntered += (_, _) => row.Background = T.W(0.05);
        row.PointerExited += (_, _) => row.Background = null;
        // Rows only open when they have paths and the app is not in demo mode. A tap does nothing
        // when none of the paths exists any more.
        if (c.Paths.Length > 0 && !S.Demo)
            row.Tapped += (_, _) => { if (c.Paths.FirstOrDefault(Directory.Exists) is { } p) Explore(p, c.Name); };
        return row;
    }

    // --- a read-only way to look inside a folder --------------------------------------------

    private async Task Explore(string path, string title)
    {
        // A stack so Up returns to folders we actually came from.
        var stack = new Stack<string>();
        // cur tracks the folder on screen, so descending can push it onto the stack before moving.
        string cur = path;
        var host = new Grid { MinWidth = 560, MaxHeight = 520 };
        // Closing the dialog cancels the token, which is passed to every Scanner.Children call.
        var cts = new CancellationTokenSource();
        var dlg = new ContentDialog { Title = title, Content = host, CloseButtonText = "Close", XamlRoot = XamlRoot };
        dlg.Closed += (_, _) => cts.Cancel();

        // An async void local so tap handlers can call it without awaiting. Each call swaps in a
        // placeholder, measures on the thread pool, then replaces the content.
        async void Go(string p)
        {
            cur = p;
            host.Children.Clear();
            host.Children.Add(Dim("Measuring…"));
            List<FolderEntry> kids;
            // Any failure, cancellation included, returns early and leaves the "Measuring…"
            // placeholder in place.
            try { kids = await Task.Run(() => Scanner.Children(p, cts.Token)); }
            catch { return; }
            double max = Math.Max(1, kids.DefaultIfEmpty().Max(k => k?.Bytes ?? 0));
            // Summed as doubles over every child, including those beyond the 40 shown.
            double total = kids.Sum(k => (double)k.Bytes);

            var header = V(8);
            // Up pops the last visited folder; at the starting folder the stack is empty and the
            // button does nothing.
            header.Children.Add(Cols(8, [0, 1], [Glow("Up", T.Cyan, () => { if (stack.Count > 0) Go(stack.Pop()); }, G.Left),
                Dim($"{p}  ·  {Fmt.Size(total)}", 11)]));
            (((Grid)header.Children[0]).ColumnDefinitions[0]).Width = GridLength.Auto;
            // Only the first 40 children are drawn.
            foreach (var k in kids.Take(40))
            {
                var row = Cols(8, [1, 0], [
                    Text((k.IsDir ? "📁 " : "") + k.Name, 12, maxLines: 1),
                    Text(Fmt.Size(k.Bytes), 12, true, maxLines: 1)]);
                row.ColumnDefinitions[1].Width = GridLength.Auto;
                var item = V(3, row, Bar(k.Bytes / max, k.IsDir ? T.Cyan : T.Slate, 4));
                item.Padding = new Thickness(4);
                // Tapping a folder pushes the current one and descends; tapping a file passes it
                // to Reveal. Right-tapping passes any entry to Reveal.
                item.Tapped += (_, _) => { if (k.IsDir) { stack.Push(cur); Go(k.Path); } else Reveal(k.Path); };
                item.RightTapped += (_, _) => Reveal(k.Path);
                header.Children.Add(item);
            }
            // Clearing again drops the placeholder before the finished list goes in.
            host.Children.Clear();
            host.Children.Add(new ScrollViewer { Content = header, MaxHeight = 480 });
        }

        // Measuring starts before the dialog appears; ShowAsync then waits until the dialog is
        // closed.
        Go(path);
        await dlg.ShowAsync();
    }
}
