using DataLens.App.Kit;
using Microsoft.UI.Dispatching;
using System.Text.Json;
using Microsoft.UI.Xaml;
using DataLens.Core.Data;
using DataLens.Core.Licensing;
using DataLens.Platform;
using DataLens.Platform.Licensing;
using DataLens.Platform.Network;

namespace DataLens.App.State;

/// <summary>JSON next to usage.db.</summary>
public sealed class Prefs
{
    public double MonthlyCapGB { get; set; }
    public bool LaunchAtLogin { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool SpeedInTray { get; set; } = true;
    /// <summary>Pauses all fetching and shows the permission screen. The only one that asks.</summary>
    public bool Onboarded { get; set; }
    public bool UseNetwork { get; set; } = true;
    public bool UseStorage { get; set; } = true;
    public bool UseSsd { get; set; } = true;

    private static string FilePath => Path.Combine(AppPaths.DataDir, "prefs.json");

    public static Prefs Load()
    {
        // A missing, unreadable or malformed file, or one holding JSON null, all give default
        // settings.
        try { return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Never serialized, so a saved file can't bring demo mode back.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Ephemeral { get; set; }

    public void Save()
    {
        if (Ephemeral) return;                 // demo never writes to the user's folder
        // Write failures are swallowed, and changes then last only for this session.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); } catch { }
    }
}

/// <summary>Physical drives and their health scores.</summary>
public sealed class SsdStore
{
    private bool _demo;
    private StorageStore _storage = null!;

    public List<DataLens.Platform.Disk.PhysicalDiskInfo> Disks { get; private set; } = [];
    public bool Loaded { get; private set; }
    public bool Loading { get; private set; }
    public void Init(bool demo, StorageStore storage) { _demo = demo; _storage = storage; }

    public event Action? Changed;

    /// <summary>Physical drives don’t change. Two-plus pages on at once shouldn’t pay this twice.</summary>
    public async Task LoadAsync()
    {
        // A second call during a load returns at once without waiting. With the SSD switch or
        // consent off, nothing is read and Loaded keeps its old value.
        if (Loading || !AppState.I.SsdOn) return;
        Loading = true; Changed?.Invoke();
        Disks = _demo
            ? DemoData.Disks()
            : await DataLens.Platform.Disk.DiskInfo.ReadAsync();
        Loaded = true; Loading = false; Changed?.Invoke();
    }

    /// <summary>Index of the drive shown.</summary>
    public int Selected { get; set; }
    /// <summary>The selected drive, clamped to the list.</summary>
    public DataLens.Platform.Disk.PhysicalDiskInfo? Current
        => Disks.Count == 0 ? null : Disks[Math.Clamp(Selected, 0, Disks.Count - 1)];

    public DataLens.Platform.Disk.HealthScore Score(DataLens.Platform.Disk.PhysicalDiskInfo d) => DataLens.Platform.Disk.DiskInfo.Score(d,
        Disks.Count == 1 ? new DataLens.Platform.Disk.VolumeFree(_storage.Volume.Total, _storage.Volume.Free) : null);
    /// <summary>One headline number for the whole computer. With more than one drive, we show the worst
    /// one that isn’t just <i>absent</i> from the report — a partial reading is still a reading, and a
    /// degraded drive is exactly the thing the dashboard should not average away.</summary>
    public DataLens.Platform.Disk.HealthScore? Score()
    {
        // With no drives there is no headline score at all.
        if (Disks.Count == 0) return null;
        var all = Disks.Select(Score).ToList();
        // Drives with a Limited score are skipped. Scores 92, 40 (limited) and 75 give 75. If
        // every drive is limited, MinBy yields null and the first drive's score is used.
        return all.Where(s => !s.Limited).MinBy(s => s.Score) ?? all[0];
    }
}

/// <summary>Owns the one DB connection, the collector and the clocks. UI subscribes to the
/// events; nothing here touches UIElements.</summary>
public sealed class AppState
{
    public static AppState I { get; } = new();

    public bool Demo { get; private set; }
    public bool StartHidden { get; private set; }
    public bool IsAdmin { get; private set; }

    public Prefs Prefs { get; private set; } = new();
    public UsageDb Db { get; private set; } = null!;
    public UsageCollector Collector { get; private set; } = null!;
    public LiveMonitor Live { get; } = new();
    public AppSpeedMonitor? AppSpeeds { get; private set; }
    public LicenseService License { get; private set; } = null!;

    public StorageStore Storage { get; } = new();
    public SsdStore Ssd { get; } = new();
    public string CurrentNetwork { get; private set; } = "…";

    public bool Importing { get; private set; }
    public double ImportProgress { get; private set; }
    public string? SyncError { get; private set; }
    public DateTime? LastSync { get; private set; }

    public event Action? DataChanged;      // new rows landed / stats refreshed
    public event Action? LiveChanged;      // every second
    public event Action? LicenseChanged;

    private DispatcherQueue _dq = null!;
    private DispatcherQueueTimer _tick = null!, _sync = null!;
    private int _ticks;
    private volatile bool _liveBusy;

    public void Init(string[] args, DispatcherQueue dq)
    {
        _dq = dq;
        Demo = args.Contains("--demo");
        IsAdmin = DataLens.Platform.Disk.DiskInfo.IsAdmin();
        StartHidden = args.Contains("--background");
        // Demo settings live only in memory; Ephemeral makes Save a no-op.
        Prefs = Demo ? new() { Ephemeral = true } : Prefs.Load();
        // --demo shows the app, not the empty state. --onboarding drives the first‑run screen instead.
        if (Demo && !args.Contains("--onboarding")) Prefs.Onboarded = true;
        // DATALENS_OFF="network ssd" shows the app with those measurements paused — how the switches get verified on screen.
        if (Demo) { var off = Environment.GetEnvironmentVariable("DATALENS_OFF"); if (!string.IsNullOrEmpty(off)) { Prefs.UseNetwork = !off.Contains("network"); Prefs.UseStorage = !off.Contains("storage"); Prefs.UseSsd = !off.Contains("ssd"); } }
        // Until the user says yes, nothing collects and nothing asks. The welcome screen is the only thing on.
        if (!Prefs.Onboarded) StartHidden = false;

        if (Demo)
        {
            // In-memory database, so demo data never reaches usage.db.
            Db = new UsageDb(":memory:");
            DemoData.Seed(Db);
            License = new LicenseService(new MemoryStore(), new HttpLicenseApi(), new WindowsMachineInfo());
            CurrentNetwork = "Home Wi-Fi";
        }
        else
        {
            Db = new UsageDb(AppPaths.UsageDb);
            License = new LicenseService(new WindowsSecretStore(), new HttpLicenseApi(), new WindowsMachineInfo());
            CurrentNetwork = "…";
            // The name stays "…" until this background lookup lands. It is written from a worker
            // thread.
            _ = Task.Run(() => CurrentNetwork = Profiles.CurrentName());
        }

        Collector = new UsageCollector(Db);
        // License changes can land on another thread; hop to the UI thread before firing.
        License.Changed += () => _dq.TryEnqueue(() => LicenseChanged?.Invoke());
        Storage.Init(Db, Demo);
        Ssd.Init(Demo, Storage);

        // The one-second tick runs in demo too, driving the fake live numbers and the hourly
        // licence refresh.
        _tick = dq.CreateTimer();
        _tick.Interval = TimeSpan.FromSeconds(1);
        _tick.Tick += (_, _) => OnTick();
        _tick.Start();

        if (!Demo)
        {
            _sync = dq.CreateTimer();
            _sync.Interval = TimeSpan.FromMinutes(5);
            // Each tick checks NetworkOn when it fires, so switching network off stops syncing
            // without stopping the timer.
            _sync.Tick += (_, _) => { if (NetworkOn) _ = SyncAsync(); };
            _sync.Start();
            ApplyFeatures(startup: true);               // AppSpeeds, then SyncAsync
            _ = License.RevalidateIfDueAsync();
        }
    }

    // While onboarding is unanswered, every work call must look as if the user said no.
    private bool Working => Demo || Prefs.Onboarded;
    public bool NetworkOn => Prefs.UseNetwork && Working;
    public bool StorageOn => Prefs.UseStorage && Working;
    public bool SsdOn => Prefs.UseSsd && Working;
    public event Action? FeaturesChanged;

    /// <summary>Applies the switches. On startup no events fire.</summary>
    public void ApplyFeatures(bool startup = false)
    {
        if (!Demo)
        {
            if (NetworkOn)
            {
                // Per-app speeds start only when elevated. Otherwise AppSpeeds stays null and
                // LiveApps returns null.
                if (IsAdmin && AppSpeeds is null) { AppSpeeds = new(); AppSpeeds.Start(); }
                _ = SyncAsync();
            }
            else
            {
                // Nulled after disposing so switching network back on builds a fresh monitor.
                AppSpeeds?.Dispose();
                AppSpeeds = null;
            }
        }
        // The page redraws per its own switches but has no way to ask for a fresh read until the next visit.
        if (!startup) { FeaturesChanged?.Invoke(); DataChanged?.Invoke(); }
    }

    private void OnTick()
    {
        _ticks++;
        // Every 3600 one-second ticks, about hourly. It runs before the demo return, so demo
        // refreshes too.
        if (_ticks % 3600 == 0) License.Refresh();

        if (Demo) { DemoData.FakeLive(Live); LiveChanged?.Invoke(); return; }

        // While a previous read is still running, this tick is dropped rather than queued. The
        // flag is volatile because the worker clears it.
        if (_liveBusy) return;
        _liveBusy = true;
        // The network name is refreshed on every tenth tick.
        var name = _ticks % 10 == 0;
        // Read on the UI thread before the hop, so the worker never reads Prefs.
        var take = NetworkOn;
        // LiveChanged fires even when the worker threw, since the continuation runs regardless.
        Task.Run(() =>
        {
            try
            {
                if (take) Live.Tick();
                if (name) CurrentNetwork = Profiles.CurrentName();
            }
            catch { }
            finally { _liveBusy = false; }
        }).ContinueWith(_ => _dq.TryEnqueue(() => LiveChanged?.Invoke()));
    }

    /// <summary>Incremental: only rows after the saved cursor. Safe to call on a timer and on open.</summary>
    public async Task SyncAsync()
    {
        if (Importing) return;
        if (!NetworkOn) return;
        // A first sync means no saved cursor. Only then is progress reported and an early refresh
        // sent.
        var first = Db.GetMeta("lastSyncHour") is null;
        Importing = true; ImportProgress = 0;
        // First sync can take several seconds. Don't let the user think the app is dead.
        if (first) _dq.TryEnqueue(() => DataChanged?.Invoke());
        try
        {
            var progress = new Progress<double>(p => ImportProgress = p);
            await Task.Run(() => Collector.SyncAsync(first ? progress : null));
            SyncError = null; LastSync = DateTime.Now;
        }
        catch (Exception ex) { SyncError = ex.Message; }
        finally { Importing = false; _dq.TryEnqueue(() => DataChanged?.Invoke()); }
    }

    /// <summary>License-based gate.</summary>
    public bool Entitled => Demo || License.IsEntitled();

    /// <summary>What's on the wire right now, per app.</summary>
    public List<AppSpeed>? LiveApps()
    {
        if (Demo) return DemoData.LiveApps(Live);
        if (AppSpeeds is not { Running: true }) return null;                   // not running
        var win = Live.History.TakeLast(10).ToList();
        // The tile shows an average; scale to that, not the instantaneous read, so the list reconciles with it.
        var down = win.Count > 0 ? win.Average(x => x.Down) : Live.Down;
        var up = win.Count > 0 ? win.Average(x => x.Up) : Live.Up;
        return AppSpeedMonitor.CapToTotals(AppSpeeds.Top(), down, up);
    }

    /// <summary>Relaunch elevated. UAC may decline.</summary>
    public bool RestartAsAdmin()
    {
        // This instance quits only after the relaunch started, so a declined prompt leaves it
        // running.
        if (DataLens.Platform.Disk.Elevation.RestartAsAdmin(Environment.ProcessPath)) { RunOnUi(Tray.Quit); return true; }
        return false; // user declined UAC
    }

    /// <summary>Relaunch as a standard user.</summary>
    public bool RestartNormal()
    {
        if (DataLens.Platform.Disk.Elevation.RestartNormal(Environment.ProcessPath)) { RunOnUi(Tray.Quit); return true; }
        return false;
    }

    /// <summary>Hop to the dispatcher from any thread.</summary>
    public void RunOnUi(Action a) => _dq.TryEnqueue(() => a());
}

/// <summary>Demo never touches the real license store.</summary>
internal sealed class MemoryStore : ISecretStore
{
    /// <summary>
    /// Entries last only for this process.
    /// </summary>
    private readonly Dictionary<string, string> _d = [];
    public string? Get(string k) => _d.GetValueOrDefault(k);
    public void Set(string k, string v) => _d[k] = v;
    public void Remove(string k) => _d.Remove(k);
}
