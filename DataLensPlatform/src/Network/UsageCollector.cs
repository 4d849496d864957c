using DataLens.Core.Data;
using Windows.Networking.Connectivity;

namespace DataLens.Platform.Network;

/// <summary>
/// Builds the hourly totals store from the OS's own per-hour meters.
/// </summary>
public sealed class UsageCollector(UsageDb db)
{
    /// <summary>
    /// Both filters are DoNotCare, so roaming and shared traffic are counted alike.
    /// </summary>
    private static readonly NetworkUsageStates States = new()
    {
        Roaming = TriStates.DoNotCare,
        Shared = TriStates.DoNotCare,
    };

    /// <summary>Microsoft's own history window.</summary>
    public const int MaxDays = 60;
    /// <summary>Re-read the trailing hours: the OS finalises an hour a while after
    /// it rolls over, and rows must be rewritten whole, never delta-added.</summary>
    public const int RereadHours = 6;

    private readonly AppNamer _namer = new();
    /// <summary>The watermark this sync saves: held back to within RereadHours of the first hour
    /// whose total could not be read, so the next sync reads that hour again.</summary>
    private long _mark;

    /// <summary>
    /// The argument is the Unix seconds of an hour start, not an hour count.
    /// </summary>
    public static DateTimeOffset Hour(long epochHour) => DateTimeOffset.FromUnixTimeSeconds(epochHour);

    /// <summary>
    /// Connection profiles grouped by network name. A Wi-Fi profile whose name is
    /// another profile's name plus a trailing number — as Windows registers a
    /// network that was forgotten and re-joined — is folded into that name.
    /// Every other name stands as it is.
    /// </summary>
    public static List<(string Name, List<NetworkProfile> Profiles)> Groups()
    {
        var profiles = Profiles.All();
        var names = profiles.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return profiles.GroupBy(p =>
            {
                if (!p.IsWifi) return p.Name;
                // A re-registered profile is the name plus a counter it has no
                // way of knowing is unique; strip the counter only when the
                // stripped name is itself taken by another profile.
                var m = System.Text.RegularExpressions.Regex.Match(p.Name, @"^(.*\S) \d+$");
                // Example: "Home 2" folds into "Home" only when a profile named "Home" exists.
                // "Cafe 5" with no "Cafe" stays as it is.
                return m.Success && names.Contains(m.Groups[1].Value) ? m.Groups[1].Value : p.Name;
            },
            StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.ToList()))
            .ToList();
    }

    /// <summary>Interface totals over a window. All-zero means “no meter data”,
    /// not “no traffic” — this is what tells a fresh machine to back-fill. Null means the
    /// meter could not be read.</summary>
    private static async Task<(ulong Rx, ulong Tx)?> Total(ConnectionProfile p, long from, long to)
    {
        try
        {
            var rows = await p.GetNetworkUsageAsync(Hour(from), Hour(to), DataUsageGranularity.Total, States);
            ulong rx = 0, tx = 0;
            foreach (var r in rows)
            {
                rx += r.BytesReceived;
                tx += r.BytesSent;
            }
            return (rx, tx);
        }
        catch
        {
            return null; // unreadable right now; retried next round
        }
    }

    /// <summary>Interface totals over any window, with the caller's roaming and
    /// shared filters. Failures reach the caller.</summary>
    public static async Task<(ulong Rx, ulong Tx)> RawTotal(
        ConnectionProfile p, DateTimeOffset from, DateTimeOffset to,
        TriStates roaming = TriStates.DoNotCare, TriStates shared = TriStates.DoNotCare)
    {
        var states = new NetworkUsageStates { Roaming = roaming, Shared = shared };
        var rows = await p.GetNetworkUsageAsync(from, to, DataUsageGranularity.Total, states);
        ulong rx = 0, tx = 0;
        foreach (var r in rows)
        {
            rx += r.BytesReceived;
            tx += r.BytesSent;
        }
        return (rx, tx);
    }

    /// <summary>Pull every readable hour since the last sync, re-reading the
    /// trailing hours, and move the watermark to the current hour, or only as far as lets the
    /// next sync read again an hour that could not be read.</summary>
    public async Task<int> SyncAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        long nowHour = TimeUtil.HourFloor(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        long earliest = nowHour - MaxDays * 86400L;
        long last = long.TryParse(db.GetMeta("lastSyncHour"), out var s) ? s : 0;
        // A missing or unparsable watermark means a full 60-day back-fill. Otherwise the read
        // restarts six hours (21,600 s) before the watermark, never earlier than the 60-day floor.
        long from = last == 0 ? earliest : Math.Max(earliest, last - RereadHours * 3600L);
        _mark = nowHour;

        var groups = Groups();
        int written = 0;
        // Counts the hours from the start through the current one. The floor of 1 keeps the
        // progress division from dividing by zero.
        long totalSteps = Math.Max(1, (nowHour - from) / 3600 + 1);
        long step = 0;

        for (long dayStart = from - from % 86400; dayStart <= nowHour; dayStart += 86400)
        {
            ct.ThrowIfCancellationRequested();
            long dayEnd = dayStart + 86400;

            foreach (var (name, profs) in groups)
            {
                // A day with real bytes is worth all 24 hours; an empty day costs
                // one probe per profile.
                bool any = last != 0;
                if (!any)
                {
                    foreach (var p in profs)
                    {
                        // A probe that can't be read counts as a day with bytes, so its hours are
                        // read, and held for the next sync if they fail too.
                        if (await Total(p.Profile, dayStart, dayEnd) is not { } t || t.Rx + t.Tx > 0)
                        {
                            any = true;
                            break;
                        }
                    }
                }
                if (!any) continue;

                // The bound nowHour + 3600 takes in the current, still-filling hour.
                for (long h = Math.Max(dayStart, from); h < Math.Min(dayEnd, nowHour + 3600); h += 3600)
                    written += await ReadHour(name, profs, h);
            }
            step = Math.Min(totalSteps, (Math.Min(dayEnd, nowHour) - from) / 3600);
            progress?.Report(step / (double)totalSteps);
        }

        // The watermark is set only after the loop completes. A cancellation throws first, so the
        // next run starts from the old watermark.
        db.SetMeta("lastSyncHour", _mark.ToString());
        progress?.Report(1);
        return written;
    }

    private async Task<int> ReadHour(string name, List<NetworkProfile> profs, long h)
    {
        long totalIn = 0, totalOut = 0;
        var rows = new List<(string App, long In, long Out)>();
        foreach (var p in profs)
        {
            try
            {
                // Total turns its own failures into null, so the catch below only covers the
                // per-app read and naming. An hour whose total can't be read leaves any stored row
                // as it was.
                if (await Total(p.Profile, h, h + 3600) is not { } t) { _mark = Math.Min(_mark, h + RereadHours * 3600L); return 0; }
                var (ifRx, ifTx) = t;
                totalIn += (long)ifRx; totalOut += (long)ifTx;
                // Per-app rows are fetched only for profiles with bytes in this hour.
                if (ifRx + ifTx == 0) continue;

                var attributed = await p.Profile.GetAttributedNetworkUsageAsync(Hour(h), Hour(h + 3600), States);
                foreach (var row in attributed)
                    rows.Add((_namer.Name(row.AttributionId, row.AttributionName),
                              (long)row.BytesReceived, (long)row.BytesSent));
            }
            catch
            {
                // Per-process breakdown is optional; the interface total is the source of truth.
            }
        }

        // An hour with no interface bytes writes nothing and leaves any stored row as it was.
        if (totalIn + totalOut == 0) return 0;
        db.ReplaceHour(h, name, totalIn, totalOut, rows);
        return 1;
    }
}
