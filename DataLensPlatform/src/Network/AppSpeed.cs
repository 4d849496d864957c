using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace DataLens.Platform.Network;

public sealed record AppSpeed(string Name, double Down, double Up);

/// Live up/down per app from the kernel's own network ETW provider. No sampling of socket tables, so short
/// sessions count, and an adapter switch does not zero anything.
public sealed class AppSpeedMonitor : IDisposable
{
    private const string Provider = "Microsoft-Windows-Kernel-Network";
    private const string SessionName = "DataLensNetworkSession";

    // Event ids counted as sent and as received traffic.
    static readonly HashSet<int> Send = new() { 10, 26, 42, 58 };
    static readonly HashSet<int> Recv = new() { 11, 27, 43, 59 };

    readonly object _lock = new();
    /// <summary>
    /// One bin per UTC second of arrival, holding each app's byte totals; at most 60 bins, and the
    /// oldest goes first.
    /// </summary>
    readonly SortedDictionary<long, Dictionary<string, (long Down, long Up)>> _bins = new();
    readonly Dictionary<int, (string Name, long Expiry)> _names = new();
    readonly AppNamer _namer = new();
    private TraceEventSession? _session;
    private Task? _worker;

    public bool Running { get; private set; }
    public string? Error { get; private set; }
    public long EventsSeen { get; private set; }
    public static bool IsSupported => TraceEventSession.IsElevated() == true;

    /// Starts the realtime session. True once it is running.
    public bool Start()
    {
        if (Running) return true;
        if (!IsSupported) { Error = "Needs administrator rights."; return false; }
        try
        {
            // A crashed earlier run can leave the session alive; a second start would otherwise fail on name.
            try { TraceEventSession.GetActiveSession(SessionName)?.Stop(); } catch { }
            // StopOnDispose makes Dispose end the kernel session, which lets Process return and
            // the worker clear Running.
            _session = new TraceEventSession(SessionName) { StopOnDispose = true };
            _session.EnableProvider(Provider);
            _session.Source.Dynamic.All += OnEvent;
            // Set before the worker starts, so a worker that ends at once leaves Running false and
            // its Error in place.
            Running = true;
            Error = null;
            _worker = Task.Run(() =>
            {
                // Process blocks until the session stops; an exception lands in Error.
                try { _session.Source.Process(); }
                catch (Exception ex) { Error = ex.Message; }
                Running = false;
            });
            return true;
        }
        catch (Exception ex) { Error = ex.Message; Running = false; return false; }
    }

    private void OnEvent(TraceEvent e)
    {
        try
        {
            if (e.ProviderName != Provider) return;
            var id = (int)e.ID;
            var isSend = Send.Contains(id);
            var isRecv = Recv.Contains(id);
            if (!isSend && !isRecv) return;
            // A missing PID or size becomes -1 or 0, which the next check drops.
            var pid = Convert.ToInt32(e.PayloadByName("PID") ?? -1);
            var size = Convert.ToInt64(e.PayloadByName("size") ?? 0);
            if (pid < 0 || size <= 0) return;
            var dst = e.PayloadStringByName("daddr") ?? "";
            var src = e.PayloadStringByName("saddr") ?? "";
            // Loopback is inter-process on the same machine, not network use
            if (IsLocal(dst) && IsLocal(src)) return;

            // The name lookup runs outside _lock, so opening a process does not hold up Top.
            var name = NameOf(pid);
            var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (_lock)
            {
                EventsSeen++;
                if (!_bins.TryGetValue(t, out var m)) { m = new Dictionary<string, (long, long)>(); _bins[t] = m; while (_bins.Count > 60) _bins.Remove(_bins.Keys.First()); }
                m.TryGetValue(name, out var cur);
                m[name] = isRecv ? (cur.Down + size, cur.Up) : (cur.Down, cur.Up + size);
            }
        }
        catch { /* one malformed payload must not kill the loop */ }
    }

    static bool IsLocal(string a) => a.StartsWith("127.") || a == "::1" || a.StartsWith("[::1]") || a == "0.0.0.0" || a == "";

    /// PID -> app name, cached for a minute. The handle goes back at once.
    string NameOf(int pid)
    {
        var now = Environment.TickCount64;
        lock (_names)
        {
            // Expiry holds the time the name was stored; after 60 seconds the PID is looked up
            // again, so a reused PID gets its new name within a minute.
            if (_names.TryGetValue(pid, out var hit) && now - hit.Expiry < 60_000) return hit.Name;
            string name;
            // PIDs 0 and 4 are named as system traffic without opening them.
            if (pid == 4 || pid == 0) name = "System and Windows Update";
            else
            {
                var path = ImagePath(pid);
                name = path == null ? $"Process {pid}" : _namer.Name(path, null);
            }
            _names[pid] = (name, now);
            return name;
        }
    }

    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder sb, ref int size);

    static string? ImagePath(int pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;            // system processes and elevated ones politely say no
        try
        {
            var sb = new StringBuilder(1024);
            var n = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    /// Mean bytes/s over the last `seconds`, biggest first.
    public List<AppSpeed> Top(int seconds = 10, int take = 8)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sum = new Dictionary<string, (long D, long U)>();
        lock (_lock)
            foreach (var (t, m) in _bins)
                if (t > now - seconds)
                    foreach (var (k, v) in m)
                    {
                        sum.TryGetValue(k, out var c);
                        sum[k] = (c.D + v.Down, c.U + v.Up);
                    }
        return sum.Select(k => new AppSpeed(k.Key, k.Value.D / (double)seconds, k.Value.U / (double)seconds))
                  .Where(a => a.Down + a.Up > 0)
                  .OrderByDescending(a => a.Down + a.Up).Take(take).ToList();
    }

    /// Scales the per-app rates down so their sum does not exceed a measured machine total; rates already
    /// within it stay unchanged. `totalDown`/`totalUp` are what the adapter measured over the same window.
    public static List<AppSpeed> CapToTotals(List<AppSpeed> apps, double totalDown, double totalUp)
    {
        var d = apps.Sum(a => a.Down);
        var u = apps.Sum(a => a.Up);
        // Example: apps summing 300 down against a total of 150 give fd = 0.5, halving each; a
        // total of 0 zeroes them all.
        var fd = d > totalDown && d > 0 ? totalDown / d : 1;
        var fu = u > totalUp && u > 0 ? totalUp / u : 1;
        return apps.Select(a => new AppSpeed(a.Name, a.Down * fd, a.Up * fu)).ToList();
    }

    public void Dispose()
    {
        try { _session?.Dispose(); } catch { }
        Running = false;
    }
}
