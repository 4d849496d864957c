/*
 * Sizes folders and finds large files by walking directories one level at a time with an explicit
 * stack, skipping reparse points and cloud-only files. FolderSize is the walker the rest reuse:
 * ParallelSize splits a root's subfolders across workers, Children sizes each direct child, and
 * BigFiles walks several roots. Each parallel worker runs inside a Background scope, and all walks
 * add to one shared entry counter.
 */
using System.IO.Enumeration;
using System.Runtime.InteropServices;

namespace DataLens.Platform.Storage;

public static class Background
{
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll")] static extern bool SetThreadPriority(IntPtr thread, int priority);

    /// <summary>
    /// Enter passes Begin and Scope.Dispose passes End; Dispose asks for the current thread again,
    /// so a scope must be disposed on the thread that entered it.
    /// </summary>
    const int Begin = 0x10000, End = 0x20000;

    public static Scope Enter() => new(SetThreadPriority(GetCurrentThread(), Begin));

    public readonly struct Scope : IDisposable
    {
        readonly bool _on;
        internal Scope(bool on) => _on = on;
        /// <summary>
        /// A failed Enter or a default Scope has _on false, so no End call is made.
        /// </summary>
        public void Dispose() { if (_on) SetThreadPriority(GetCurrentThread(), End); }
    }
}

public static class Scanner
{
    /// <summary>
    /// One level per listing, so callers recurse with a stack; skipping reparse points keeps links
    /// and junctions from being followed or counted twice.
    /// </summary>
    static readonly EnumerationOptions Opts = new()
    {
        IgnoreInaccessible = true, RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
        ReturnSpecialDirectories = false, BufferSize = 64 * 1024,
    };

    readonly struct Entry(bool dir, long len, string name, string path, DateTime modified)
    {
        public readonly bool Dir = dir;
        public readonly long Len = len;
        public readonly string Name = name;
        public readonly string Path = path;
        public readonly DateTime Modified = modified;
    }

    /// <summary>
    /// Matches Offline or either of two further attribute bits; the include predicate drops such
    /// files so their sizes are never added.
    /// </summary>
    static bool IsCloudOnly(FileAttributes a) =>
        a.HasFlag(FileAttributes.Offline) ||
        (a & (FileAttributes)0x00400000) != 0 ||
        (a & (FileAttributes)0x00040000) != 0;

    static IEnumerable<Entry> List(string dir, bool wantFilePaths, long minFileBytes = 0) =>
        new FileSystemEnumerable<Entry>(dir, (ref FileSystemEntry e) =>
        {
            if (e.IsDirectory) return new Entry(true, 0, e.FileName.ToString(), e.ToFullPath(), default);
            // Size-only mode skips name and path strings for files under minFileBytes, or for
            // every file when it is 0 or less; with 100_000_000, a 50 MB file gets empty strings
            // and a 200 MB file gets its path.
            if (!wantFilePaths && (e.Length < minFileBytes || minFileBytes <= 0)) return new Entry(false, e.Length, "", "", default);
            return new Entry(false, e.Length, e.FileName.ToString(), e.ToFullPath(), e.LastWriteTimeUtc.LocalDateTime);
        }, Opts)
        { ShouldIncludePredicate = (ref FileSystemEntry e) => e.IsDirectory || !IsCloudOnly(e.Attributes) };

    /// <summary>
    /// Counts every listed entry, folders included, and is fed in batches, so reads during a scan
    /// can lag.
    /// </summary>
    public static long FilesSeen => Interlocked.Read(ref _seen);
    static long _seen;
    public static void ResetCounter() => Interlocked.Exchange(ref _seen, 0);

    public static long FolderSize(string path, CancellationToken ct = default)
    {
        if (!Directory.Exists(path)) return 0;
        long bytes = 0, batch = 0;
        var stack = new Stack<string>();
        stack.Push(path);
        while (stack.Count > 0)
        {
            // Outside the try, so cancellation propagates while listing errors for one folder are
            // swallowed.
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            try
            {
                foreach (var e in List(dir, false))
                {
                    batch++;
                    if (e.Dir) stack.Push(e.Path); else bytes += e.Len;
                }
            }
            catch { /* unreadable subfolder: skip only it */ }
            if (batch >= 256) { Interlocked.Add(ref _seen, batch); batch = 0; }
        }
        Interlocked.Add(ref _seen, batch);
        return bytes;
    }

    public static long ParallelSize(string path, CancellationToken ct = default)
    {
        if (!Directory.Exists(path)) return 0;
        long roots = 0, seen = 0;
        var subdirs = new List<string>();
        try
        {
            foreach (var e in List(path, false))
            {
                seen++;
                if (e.Dir) subdirs.Add(e.Path); else roots += e.Len;
            }
        }
        catch { }
        Interlocked.Add(ref _seen, seen);
        long sum = 0;
        // Subfolders are sized by FolderSize on at most MaxThreads workers and summed atomically:
        // 3 root files of 10 bytes plus subfolders of 500 and 700 bytes give 30 + 1200 = 1230.
        Parallel.ForEach(subdirs, new ParallelOptions { MaxDegreeOfParallelism = MaxThreads, CancellationToken = ct },
            d => { using var _ = Background.Enter(); Interlocked.Add(ref sum, FolderSize(d, ct)); });
        return roots + sum;
    }

    public static List<FolderEntry> Children(string path, CancellationToken ct = default)
    {
        var list = new System.Collections.Concurrent.ConcurrentBag<FolderEntry>();
        IReadOnlyList<Entry> entries = [];
        // An unlistable path leaves entries empty, giving an empty result.
        try { entries = List(path, true).ToList(); }
        catch { }
        // Cancellation is rethrown; other worker failures are swallowed and the entries added so
        // far are still returned, largest first.
        try
        {
            Parallel.ForEach(entries, new ParallelOptions { MaxDegreeOfParallelism = MaxThreads, CancellationToken = ct }, e =>
            {
                using var _ = Background.Enter();
                if (e.Dir) list.Add(new FolderEntry(e.Name, e.Path, FolderSize(e.Path, ct), true));
                else list.Add(new FolderEntry(e.Name, e.Path, e.Len, false));
            });
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        return list.OrderByDescending(x => x.Bytes).ToList();
    }

    public static List<BigFile> BigFiles(IEnumerable<string> roots, long minBytes = 100_000_000, int take = 60, CancellationToken ct = default)
    {
        var found = new System.Collections.Concurrent.ConcurrentBag<BigFile>();
        Parallel.ForEach(roots.Where(Directory.Exists), new ParallelOptions { MaxDegreeOfParallelism = MaxThreads, CancellationToken = ct }, root =>
        {
            using var _ = Background.Enter();
            long pending = 0;
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var dir = stack.Pop();
                try
                {
                    foreach (var e in List(dir, false, minBytes))
                    {
                        pending++;
                        if (e.Dir)
                        {
                            // Under a root of three characters or fewer, like C:\, subfolders that
                            // PathSafety.IsProtectedTop flags are not walked; deeper folders
                            // always are.
                            if (dir.Length > 3 || !DataLens.Core.Cleanup.PathSafety.IsProtectedTop(e.Name))
                                stack.Push(e.Path);
                        }
                        else
                        {
                            if (e.Len >= minBytes)
                                found.Add(new BigFile(e.Path, e.Len, e.Modified));
                        }
                    }
                }
                catch { }
                if (pending >= 256) { Interlocked.Add(ref _seen, pending); pending = 0; }
            }
            Interlocked.Add(ref _seen, pending);
        });
        return found.OrderByDescending(f => f.Bytes).Take(take).ToList();
    }

    const int MaxThreads = 2;
}
