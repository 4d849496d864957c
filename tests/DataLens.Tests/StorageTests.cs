/*
 * Exercises folder sizing, the cleanup catalogue and cleanup actions against real files in a
 * per-instance temporary folder, which Dispose deletes. The catalogue test points TMPDIR and HOME
 * at that folder and restores them afterwards.
 */
using DataLens.Core.Cleanup;
using DataLens.Platform.Storage;

namespace DataLens.Tests;

public class StorageTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("datalens-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Writes a zero-filled file of the given size, creating its parent folders first, and returns
    /// the full path.
    /// </summary>
    string Put(string relative, int bytes)
    {
        var p = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[bytes]);
        return p;
    }

    [Fact]
    public void Scanner_sizes_a_folder_tree_without_following_links()
    {
        var tree = Path.Combine(_root, "tree");
        Put("tree/a.bin", 1000);
        Put("tree/sub/b.bin", 2000);
        var deep = Put("tree/sub/deep/c.bin", 3000);
        Put("elsewhere/big.bin", 50_000);
        // The link leads to 50,000 bytes elsewhere; sizes stay at 6000 only because links are not
        // followed.
        Directory.CreateSymbolicLink(Path.Combine(tree, "link"), Path.Combine(_root, "elsewhere"));

        Assert.Equal(6000, Scanner.FolderSize(tree));
        Assert.Equal(6000, Scanner.ParallelSize(tree));
        // Children lists entries largest first. With a 2500-byte minimum only the 3000-byte file
        // counts as big, and files lying directly in the folder appear under the id f:.
        Assert.Equal([("sub", 5000L, true), ("a.bin", 1000L, false)], Scanner.Children(tree).Select(e => (e.Name, e.Bytes, e.IsDir)));
        Assert.Equal([deep], Scanner.BigFiles([tree], minBytes: 2500).Select(f => f.Path));
        Assert.Equal([("f:sub", 5000L), ("f:", 1000L)], VolumeList.TopFolders(tree, default).Select(c => (c.Id, c.Bytes)));
    }

    [Fact]
    public async Task The_cleanup_catalogue_lists_a_temp_folder_only_once_it_holds_over_5_MB_and_ends_as_cancelled()
    {
        Put("temp/old.log", 4_000_000);
        var cache = Put("temp/cache/x.bin", 2_000_000);
        Put("home/Downloads/setup.exe", 1000);
        var (tmp, home) = (Environment.GetEnvironmentVariable("TMPDIR"), Environment.GetEnvironmentVariable("HOME"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(_root, "temp") + "/");
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_root, "home"));
        try
        {
            // 6 MB in temp passes the 5 MB bar; deleting the 2 MB file leaves 4 MB, and the entry
            // disappears.
            var item = Assert.Single(await CleanupCatalogue.BuildAsync());
            Assert.Equal(("temp", 6_000_000L, Risk.Safe, CleanupKind.TrashContents), (item.Id, item.Bytes, item.Risk, item.Kind));
            File.Delete(cache);
            Assert.Empty(await CleanupCatalogue.BuildAsync());

            // Cancelled while node_modules folders are sized, it ends as cancelled, not as a fault.
            // With the temp folder emptied, only that sizing moves FilesSeen.
            File.Delete(Path.Combine(_root, "temp/old.log"));
            Directory.Delete(Path.GetDirectoryName(cache)!);
            // 3000 empty node_modules folders give the sizing enough work for the cancellation to
            // land while it runs.
            for (int i = 0; i < 100; i++)
                for (int j = 0; j < 30; j++) Directory.CreateDirectory(Path.Combine(_root, $"home/p{i}/node_modules/m{j}"));
            using var cts = new CancellationTokenSource();
            long seen = Scanner.FilesSeen;
            // The watcher spins on its own thread until FilesSeen moves, then cancels, so the
            // cancel lands just as sizing starts.
            var watch = Task.Factory.StartNew(() => { while (Scanner.FilesSeen == seen && !cts.IsCancellationRequested) { } cts.Cancel(); },
                TaskCreationOptions.LongRunning);
            var ex = await Record.ExceptionAsync(() => CleanupCatalogue.BuildAsync(null, cts.Token));
            // Cancelling here also ends the watcher if the build returned before FilesSeen ever
            // moved.
            cts.Cancel();
            await watch;
            Assert.IsAssignableFrom<OperationCanceledException>(ex);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void Perform_hands_back_commands_and_leaves_what_lies_outside_the_users_folders()
    {
        var safety = new PathSafety([@"C:\Users\me\Downloads"]);
        var npm = new CleanupItem("npm", "npm cache", "", "box", [@"C:\Users\me\AppData\Local\npm-cache"], 1, Risk.Safe,
            CleanupKind.Command, "npm cache clean --force");
        // A command item is only described. Emptying a folder outside the allowed folders is
        // refused with a message, and a path that cannot be moved is counted as a failure.
        Assert.Equal("Copy this command and run it in a terminal: npm cache clean --force", CleanupCatalogue.Perform(npm, safety));
        Assert.Equal("This folder is outside your own folders, so it was left alone.",
            CleanupCatalogue.Perform(npm with { Kind = CleanupKind.TrashContents, Paths = [@"C:\Windows\Temp"] }, safety));
        Assert.Equal("Moved 0; 1 could not be moved.",
            CleanupCatalogue.Perform(npm with { Kind = CleanupKind.TrashPaths, Paths = [@"C:\Windows\notepad.exe"] }, safety));
    }
}
