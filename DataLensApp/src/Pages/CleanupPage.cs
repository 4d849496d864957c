using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataLens.App.Kit;
using DataLens.App.State;
using DataLens.Core.Data;
using DataLens.Platform.Storage;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DataLens.App.Pages;

/// <summary>
/// Renders entirely from S.Storage state. The drive filter is static, so every instance shares it
/// and it survives rebuilds.
/// </summary>
public sealed class CleanupPage : StoragePageBase
{
    /// <summary>Which drive the largest-files list is limited to. "" means all of them.</summary>
    static string _bigDrive = "";

    protected override void Render()
    {
        var st = S.Storage;
        // The load is started but not awaited, so rendering carries on. The two flags stop each
        // re-render from starting another scan.
        if (!st.CleanupLoaded && !st.CleanupLoading) st.LoadCleanupAsync();

        Root.Children.Add(Ui.PageHeader("Free Up Space",
            "Ranked by how much you get back. Nothing is deleted without asking.", G.Cleanup,
            Ui.Glow(st.CleanupLoading ? "Searching…" : "Search again", T.Cyan, () => { if (!st.CleanupLoading) st.LoadCleanupAsync(); }, G.Refresh)));

        if (!st.CleanupLoaded)
        {
            // Volumes.Count is already known by now, even while scanning in parallel, so the
            // multi-drive wording is correct; the count underneath is live.
            Root.Children.Add(LoadingCard.Make("Looking for space you can free", G.Cleanup,
                "DataLens checks caches, temporary files and developer leftovers, then looks for large files. "
                + "On a PC with several big drives this can take a few minutes. It works quietly in the background "
                + "and nothing is changed or deleted.",
                st.Volumes.Count > 1
                    ? ["Checking caches and temporary files", "Finding developer leftovers such as node_modules",
                       "Listing the folders on each drive", "Skipping Windows and program folders", "Ranking the biggest first"]
                    : ["Checking caches and temporary files", "Finding developer leftovers such as node_modules",
                       "Looking for large files", "Ranking the biggest first"],
                () => $"{DataLens.Platform.Storage.Scanner.FilesSeen:N0} files and folders looked at so far"));
            // Until the first scan finishes, only the header and the loading card are shown.
            return;
        }

        double rec = st.Reclaimable;
        var hero = Ui.H(24,
            Rings.Progress(st.ReclaimableAll > 0 ? rec / st.ReclaimableAll : 0, T.Green, T.Cyan, 120, 14,
                Ui.Icon(G.Cleanup, 30, T.Green)),
            Ui.V(4,
                Ui.Dim("You can safely reclaim", 13, TextWrapping.NoWrap),
                Ui.Text(Fmt.Size(rec), 44, true, T.B(T.Cyan)),
                Ui.Dim(st.CleanupLoading
                    ? "Looking for things to clean up…"
                    : "up to " + Fmt.Size(st.ReclaimableAll) + " if you also review the yellow items · everything goes to the Recycle Bin first, so you can undo it",
                    12, TextWrapping.Wrap))
        );
        Root.Children.Add(Ui.Card(hero, 20, T.Green));

        if (st.Message is not null)
            Root.Children.Add(Ui.Card(Ui.Text(st.Message, 13, false, null, false, 1, TextWrapping.Wrap), 12, T.Cyan));

        // On an empty list, DefaultIfEmpty gives one null, so the Max is 0. The floor of 1 keeps
        // each card's bar ratio from dividing by zero. With a 4 GB largest item, a 1 GB item's bar
        // reads 0.25.
        double maxBytes = System.Math.Max(1, st.Cleanup.DefaultIfEmpty().Max(c => c?.Bytes ?? 0));
        var cards = st.Cleanup.Select(c => Card(c, maxBytes)).ToList();
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < cards.Count; i++)
        {
            // Each even index opens a new Auto row. Index 4 lands in row 2, column 0.
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(cards[i], i / 2);
            Grid.SetColumn(cards[i], i % 2);
            grid.Children.Add(cards[i]);
        }
        Root.Children.Add(grid);

        // The drive filter only appears when there is actually more than one drive to choose from,
        // and only lists drives that have big files on them, so the control is never empty. If the
        // drive you were filtering on goes away (it was deleted, or a scan turned up fewer drives),
        // fall back to All rather than showing an empty list with a filter that no longer matches.
        var bigDrives = st.Big.GroupBy(f => f.Drive).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())).ToList();
        if (_bigDrive != "" && !bigDrives.Any(d => d.Key == _bigDrive)) _bigDrive = "";

        UIElement? drivePicker = null;
        if (bigDrives.Count > 1)
        {
            var opts = new List<string> { $"All drives · {st.Big.Count}" };
            opts.AddRange(bigDrives.Select(d => $"{d.Key} · {d.Item2}"));
            // Index 0 is "All", and drive k in bigDrives is option k+1. FindIndex can't miss here,
            // because a missing drive was reset to "" above.
            drivePicker = Ui.Segmented(opts, _bigDrive == "" ? 0 : 1 + bigDrives.FindIndex(d => d.Key == _bigDrive),
                i => { _bigDrive = i == 0 ? "" : bigDrives[i - 1].Key; Rebuild(); });
        }

        // The cap of 20 applies after the drive filter, so each drive can show up to 20 of its own
        // files.
        var rows = st.Big.Where(f => _bigDrive == "" || f.Drive == _bigDrive).Take(20).Select(f =>
        {
            // The name and where it lives. On a machine with more than one drive, which drive it
            // is on is the whole point of the list, so it goes next to the filename.
            var name = Ui.H(8, Ui.Text(f.Name, 13, true), bigDrives.Count > 1 ? Ui.Pill(f.Drive, T.Slate) : new Border());
            ((FrameworkElement)name.Children[0]).VerticalAlignment = VerticalAlignment.Center;

            var info = Ui.V(1, name, Ui.Dim(f.Path, 11, TextWrapping.NoWrap));

            // The buttons go on their own line under the filename and size rather than beside them. On
            // the old single-row layout a long name plus several buttons squeezed the actual name
            // into a couple of characters.
            var size = Ui.Text(Fmt.Size(f.Bytes), 13, true);
            var top = Ui.Cols(10, [1, 0], info, size);
            // The size column fits its text, and the info column takes the remaining width.
            top.ColumnDefinitions[1].Width = GridLength.Auto;

            // Only paths that Safety accepts get a delete button. The rest get an explanation
            // instead.
            bool canShow = st.Safety.CanDelete(f.Path);
            var actions = Ui.H(8,
                Ui.Glow("Show in Explorer", T.Cyan, () => Reveal(f.Path)),
                canShow
                    ? Ui.Glow("Move to Recycle Bin", T.Orange, () => Confirm($"Move “{f.Name}” to the Recycle Bin?",
                        $"{Fmt.Size(f.Bytes)}. You can restore it from the Recycle Bin until you empty it.",
                        "Move to Recycle Bin", () =>
                        {
                            bool moved = RecycleBin.Trash(f.Path, st.Safety);
                            st.Message = moved
                                ? "Moved to the Recycle Bin."
                                : "That file could not be moved (it may be in use, or outside your own folders).";
                            // A moved file is dropped from the in-memory list without a rescan. A new
                            // list is assigned rather than the old one being changed.
                            if (moved) st.Big = st.Big.Where(x => x.Path != f.Path).ToList();
                            st.Notify();
                        }, false))
                    : Ui.Dim(st.Volumes.FirstOrDefault(v => v.Name.Equals(f.Drive, StringComparison.OrdinalIgnoreCase))?.Removable == true
                        ? "Removable drive: it has no Recycle Bin, so DataLens won't delete from it."
                        : "Not in a folder DataLens deletes from.", 11, TextWrapping.NoWrap));

            return Ui.V(6, top, actions);
        }).ToArray();

        var childrenList = new List<UIElement>
        {
            Ui.Section("Largest files", G.Doc,
                $"Files over 200 MB in {(st.Volumes.Count > 1 ? "your own folders on the Windows drive and everything on your other drives" : "your Documents, Desktop, Downloads, Videos, Music and Pictures")}",
                null)
        };
        if (drivePicker is not null) childrenList.Add(drivePicker);
        if (rows.Length == 0 && st.CleanupLoading)
        {
            // Empty is true both at the very start (nothing has been found yet) and until the
            // scanner has turned over its first folder. Only at the start should this read as
            // "you have no large files" — and by then it usually isn't true.
            Root.Children.Add(LoadingCard.Make("Looking for large files on every drive", G.Doc,
                "DataLens has to open every folder on every drive to find big files, because Windows keeps no "
                + "ready-made list. A large drive with millions of files can take a few minutes. Nothing is changed.",
                st.Volumes.Count > 1
                    ? ["Listing the folders on each drive", "Skipping Windows and program folders", "Checking file sizes", "Ranking the biggest first"]
                    : ["Listing your folders", "Checking file sizes", "Ranking the biggest first"]));
            // Returning here means the Largest files card, with its header and picker, isn't added
            // while the loading card is showing.
            return;
        }
        childrenList.AddRange(rows.Length == 0 ? [Ui.Dim("No large files found.", 12, TextWrapping.NoWrap)] : rows);
        Root.Children.Add(Ui.Card(Ui.V(14, childrenList.ToArray()), 18));
    }

    Border Card(CleanupItem c, double max)
    {
        var st = S.Storage;
        // Any risk other than Safe or Review is shown in the orange "Be careful" style.
        var accent = c.Risk == Risk.Safe ? T.Green : c.Risk == Risk.Review ? T.Yellow : T.Orange;
        string tag = c.Risk == Risk.Safe ? "Safe" : c.Risk == Risk.Review ? "Review first" : "Be careful";

        // The size is pinned to the right edge on its own so it lines up across every card; the
        // title takes whatever width is left rather than pushing the tag off the card.
        var titleRow = Ui.H(10, Ui.Text(c.Title, 14, true), Ui.Pill(tag, accent));
        ((FrameworkElement)titleRow.Children[1]).VerticalAlignment = VerticalAlignment.Center;

        var head = Ui.Cols(10, [0, 1, 0],
            Ui.IconBox(G.ForCategory(c.Icon), accent),
            titleRow,
            Ui.Text(Fmt.Size(c.Bytes), 20, true));
        // The icon and size columns fit their content, so the title row gets whatever width is
        // left.
        head.ColumnDefinitions[0].Width = GridLength.Auto;
        head.ColumnDefinitions[2].Width = GridLength.Auto;

        var actions = Ui.H(8);
        // The first path is only used when there is one, so items without paths get no Explorer
        // button.
        if (c.Paths.Length != 0)
            actions.Children.Add(Ui.Glow("Show in Explorer", T.Cyan, () => Reveal(c.Paths[0])));
        switch (c.Kind)
        {
            case CleanupKind.Command:
                // Command items are expected to carry a Command. Nothing is run; the
                // command is only copied for the user.
                actions.Children.Add(Ui.Glow("Copy command", T.Orange, () =>
                { CopyText(c.Command!); st.Message = $"Copied “{c.Command}”. Paste it into a terminal."; st.Notify(); }));
                break;
            case CleanupKind.EmptyRecycleBin:
                actions.Children.Add(Ui.Glow("Empty Recycle Bin", T.Orange, () =>
                    Confirm("Empty the Recycle Bin?", $"This permanently deletes {Fmt.Size(c.Bytes)} and cannot be undone.",
                            "Empty", () => Run(c), false)));
                break;
            case CleanupKind.TrashContents:
            case CleanupKind.TrashPaths:
                actions.Children.Add(Ui.Glow("Move to Recycle Bin", accent, () =>
                    Confirm(c.Kind == CleanupKind.TrashContents ? $"Move the contents of “{c.Title}” to the Recycle Bin?"
                                                            : $"Move {c.Paths.Length} item(s) to the Recycle Bin?",
                            $"About {Fmt.Size(c.Bytes)}. You can restore them from the Recycle Bin until you empty it.",
                            "Move to Recycle Bin", () => Run(c), false)));
                break;
        }

        // Because max is the largest Bytes and at least 1, the bar fraction stays between 0 and 1.
        return Ui.Card(Ui.V(10, head, Ui.Dim(c.Detail, 12, TextWrapping.Wrap), Ui.Bar(c.Bytes / max, accent, 4), actions), 16);
    }

    void Run(CleanupItem c)
    {
        var st = S.Storage;
        // The status appears before the background work starts.
        st.Message = "Working…"; st.Notify();
        // Perform runs off the UI thread. State is only touched again inside RunOnUi.
        Task.Run(() => CleanupCatalogue.Perform(c, st.Safety)).ContinueWith(t => S.RunOnUi(async () =>
        {
            st.Message = t.Result;
            st.Notify();
            // A full rescan follows, so sizes and lists reflect what was actually removed.
            await st.LoadCleanupAsync();
        }));
    }
}
