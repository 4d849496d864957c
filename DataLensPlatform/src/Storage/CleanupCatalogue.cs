/*
 * Builds the list of disk-space suggestions and carries out one of them. BuildAsync measures a
 * fixed table of folders, two at a time, and keeps only those over 5 MB. It then adds the Recycle
 * Bin, large installers in Downloads folders and node_modules trees found under the profile and
 * any given data drives, and returns everything sorted by size, largest first. Perform acts on an
 * item's Kind: it reveals the folder, returns a command to copy, empties the bin, or moves paths
 * to the Recycle Bin through RecycleBin.Trash, which is handed the PathSafety instance.
 */
using System.Diagnostics;

namespace DataLens.Platform.Storage;

/// <summary>The fixed list of known space sinks a developer's laptop accumulates.</summary>
public static class CleanupCatalogue
{
    /// <summary>
    /// dataDrives holds extra drive roots such as "D:\" that are searched for Downloads and
    /// node_modules. Null means the user profile only.
    /// </summary>
    public static async Task<List<CleanupItem>> BuildAsync(
        IReadOnlyList<string>? dataDrives = null, CancellationToken ct = default)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string UnderHome(string s) => Path.Combine(home, s);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string Lapp(string s) => Path.Combine(local, s);

        // id, label, description, icon, path, risk, cleanup kind, (command, needs admin)
        var known = new List<(string Id, string Label, string Desc, string Icon, string Path, Risk Risk,
            CleanupKind Kind, (string? Command, bool NeedsAdmin) Extra)>
        {
            ("temp", "Temporary files", "Files apps leave in your Temp folder. Files that are in use are skipped.", "clock",
             Path.GetTempPath().TrimEnd('\\'), Risk.Safe, CleanupKind.TrashContents, (null, false)),
            ("chrome", "Chrome cache", "Pages and images Chrome saved to load sites faster. Rebuilt as you browse.", "globe",
             Lapp(@"Google\Chrome\User Data\Default\Cache"), Risk.Safe, CleanupKind.TrashContents, (null, false)),
            ("edge", "Edge cache", "Pages and images Edge saved to load sites faster. Rebuilt as you browse.", "globe",
             Lapp(@"Microsoft\Edge\User Data\Default\Cache"), Risk.Safe, CleanupKind.TrashContents, (null, false)),
            ("firefox", "Firefox cache", "Cached pages for Firefox profiles.", "globe",
             Lapp(@"Mozilla\Firefox\Profiles"), Risk.Review, CleanupKind.RevealOnly, (null, false)),
            ("thumbs", "Thumbnail cache", "Preview pictures Explorer keeps. Windows rebuilds them.", "photo",
             Lapp(@"Microsoft\Windows\Explorer"), Risk.Safe, CleanupKind.RevealOnly, (null, false)),
            ("dumps", "Crash dumps", "Memory dumps from crashed apps.", "doc",
             Lapp(@"CrashDumps"), Risk.Safe, CleanupKind.TrashContents, (null, false)),
            ("inet", "Windows web cache", "Cached web content used by Windows and Edge WebView.", "globe",
             Lapp(@"Microsoft\Windows\INetCache"), Risk.Safe, CleanupKind.TrashContents, (null, false)),
            ("nuget", "NuGet package cache", "Downloaded .NET packages. They are restored when a project needs them.", "box",
             UnderHome(@".nuget\packages"), Risk.Safe, CleanupKind.Command, ("dotnet nuget locals all --clear", false)),
            ("npm", "npm cache", "Downloaded packages. `npm install` re-downloads when required.", "box",
             Lapp(@"npm-cache"), Risk.Safe, CleanupKind.Command, ("npm cache clean --force", false)),
            ("pip", "pip cache", "Downloaded Python packages.", "box",
             Lapp(@"pip\Cache"), Risk.Safe, CleanupKind.Command, ("pip cache purge", false)),
            ("gradle", "Gradle caches", "Build dependencies cached by Gradle / Android builds.", "cube",
             UnderHome(@".gradle\caches"), Risk.Safe, CleanupKind.TrashContents, (null, false)),
            ("cargo", "Rust (cargo) registry", "Downloaded crates and git checkouts.", "gear",
             UnderHome(@".cargo\registry"), Risk.Safe, CleanupKind.TrashContents, (null, false)),
            ("conda", "Anaconda package cache", "Downloaded conda packages and tarballs.", "leaf",
             UnderHome(@"anaconda3\pkgs"), Risk.Safe, CleanupKind.Command, ("conda clean --all", false)),
            ("docker", "Docker Desktop data", "Images, containers and volumes. Prune from Docker rather than deleting the files.", "box",
             Lapp(@"Docker\wsl"), Risk.Caution, CleanupKind.Command, ("docker system prune -a --volumes", false)),
            ("avd", "Android emulators", "Virtual devices you created. Delete unused ones in Android Studio > Device Manager.", "phone",
             UnderHome(@".android\avd"), Risk.Review, CleanupKind.RevealOnly, (null, false)),
            ("winold", "Previous Windows installation", "Left after a big Windows update. Remove it with Disk Cleanup (needs administrator rights).", "wrench",
             @"C:\Windows.old", Risk.Review, CleanupKind.RevealOnly, (null, false)),
            ("wu", "Windows Update downloads", "Update files already installed. Remove them with Disk Cleanup.", "wrench",
             @"C:\Windows\SoftwareDistribution\Download", Risk.Review, CleanupKind.RevealOnly, (null, false)),
        };

        var items = new List<CleanupItem>();
        // Allows at most two folder measurements to run at once.
        var gate = new SemaphoreSlim(2, 2);

        // Table entries whose folder does not exist are dropped before any measuring. Results
        // arrive in completion order, which the final sort makes irrelevant.
        await Task.WhenAll(known.Where(d => Directory.Exists(d.Path)).Select(async d =>
        {
            // The wait sits outside the try, so the finally releases only a slot that was actually
            // acquired.
            await gate.WaitAsync(ct);
            try
            {
                // Measuring runs on the thread pool inside a Background.Enter scope, which is
                // disposed when the lambda returns.
                long size = await Task.Run(() => { using var _ = Background.Enter(); return Scanner.ParallelSize(d.Path, ct); }, ct);
                // Folders of 5,000,000 bytes or less are left out, so a 3 MB Temp folder gives no
                // item. The lock is needed because several tasks may add at the same moment.
                if (size > 5_000_000)
                    lock (items) items.Add(new CleanupItem(d.Id, d.Label, d.Desc, d.Icon, new[] { d.Path }, size, d.Risk, d.Kind, d.Extra.Command, d.Extra.NeedsAdmin));
            }
            catch (OperationCanceledException) { }
            finally { gate.Release(); }
        }));

        // Query yields the bin's byte size and item count. The item has no paths because it is
        // handled by EmptyRecycleBin.
        var (bin, binItems) = RecycleBin.Query();
        // All measuring tasks have finished by this point, so items is added to without the lock
        // from here on.
        if (bin > 0)
        {
            items.Add(new CleanupItem("recycle", "Recycle Bin", $"{binItems} already deleted item(s) still taking space until the Recycle Bin is emptied.",
                "trash", Array.Empty<string>(), bin, Risk.Review, CleanupKind.EmptyRecycleBin));
        }

        // Each data drive root is normalised, so both "D:" and "D:\" become "D:\Downloads".
        var downloadsRoots = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
        foreach (var d in dataDrives ?? [])
            downloadsRoots.Add(Path.Combine(d.TrimEnd('\\') + "\\", "Downloads"));

        {
            // Matched case-insensitively against FileInfo.Extension, which includes the dot, so
            // "Setup.EXE" counts.
            var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".msi", ".msix", ".iso", ".zip", ".7z", ".rar" };
            var big = new List<FileInfo>();
            foreach (var root in downloadsRoots.Where(Directory.Exists))
            {
                // Only files directly inside each Downloads folder are listed. A folder that
                // cannot be read is skipped.
                try { big.AddRange(new DirectoryInfo(root).EnumerateFiles().Where(f => exts.Contains(f.Extension))); }
                catch { }
            }
            long total = big.Sum(f => f.Length);
            // Drive roots of the matched files, such as "C:" and "D:". They are named in the label
            // only when more than one drive contributed, for example "Installers & archives in
            // Downloads (C:, D:)".
            var roots = big.Select(f => Path.GetPathRoot(f.FullName)!.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The installers item appears only when the matched files total more than 20,000,000
            // bytes.
            if (total > 20_000_000)
                items.Add(new CleanupItem("installers", "Installers & archives in Downloads" + (roots.Count > 1 ? " (" + string.Join(", ", roots) + ")" : ""),
                    $"{big.Count} .exe / .msi / .zip files. Installers are usually not needed once the app is installed.",
                    "box", big.Select(f => f.FullName).ToArray(), total, Risk.Review, CleanupKind.TrashPaths));
        }

        // The search is filesystem-heavy, so it runs on a background thread: first the profile,
        // then each data drive root.
        List<string> nm = await Task.Run(() =>
        {
            using var _ = Background.Enter();
            var found = FindNodeModules(home, ct);
            foreach (var d in dataDrives ?? [])
                found.AddRange(FindNodeModules(d.TrimEnd('\\') + "\\", ct));
            return found;
        }, ct);

        if (nm.Count > 0)
        {
            // Sizes each folder with two workers and keeps the 200 largest, so both the count in
            // the label and nmTotal cover only those 200.
            var sized = await Task.Run(() => nm.AsParallel().WithDegreeOfParallelism(2)
            .WithCancellation(ct).Select(p => { using var _ = Background.Enter(); return (p, Scanner.FolderSize(p, ct)); }).OrderByDescending(x => x.Item2).Take(200).ToList(), ct);
            long nmTotal = sized.Sum(x => x.Item2);
            // node_modules is suggested only above 50,000,000 bytes in total.
            if (nmTotal > 50_000_000)
                items.Add(new CleanupItem("node_modules", $"node_modules folders ({sized.Count})",
                    "Project dependencies. `npm install` restores them whenever you reopen a project.",
                    "code", sized.Select(x => x.p).ToArray(), nmTotal, Risk.Safe, CleanupKind.TrashPaths));
        }

        // Largest savings first.
        return items.OrderByDescending(i => i.Bytes).ToList();
    }

    /// <summary>Directories named node_modules under the given root, without following
    /// junctions and without descending into node_modules, .git or AppData.</summary>
    private static List<string> FindNodeModules(string home, CancellationToken ct)
    {
        var found = new List<string>();
        // Each name is compared against the end of a full path, not against the bare folder name.
        var skip = new[] { "AppData", "node_modules", ".git", @"OneDrive\Apps" };

        // Recursive walk. Any exception in one directory abandons only that directory's listing.
        void Walk(string dir, int depth)
        {
            // The root is depth 0, so node_modules folders up to eight levels below the root are
            // found and nothing deeper is listed.
            if (depth > 7 || ct.IsCancellationRequested) return;
            try
            {
                // Reparse points are skipped, so junctions and symlinks are not followed and
                // cannot cause loops or double counting.
                foreach (var d in new DirectoryInfo(dir).EnumerateDirectories("*", new EnumerationOptions
                {
                    IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
                }))
                {
                    // Applies only when walking a bare drive root such as "D:\" (three
                    // characters). A profile path is longer and never triggers it.
                    if (depth == 0 && dir.Length <= 3 && DataLens.Core.Cleanup.PathSafety.IsProtectedTop(d.Name)) continue;
                    // A node_modules match is recorded but not entered, so nested node_modules are
                    // not counted a second time.
                    if (d.Name == "node_modules") found.Add(d.FullName);
                    // Matched on the path's end, so the two-level OneDrive\Apps entry matches too.
                    else if (!skip.Any(s => d.FullName.EndsWith(Path.DirectorySeparatorChar + s, StringComparison.OrdinalIgnoreCase)))
                        Walk(d.FullName, depth + 1);
                }
            }
            catch { }
        }
        Walk(home, 0);
        return found;
    }

    /// <summary>Apply one item. Deletion goes through <see cref="DataLens.Core.Cleanup.PathSafety"/>
    /// so a catalogue entry can never reach outside its own part of the disk. Returns a
    /// one-line summary for the result screen.</summary>
    public static string Perform(CleanupItem item, DataLens.Core.Cleanup.PathSafety safety)
    {
        switch (item.Kind)
        {
            case CleanupKind.RevealOnly:
                // Only the first path is shown. /select opens Explorer with that entry
                // highlighted, and the returned process handle is disposed at once.
                if (item.Paths.Length > 0) Process.Start("explorer.exe", "/select,\"" + item.Paths[0] + "\"")?.Dispose();
                return "Opened in File Explorer.";

            case CleanupKind.Command:
                // Nothing is executed. The command is returned as text.
                return "Copy this command and run it in a terminal: " + item.Command;

            case CleanupKind.EmptyRecycleBin:
                return RecycleBin.Empty() ? "Recycle Bin emptied." : "Windows could not empty the Recycle Bin.";

            case CleanupKind.TrashContents:
            {
                int done = 0, blocked = 0, refused = 0;
                foreach (var dir in item.Paths)
                {
                    // If a folder is refused, none of its contents are touched.
                    if (!safety.CanDelete(Path.Combine(dir, "x"))) { refused++; continue; }   // the folder itself is what the catalogue guards
                    string[] kids;
                    // A folder that cannot be listed counts as a single blocked entry.
                    try { kids = Directory.GetFileSystemEntries(dir); } catch { blocked++; continue; }
                    // Each top-level entry is trashed separately, so one file in use does not stop
                    // the rest. The folder itself stays.
                    foreach (var k in kids) if (RecycleBin.Trash(k, safety)) done++; else blocked++;
                }
                // The "outside your folders" message is shown only when nothing at all was moved.
                // Otherwise the blocked count decides the message.
                if (refused > 0 && done == 0) return "This folder is outside your own folders, so it was left alone.";
                return blocked == 0 ? "Moved to the Recycle Bin. Empty it to actually free the space." :
                    $"Moved most items; {blocked} were in use or protected.";
            }

            // Covers TrashPaths and any other kind: each listed path is moved to the Recycle Bin
            // whole.
            default:
            {
                int done = 0, blocked = 0;
                foreach (var p in item.Paths) if (RecycleBin.Trash(p, safety)) done++; else blocked++;
                return blocked == 0 ? "Moved to the Recycle Bin. Empty it to actually free the space." :
                    $"Moved {done}; {blocked} could not be moved.";
            }
        }
    }
}
