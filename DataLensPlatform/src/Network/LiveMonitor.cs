using System.Net.NetworkInformation;

namespace DataLens.Platform.Network;

/// <summary>
/// Per-second rates from the physical adapters' byte counters, tolerant of
/// interfaces that come and go mid-session.
/// </summary>
public sealed class LiveMonitor
{
    private readonly Dictionary<string, (long Rx, long Tx)> _last = new();
    private DateTime _lastAt = DateTime.MinValue;

    public double Down { get; private set; }
    public double Up { get; private set; }
    public long SessionDown { get; private set; }
    public long SessionUp { get; private set; }
    public double PeakDown { get; private set; }
    public double PeakUp { get; private set; }
    public DateTime Since { get; } = DateTime.Now;
    public List<LiveSample> History
    {
        // Returns a copy, so callers can enumerate it while ticks keep adding samples.
        get { lock (_lk) return _history.ToList(); }
    }

    private readonly List<LiveSample> _history = new();
    private readonly object _lk = new();

    private void AddSample(LiveSample s)
    {
        lock (_lk)
        {
            _history.Add(s);
            // Keeps only the newest 180 samples, dropping the oldest first.
            if (_history.Count > 180) _history.RemoveAt(0);
        }
    }

    public event Action? Updated;

    /// <summary>Diff against the previous snapshot only — no time base yet (the
    /// caller measures wall time). Counters that went backwards count as zero.</summary>
    public (long Rx, long Tx) Step(IEnumerable<(string Id, long Rx, long Tx)> counters)
    {
        long rx = 0, tx = 0;
        var seen = new HashSet<string>();
        foreach (var (id, a, b) in counters)
        {
            seen.Add(id);
            // A new id, or one whose counter fell (reset or re-created adapter), adds nothing this
            // step. Its reading still becomes the baseline below.
            if (_last.TryGetValue(id, out var prev) && a >= prev.Rx && b >= prev.Tx)
            {
                rx += a - prev.Rx;
                tx += b - prev.Tx;
            }
            _last[id] = (a, b);
        }

        // Interfaces that disappeared must not linger in a later delta.
        foreach (var gone in _last.Keys.Where(k => !seen.Contains(k)).ToList()) _last.Remove(gone);
        return (rx, tx);
    }

    /// <summary>Refresh without consuming a real second.</summary>
    public void Inject(double down, double up)
    {
        Down = down; Up = up;
        // Each injected value counts as one second of traffic, truncated to whole bytes.
        SessionDown += (long)down; SessionUp += (long)up;
        PeakDown = Math.Max(PeakDown, down); PeakUp = Math.Max(PeakUp, up);
        AddSample(new LiveSample(DateTime.Now, down, up));
        Updated?.Invoke();
    }

    public void Tick()
    {
        var now = DateTime.Now;
        var (rx, tx) = Step(Adapters.Physical()
            .Where(a => a.Status == OperationalStatus.Up)
            .Select(a => (a.Id, a.BytesReceived, a.BytesSent)));
        double dt = _lastAt == DateTime.MinValue ? 0 : (now - _lastAt).TotalSeconds;
        _lastAt = now;

        // The baseline has already moved, so bytes seen in a skipped step never reach the session
        // totals. Example: 5,000 bytes over 0.5 s gives Down = 10,000 bytes/s.
        if (dt <= 0.2) return; // first pass, or a stalled timer
        Down = rx / dt;
        Up = tx / dt;
        SessionDown += rx;
        SessionUp += tx;
        PeakDown = Math.Max(PeakDown, Down);
        PeakUp = Math.Max(PeakUp, Up);
        AddSample(new LiveSample(now, Down, Up));
        Updated?.Invoke();
    }
}
