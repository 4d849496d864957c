/*
 * Holds the storage state that screens read: system-volume category sizes, cached folder scans of
 * other volumes, cleanup items, large files and installed apps. Init must run first: in demo mode
 * it fills everything from fixtures, otherwise it paints the last saved snapshot and starts a
 * volume refresh. Outside demo mode each long operation sets its busy flag, raises Changed, works
 * off the calling thread, then clears the flag in finally, raises Changed again and schedules
 * MemoryTrim. MemoryTrim debounces a forced collection followed by a working-set trim.
 */
using DataLens.Core.Cleanup;
using DataLens.Core.Data;
using DataLens.Platform;
using DataLens.Platform.Disk;
using DataLens.Platform.Storage;

namespace DataLens.App.State;

/// <summary>Process-wide storage scan state. In demo mode, served from fixtures.</summary>
public sealed class StorageStore
{
    /// <summary>
    /// Set only by Init; ScanAsync dereferences it with !, so a non-demo Init must come before any
    /// scan.
    /// </summary>
    private UsageDb? _db;
    private bool _demo;
    /// <summary>
    /// The system scan and the volume scan each have their own source, so starting one never
    /// cancels the other; each run cancels and replaces only its own kind.
    /// </summary>
    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _volCts;

    /// <summary>Fires after any change a screen should reload from.</summary>
    public event Action? Changed;

    /// <summary>
    /// Replaced at the start of every ScanAsync run, and Used minus the category sums gives
    /// OtherBytes.
    /// </summary>
    public VolumeInfo Volume { get; private set; } = VolumeInfo.System();
    public List<StorageCategory> Categories { get; private set; } = [];
    public List<CleanupItem> Cleanup { get; private set; } = [];
    public List<BigFile> Big { get; set; } = [];
    public long OtherBytes { get; private set; }
    public List<(string Name, long Bytes)> Changes { get; private set; } = [];
    public DateTime? ChangesSince { get; private set; }

    public List<InstalledApp> Apps { get; private set; } = [];

    public PathSafety Safety { get; private set; } = PathSafety.ForCurrentUser(null);
    public List<VolumeInfo> Volumes { get; private set; } = [];
    /// <summary>
    /// Keyed case-insensitively by volume name; written only by ScanVolumeAsync and kept until a
    /// forced rescan overwrites the entry.
    /// </summary>
    private readonly Dictionary<string, (List<StorageCategory> Folders, long Other, DateTime At)> _volScans = new(StringComparer.OrdinalIgnoreCase);
    public string? SelectedName { get; set; }

    /// <summary>Which non-system volume is currently being scanned.</summary>
    public string? ScanningVolume { get; private set; }

    /// <summary>
    /// Falls back in order: the named volume, then the system volume in the list, then Volume. For
    /// example, SelectedName "E:" with no E: listed resolves to the listed system volume.
    /// </summary>
    public VolumeInfo SelectedVolume => Volumes.FirstOrDefault(v => v.Name.Equals(SelectedName, StringComparison.OrdinalIgnoreCase))
                                        ?? Volumes.FirstOrDefault(v => v.IsSystem) ?? Volume;
    /// <summary>
    /// Also true while Volumes is empty, so screens treat an empty list as being on the system
    /// drive.
    /// </summary>
    public bool OnSystemVolume => SelectedVolume.IsSystem || Volumes.Count == 0;
    public (List<StorageCategory> Folders, long Other, DateTime At)? ScanOf(string name) => _volScans.TryGetValue(name, out var s) ? s : null;

    /// <summary>Non-system, non-removable volumes — cleanup rules are built for each of these drives too.</summary>
    public List<string> DataDriveRoots => [.. Volumes.Where(v => !v.IsSystem && !v.Removable).Select(v => v.Root)];

    /// <summary>All non-system drives, including removable ones.</summary>
    public List<string> ScanDriveRoots => [.. Volumes.Where(v => !v.IsSystem).Select(v => v.Root)];
    public DateTime? LastScan { get; private set; }
    public bool Scanning { get; private set; }
    public double ScanProgress { get; private set; }

    public string? Message { get; set; }

    public void Init(UsageDb db, bool demo)
    {
        _db = db;
        _demo = demo;
        if (demo)
        {
            Volumes = DemoData.Volumes();
            Safety = new PathSafety([@"C:\Users\demo\Downloads", @"C:\Users\demo\Documents", @"C:\Users\demo\Videos"],
                                    [@"D:\", @"E:\", @"F:\", @"G:\", @"H:\"]);
            // Shifting left by 30 multiplies by 2^30, so these are 500 GiB and 142 GiB.
            Volume = new VolumeInfo("C:", 500L << 30, 142L << 30);
            Categories = DemoData.Categories();
            LastScan = DateTime.Now;
            // The loaded flags are set here because the load methods return at once in demo mode.
            Cleanup = DemoData.Cleanup(); CleanupLoaded = true;
            Big = DemoData.BigFiles();
            Changes = DemoData.Changes();
            Apps = DemoData.Apps(); AppsLoaded = true;
            OtherBytes = 19_000_000_000L;
            return;
        }

        // Until the volume list arrives, only the system volume is known
        Volumes = [Volume with { IsSystem = true }];

        // Paint last known numbers immediately so the UI isn't blank while the volumes refresh
        try
        {
            // Snapshot keys use the "cat:" + Id form that ScanAsync saves, and categories absent
            // from the snapshot keep the bytes Build gave them. Any failure is swallowed, leaving
            // empty categories and no LastScan.
            if (db.PreviousSnapshot(1) is (var at, var snap))
            {
                var cats = DataLens.Platform.Storage.Categories.Build();
                foreach (var c in cats)
                    if (snap.TryGetValue("cat:" + c.Id, out var b)) c.Bytes = b;
                Categories = cats; LastScan = at;
                // Volume here is still the initial System() value, and the result is clamped so it
                // never goes below zero.
                OtherBytes = Math.Max(0, Volume.Used - cats.Sum(c => c.Bytes));
            }
        }
        catch { }
        // Not awaited, so Init returns before the volume list arrives.
        _ = RefreshVolumesAsync();
    }

    /// <summary>Re-queries the list in the background and swaps it in only if it found something — a refresh
    /// must never cost the UI its last good answer. Gives up after 8 seconds.</summary>
    public async Task RefreshVolumesAsync()
    {
        if (_demo) return;
        var work = Task.Run(VolumeList.All);
        // After 8000 ms the result is abandoned, but the Task.Run work keeps running to its end.
        if (await Task.WhenAny(work, Task.Delay(8000)) != work) return;
        var all = await work;
        // An empty result keeps the previous list, including the single system entry Init placed
        // there.
        if (all.Count == 0) return;

        Volumes = all;

        // A removed drive's name would otherwise linger in SelectedName.
        if (SelectedName is not null && !Volumes.Any(v => v.Name.Equals(SelectedName, StringComparison.OrdinalIgnoreCase)))
            SelectedName = null;

        // Rebuilt from the new list so the current data drives are part of the path rules.
        Safety = PathSafety.ForCurrentUser(DataDriveRoots);
        Changed?.Invoke();
    }

    /// <summary>Top-level folder sizes for a non-system volume, cached per volume unless forced.</summary>
    public async Task ScanVolumeAsync(VolumeInfo v, bool force = false)
    {
        // Only one volume scan runs at a time, and the system volume is measured by ScanAsync
        // instead.
        if (v.IsSystem || ScanningVolume != null || !AppState.I.Entitled || !AppState.I.StorageOn) return;
        if (!force && _volScans.ContainsKey(v.Name)) return; // cached per-drive: switching A→B→A→B must not re-walk

        if (_demo)
        {
            var folders = DemoData.VolumeFolders(v.Name);
            // Other is used space minus the folder sums. For example, 400 GB used with folders
            // totalling 350 GB gives 50 GB.
            _volScans[v.Name] = (folders, Math.Max(0, v.Used - folders.Sum(c => c.Bytes)), DateTime.Now);
            Changed?.Invoke();
            return;
        }

        _volCts?.Cancel();
        _volCts = new();
        var ct = _volCts.Token;
        Scanner.ResetCounter();
        ScanningVolume = v.Name;
        Changed?.Invoke();
        try
        {
            // The volume list is queried again for a current Used value, falling back to the
            // passed volume when its name is no longer listed.
            var (folders, root) = await Task.Run(() => (VolumeList.TopFolders(v.Root, ct),
                VolumeList.All().FirstOrDefault(x => x.Name.Equals(v.Name, StringComparison.OrdinalIgnoreCase)) ?? v), ct);
            // A cancelled scan never reaches this line, so it leaves no cache entry and the next
            // call walks the drive again.
            _volScans[v.Name] = (folders, Math.Max(0, root.Used - folders.Sum(c => c.Bytes)), DateTime.Now);
        }
        catch (OperationCanceledException) { }
        finally
        {
            ScanningVolume = null;
            Changed?.Invoke();
            MemoryTrim.Soon();
        }
    }

    /// <summary>Safe-only total of the top-level cleanup items.</summary>
    public long Reclaimable => Cleanup.Where(c => !c.Nested && c.Risk == Risk.Safe).Sum(c => c.Bytes);

    /// <summary>All risk levels, excluding items that can't be written.</summary>
    public long ReclaimableAll => Cleanup.Where(c => !c.Nested && c.Kind != CleanupKind.RevealOnly).Sum(c => c.Bytes);
    public long RecycleBytes { get; private set; }
    public long RecycleItems { get; private set; }
    /// <summary>
    /// True when no scan has happened or the last one is more than 6 hours old. For example, a scan
    /// 7 hours ago gives true and one 5 hours ago gives false.
    /// </summary>
    public bool ScanIsStale => LastScan is not { } at || DateTime.Now - at > TimeSpan.FromHours(6);

    public async Task ScanAsync()
    {
        if (_demo || Scanning || !AppState.I.Entitled || !AppState.I.StorageOn) return;
        _cts?.Cancel();
        _cts = new();
        var ct = _cts.Token;
        Scanner.ResetCounter();
        Scanning = true;
        ScanProgress = 0;
        Message = null;
        Changed?.Invoke();
        try
        {
            // The existing category objects are reused, including those Init filled from the
            // snapshot, so their Bytes are overwritten in place.
            var cats = Categories.Count > 0 ? Categories : DataLens.Platform.Storage.Categories.Build();
            var done = 0;
            await Task.Run(() =>
            {
                Volume = VolumeInfo.System();
                // Two categories are measured at once, and cancellation throws
                // OperationCanceledException, which the catch below absorbs.
                Parallel.ForEach(cats, new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct }, c =>
                {
                    using var _ = Background.Enter();
                    // Missing folders are skipped and paths listed twice in a category, ignoring
                    // case, are counted once.
                    c.Bytes = c.Paths.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase)
                                     .Sum(p => Scanner.ParallelSize(p, ct));
                    // The counter is incremented atomically because two workers finish
                    // concurrently. For example, 3 of 12 done gives a progress of 0.25.
                    var n = Interlocked.Increment(ref done);
                    ScanProgress = (double)n / cats.Count;
                });

                // Caches under LocalAppData are counted in app data as well; subtract them there.
                {
                    using var _ = Background.Enter();
                    var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Requires Build to contain categories with the Ids "caches" and "appdata";
                    // otherwise First throws.
                    var caches = cats.First(c => c.Id == "caches");
                    var appData = cats.First(c => c.Id == "appdata");
                    var localCaches = caches.Paths.Where(p => p.StartsWith(local, StringComparison.OrdinalIgnoreCase) && Directory.Exists(p)).Distinct();
                    var localCacheBytes = localCaches.Sum(p => Scanner.FolderSize(p, ct));
                    // For example, app data of 10 GB with 3 GB of local caches becomes 7 GB, and
                    // the result never drops below zero.
                    appData.Bytes = Math.Max(0, appData.Bytes - localCacheBytes);

                    var recycle = RecycleBin.Query();
                    RecycleBytes = recycle.Bytes; RecycleItems = recycle.Items;
                }
            }, ct);

            Categories = cats;
            OtherBytes = Math.Max(0, Volume.Used - cats.Sum(c => c.Bytes));

            var snapshot = cats.ToDictionary(c => "cat:" + c.Id, c => c.Bytes);

            // Each delta is current minus previous bytes, and a category missing from the old
            // snapshot defaults to its current value, giving 0. A change from 5.0 GB to 5.2 GB
            // (200 MB) is kept, while a 50 MB change falls under the 100 MB cut.
            if (_db!.PreviousSnapshot(3600) is (var since, var prev))
            {
                ChangesSince = since;
                Changes = [.. cats.Select(c => (c.Name, c.Bytes - prev.GetValueOrDefault("cat:" + c.Id, c.Bytes)))
                                  .Where(x => Math.Abs(x.Item2) > 100_000_000)
                                  .OrderByDescending(x => Math.Abs(x.Item2))];
            }

            // Saved after the comparison so that this run is measured against the earlier snapshot
            // rather than itself.
            _db.SaveSnapshot(snapshot);
            _db.RecordStorage(Volume.Total, Volume.Free, 0);
            LastScan = DateTime.Now;
        }
        catch (OperationCanceledException) { }
        finally
        {
            Scanning = false;
            Changed?.Invoke();
            MemoryTrim.Soon();
        }
    }

    public bool CleanupLoaded { get; private set; }
    public bool AppsLoaded { get; private set; }
    public bool AppsLoading { get; private set; }

    /// <summary>Builds the cleanup list for all data drives and finds large files in the user folders and on
    /// the non-system drives.</summary>
    public async Task LoadCleanupAsync(CancellationToken ct = default)
    {
        if (_demo || CleanupLoading || !AppState.I.StorageOn) return;
        Scanner.ResetCounter();
        CleanupLoading = true;
        Changed?.Invoke();
        try
        {
            // Awaited first so that DataDriveRoots reflects the drives attached right now.
            await RefreshVolumesAsync();
            Cleanup = await CleanupCatalogue.BuildAsync(DataDriveRoots, ct);

            // Covers the listed user-profile folders plus every non-system drive, removable ones
            // included.
            var roots = new[] { "Documents", "Desktop", "Downloads", "Videos", "Music", "Pictures", "source" }
                .Select(s => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), s))
                .Concat(ScanDriveRoots).ToList();
            // Only files of at least 200,000,000 bytes are considered, and at most 120 are kept.
            Big = await Task.Run(() => Scanner.BigFiles(roots, minBytes: 200_000_000, take: 120, ct), ct);
            // Stays false when the load is cancelled, so a later call starts over.
            CleanupLoaded = true;
        }
        catch (OperationCanceledException) { }
        finally
        {
            CleanupLoading = false;
            Changed?.Invoke();
            MemoryTrim.Soon();
        }
    }

    public bool CleanupLoading { get; private set; }

    /// <summary>Loads the list of installed programs in the background.</summary>
    public async Task LoadAppsAsync()
    {
        if (_demo || AppsLoading || !AppState.I.StorageOn) return;
        Scanner.ResetCounter();
        AppsLoading = true;
        Changed?.Invoke();
        try
        {
            var apps = await Task.Run(() =>
            {
                using var g = Background.Enter();
                return InstalledApps.List();
            });
            // Any exception skips these assignments, leaving the previous list and AppsLoaded
            // unchanged.
            Apps = apps;
            AppsLoaded = true;
        }
        catch { }
        finally
        {
            AppsLoading = false;
            Changed?.Invoke();
            MemoryTrim.Soon();
        }
    }

    /// <summary>Raises Changed for callers that updated the data from outside.</summary>
    public void Notify() => Changed?.Invoke();
}

/// <summary>Working-set hygiene after large one-shot work: collect, then ask the OS to trim the working set.</summary>
public static class MemoryTrim
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

    /// <summary>
    /// 1 while a trim is scheduled or running, 0 otherwise.
    /// </summary>
    private static int _pending;

    /// <summary>Debounced — several calls in quick succession cost a single collection.</summary>
    public static void Soon()
    {
        // Exchange returns the previous value, so a call that finds 1 returns at once, since a
        // pending trim will cover it.
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // The delay lets calls arriving within 2.5 seconds share this single collection.
            await Task.Delay(2500);
            try
            {
                // Collects up to generation 2 in forced, blocking mode and compacts the heap
                // before the trim.
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                GC.WaitForPendingFinalizers();
                SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1); // -1, -1: trim the working set
            }
            catch { }
            // Reset only after the trim finishes, so a call made later schedules a new one.
            Interlocked.Exchange(ref _pending, 0);
        });
    }
}
