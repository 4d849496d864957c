/*
 * Keeps hourly network traffic per SSID, hourly traffic per app, disk storage readings, folder
 * scan snapshots and key-value settings in one SQLite file, and turns them into summaries,
 * bucketed chart series and weekday-by-hour heat grids. Hours are stored as epoch values through
 * TimeUtil, and most read methods take an optional SSID that SsidClause turns into an extra SQL
 * filter. The injected clock sets the storage cadence, snapshot cutoffs and default time windows,
 * so tests can fix the current time. Multi-row writes run inside Db.Transaction.
 */
namespace DataLens.Core.Data;

public sealed class UsageDb : IDisposable
{
    /// <summary>
    /// Name of the catch-all app row that ReplaceHour fills with device traffic not attributed to
    /// any listed app.
    /// </summary>
    public const string OtherApp = "Other";
    public const string SystemApp = "System and Windows Update";

    /// <summary>
    /// Clock used for every "now" in this class; it defaults to local time, so stored epochs follow
    /// TimeUtil's conversion of local DateTime values.
    /// </summary>
    private readonly Func<DateTime> _now;
    public SqliteDb Db { get; }

    public UsageDb(string path, Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.Now);
        Db = new SqliteDb(path);
        // Write-ahead logging lets readers query while a write transaction is open.
        Db.Exec("PRAGMA journal_mode=WAL");
        Db.Exec("CREATE TABLE IF NOT EXISTS totals(hour INTEGER, ssid TEXT, bin INTEGER, bout INTEGER, PRIMARY KEY(hour, ssid))");
        Db.Exec("CREATE TABLE IF NOT EXISTS usage(hour INTEGER, ssid TEXT, app TEXT, bin INTEGER, bout INTEGER, PRIMARY KEY(hour, ssid, app))");
        Db.Exec("CREATE INDEX IF NOT EXISTS usage_hour ON usage(hour)");
        Db.Exec("CREATE TABLE IF NOT EXISTS storage_hist(ts INTEGER PRIMARY KEY, total INTEGER, free INTEGER, purgeable INTEGER)");
        // No primary key, so one scan writes many rows that share the same ts.
        Db.Exec("CREATE TABLE IF NOT EXISTS scan_snap(ts INTEGER, key TEXT, bytes INTEGER)");
        Db.Exec("CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT)");
    }

    public string? GetMeta(string key) => Db.Query("SELECT value FROM meta WHERE key = ?", key).FirstOrDefault()?.Str("value");
    /// <summary>
    /// Overwrites any existing value for the key.
    /// </summary>
    public void SetMeta(string key, string value) => Db.Exec("INSERT OR REPLACE INTO meta(key,value) VALUES(?,?)", key, value);

    // -- writes --------------------------------------------------------------

    public void AddTotals(IEnumerable<(long hour, string ssid, long bin, long bout)> rows)
    {
        // Adds to existing rows instead of replacing them, so sending the same hour twice doubles
        // its bytes; the whole batch is applied as one transaction.
        Db.Transaction(() =>
        {
            foreach (var (hour, ssid, bytesIn, bytesOut) in rows)
                Db.Exec(
                    """
                    INSERT INTO totals(hour,ssid,bin,bout) VALUES(?,?,?,?)
                    ON CONFLICT(hour,ssid) DO UPDATE SET bin = bin + excluded.bin, bout = bout + excluded.bout
                    """,
                    hour, ssid, bytesIn, bytesOut);
        });
    }

    /// <summary>Replace one hour (device totals are authoritative; apps bucket is scaled to match).</summary>
    public void ReplaceHour(long hour, string ssid, long totalIn, long totalOut,
        IReadOnlyList<(string app, long bin, long bout)> apps)
    {
        // Summed as doubles so large byte counts add without long overflow.
        var a = apps.Sum(x => (double)x.bin);
        var b = apps.Sum(x => (double)x.bout);
        // Scale down only when apps claim more than the device total. Example: apps sum to 150
        // inbound, totalIn is 100, so fIn is about 0.667; if apps sum to 80, fIn stays 1.0. The a
        // > 0 test avoids dividing by zero.
        var fIn = a > totalIn && a > 0 ? totalIn / a : 1.0;
        var fOut = b > totalOut && b > 0 ? totalOut / b : 1.0;
        Db.Transaction(() =>
        {
            // Unlike AddTotals, the hour's totals are overwritten.
            Db.Exec("INSERT OR REPLACE INTO totals(hour,ssid,bin,bout) VALUES(?,?,?,?)", hour, ssid, totalIn, totalOut);
            // Clears earlier app rows for this hour and SSID so the rows inserted below fully
            // replace them.
            Db.Exec("DELETE FROM usage WHERE hour = ? AND ssid = ?", hour, ssid);
            long usedIn = 0, usedOut = 0;
            // Grouping merges duplicate entries for one app before scaling; the cast to long
            // truncates fractions.
            foreach (var g in apps.GroupBy(x => x.app))
            {
                var ain = (long)(g.Sum(x => (double)x.bin) * fIn);
                var aout = (long)(g.Sum(x => (double)x.bout) * fOut);
                // Apps whose scaled traffic is zero in both directions get no row.
                if (ain + aout == 0) continue;
                usedIn += ain;
                usedOut += aout;
                Db.Exec("INSERT INTO usage(hour,ssid,app,bin,bout) VALUES(?,?,?,?,?)", hour, ssid, g.Key, ain, aout);
            }
            // Traffic left after the apps goes to Other. Example: totalIn 100 with apps using 60
            // gives restIn 40. Truncation during scaling can also leave a few bytes here.
            var restIn = totalIn - usedIn;
            var restOut = totalOut - usedOut;
            // Tested on the sum, so Other may get a row where one direction is 0; a negative
            // direction is clamped to 0. The upsert adds to an app already named Other.
            if (restIn + restOut > 0)
                Db.Exec(
                    """
                    INSERT INTO usage(hour,ssid,app,bin,bout) VALUES(?,?,?,?,?)
                    ON CONFLICT(hour,ssid,app) DO UPDATE SET bin = bin + excluded.bin, bout = bout + excluded.bout
                    """,
                    hour, ssid, OtherApp, Math.Max(restIn, 0), Math.Max(restOut, 0));
        });
    }

    public void RecordStorage(long total, long free, long purgeable)
    {
        var ts = TimeUtil.ToEpoch(_now());
        // With an empty table last is 0, so the first reading is always stored.
        var last = Db.Query("SELECT MAX(ts) AS m FROM storage_hist").FirstOrDefault()?.Int("m") ?? 0;
        // Skips the write unless at least 10800 seconds have passed since the newest reading.
        if (ts - last < 3 * 3600) return; // 3-hour cadence
        Db.Exec("INSERT OR REPLACE INTO storage_hist(ts,total,free,purgeable) VALUES(?,?,?,?)", ts, total, free, purgeable);
    }

    // -- read models ---------------------------------------------------------

    private static (string clause, object[] args) SsidClause(string? ssid) =>
        ssid is null ? ("", []) : (" AND ssid = ?", [ssid]);

    /// <summary>
    /// Puts the window parameters first and the SSID parameter last, matching the placeholder order
    /// once the SSID clause is appended to the SQL.
    /// </summary>
    private static object[] Args(object[] head, object[] tail) => head.Concat(tail).ToArray();

    /// <summary>
    /// One row per SSID, ordered by total bytes, largest first, with its first and last tracked
    /// hour.
    /// </summary>
    public List<NetworkSummary> Networks() =>
        Db.Query("SELECT ssid, SUM(bin) AS bi, SUM(bout) AS bo, MIN(hour) AS f, MAX(hour) AS l FROM totals GROUP BY ssid ORDER BY SUM(bin)+SUM(bout) DESC")
          .Select(r => new NetworkSummary(r.Str("ssid"), r.Dbl("bi"), r.Dbl("bo"), TimeUtil.FromEpoch(r.Dbl("f")), TimeUtil.FromEpoch(r.Dbl("l"))))
          .ToList();

    public (double Down, double Up) Totals(string? ssid, DateTime? from, DateTime? to = null)
    {
        var (c, a) = SsidClause(ssid);
        var lo = from is null ? 0L : TimeUtil.ToEpoch(from.Value);
        // The upper bound is exclusive; by default it is an hour past now so the current partial
        // hour is counted.
        var hi = to is null ? TimeUtil.ToEpoch(_now()) + 3600 : TimeUtil.ToEpoch(to.Value);
        var r = Db.Query("SELECT SUM(bin) AS bi, SUM(bout) AS bo FROM totals WHERE hour >= ? AND hour < ?" + c, Args([lo, hi], a)).FirstOrDefault();
        return (r?.Dbl("bi") ?? 0, r?.Dbl("bo") ?? 0);
    }

    public DateTime? FirstHour(string? ssid)
    {
        var (c, a) = SsidClause(ssid);
        // WHERE 1=1 lets the SSID clause be appended with its leading AND.
        var rows = Db.Query("SELECT MIN(hour) AS m FROM totals WHERE 1=1" + c, a);
        var v = rows.FirstOrDefault()?.Dbl("m") ?? 0;
        // A zero minimum is read as no tracked data.
        return v > 0 ? TimeUtil.FromEpoch(v) : null;
    }

    /// <summary>Hour buckets for a day, days for a week or month, months for a year; otherwise picked by data span.</summary>
    public Bucket BucketFor(Period period, string? ssid)
    {
        switch (period)
        {
            case Period.Day: return Bucket.Hour;
            case Period.Week:
            case Period.Month: return Bucket.Day;
            case Period.Year: return Bucket.Month;
        }
        var now = _now();
        // With no data the span is 0, giving hourly buckets. Example: data starting 10 days ago
        // gives Day; 200 days ago gives Month.
        var span = (now - (FirstHour(ssid) ?? _now())).TotalSeconds;
        if (span <= 2 * 86400) return Bucket.Hour;
        if (span <= 150 * 86400) return Bucket.Day;
        return Bucket.Month;
    }

    private static List<SeriesPoint> Group(IEnumerable<Row> rows, Bucket b)
    {
        var dict = new Dictionary<DateTime, (double i, double o)>();
        foreach (var r in rows)
        {
            // Each hour row is added into the bucket containing it.
            var key = TimeUtil.BucketStart(TimeUtil.FromEpoch(r.Dbl("hour")), b);
            dict.TryGetValue(key, out var v);
            dict[key] = (v.i + r.Dbl("bi"), v.o + r.Dbl("bo"));
        }
        // Returned in date order, with only buckets that have data.
        return dict.OrderBy(k => k.Key).Select(k => new SeriesPoint(k.Key, k.Value.i, k.Value.o)).ToList();
    }

    public List<SeriesPoint> Series(string? ssid, Period period)
    {
        var now = _now();
        var b = BucketFor(period, ssid);
        // Falls back from the period start to the first tracked hour, then to the last 24 hours.
        var from = period.Start(now) ?? FirstHour(ssid) ?? now.AddHours(-24);
        var first = TimeUtil.BucketStart(from, b);
        var (c, a) = SsidClause(ssid);
        var grouped = Group(Db.Query(
            "SELECT hour, SUM(bin) AS bi, SUM(bout) AS bo FROM totals WHERE hour >= ?" + c + " GROUP BY hour",
            Args([TimeUtil.ToEpoch(first)], a)), b).ToDictionary(x => x.Date);
        // Fill gaps with zeros so charts show holes.
        var output = new List<SeriesPoint>();
        var cursor = first;
        // Steps from the first bucket up to and including the one holding now, at most 5000
        // points; a lookup finds data only when the cursor equals a bucket start produced by
        // Group.
        for (var guard = 0; cursor <= now && guard++ < 5000; cursor = TimeUtil.Next(cursor, b))
            output.Add(grouped.TryGetValue(cursor, out var p) ? p : new SeriesPoint(cursor, 0, 0));
        return output;
    }

    public List<AppUsage> Apps(string? ssid, Period period)
    {
        var (c, a) = SsidClause(ssid);
        var start = period.Start(_now());
        // Periods without a start read all history from epoch 0.
        var from = start.HasValue ? TimeUtil.ToEpoch(start.Value) : 0L;
        // The limit of 60 is applied before dropping zero-total apps, so fewer than 60 may come
        // back.
        return Db.Query(
                "SELECT app, SUM(bin) AS bi, SUM(bout) AS bo FROM usage WHERE hour >= ?" + c +
                " GROUP BY app ORDER BY SUM(bin)+SUM(bout) DESC LIMIT 60", Args([from], a))
            .Select(r => new AppUsage(r.Str("app"), r.Dbl("bi"), r.Dbl("bo")))
            .Where(x => x.Total > 0).ToList();
    }

    public List<SeriesPoint> AppSeries(string app, string? ssid, Period period)
    {
        var b = BucketFor(period, ssid);
        var (c, a) = SsidClause(ssid);
        var start = period.Start(_now());
        var from = start.HasValue ? TimeUtil.ToEpoch(start.Value) : 0L;
        // Unlike Series, buckets without data are left out rather than filled with zeros.
        return Group(Db.Query(
            "SELECT hour, SUM(bin) AS bi, SUM(bout) AS bo FROM usage WHERE hour >= ? AND app = ?" + c + " GROUP BY hour",
            Args([from, app], a)), b);
    }

    /// <summary>Summed usage per (weekday, hour) over the period, covering at least the last 28 days.</summary>
    public List<HeatCell> Heat(string? ssid, Period period)
    {
        var (c, a) = SsidClause(ssid);
        var now = _now();
        // Periods without a start look back 90 days.
        var from = period.Start(now) ?? now.AddDays(-90);
        // The window reaches back at least 28 days. A week therefore covers 28 days, All covers 90
        // days and Year covers the twelve calendar months from PeriodExt.Start.
        var since = from < now.AddDays(-28) ? from : now.AddDays(-28);
        var rows = Db.Query("SELECT hour, SUM(bin)+SUM(bout) AS t FROM totals WHERE hour >= ?" + c + " GROUP BY hour",
            Args([TimeUtil.ToEpoch(since)], a));
        // 168 cells indexed as weekday * 24 + hour. Example: weekday 2 at 13:00 lands in cell 61.
        var grid = new double[7 * 24];
        foreach (var r in rows)
        {
            var d = TimeUtil.FromEpoch(r.Dbl("hour"));
            grid[TimeUtil.Weekday(d) * 24 + d.Hour] += r.Dbl("t");
        }
        return Enumerable.Range(0, 7).SelectMany(w => Enumerable.Range(0, 24)
            .Select(h => new HeatCell(w, h, grid[w * 24 + h]))).ToList();
    }

    public List<NetDay> UsageBySsid(DateTime from, DateTime to, Bucket bucket)
    {
        // Half-open range [from, to), with no SSID filter.
        var rows = Db.Query("SELECT hour, ssid, SUM(bin) AS bi, SUM(bout) AS bo FROM totals WHERE hour >= ? AND hour < ? GROUP BY hour, ssid",
            TimeUtil.ToEpoch(from), TimeUtil.ToEpoch(to));
        var byBucket = new Dictionary<(DateTime, string), (double i, double o)>();
        foreach (var r in rows)
        {
            // Keyed by bucket start and SSID, so each network keeps its own sum per bucket.
            var key = (TimeUtil.BucketStart(TimeUtil.FromEpoch(r.Dbl("hour")), bucket), r.Str("ssid"));
            byBucket.TryGetValue(key, out var v);
            byBucket[key] = (v.i + r.Dbl("bi"), v.o + r.Dbl("bo"));
        }
        // Sorted by bucket only; SSIDs within a bucket are not ordered.
        return byBucket.OrderBy(k => k.Key.Item1).Select(k => new NetDay(k.Key.Item1, k.Key.Item2, k.Value.i, k.Value.o)).ToList();
    }

    public List<AppUsage> AppsBetween(DateTime from, DateTime to)
    {
        // Top 40 apps by total bytes in [from, to); zero-total apps are dropped afterwards.
        return Db.Query("SELECT app, SUM(bin) AS bi, SUM(bout) AS bo FROM usage WHERE hour >= ? AND hour < ? GROUP BY app ORDER BY SUM(bin)+SUM(bout) DESC LIMIT 40",
            TimeUtil.ToEpoch(from), TimeUtil.ToEpoch(to))
            .Select(r => new AppUsage(r.Str("app"), r.Dbl("bi"), r.Dbl("bo")))
            .Where(x => x.Total > 0).ToList();
    }

    // -- storage + snapshots -------------------------------------------------

    public (DateTime min, DateTime max)? TrackedRange()
    {
        var r = Db.Query("SELECT MIN(hour) AS a, MAX(hour) AS b FROM totals").FirstOrDefault();
        // A zero minimum means the table is empty, giving null.
        return r is not null && r.Dbl("a") > 0 ? (TimeUtil.FromEpoch(r.Dbl("a")), TimeUtil.FromEpoch(r.Dbl("b"))) : null;
    }

    public List<(DateTime ts, long total, long free)> StorageHistory() =>
        Db.Query("SELECT ts, total, free FROM storage_hist ORDER BY ts").Select(r => (TimeUtil.FromEpoch(r.Dbl("ts")), r.Int("total"), r.Int("free"))).ToList();

    public void SaveSnapshot(IReadOnlyDictionary<string, long> items)
    {
        var ts = TimeUtil.ToEpoch(_now());
        Db.Transaction(() =>
        {
            foreach (var (key, bytes) in items)
                Db.Exec("INSERT INTO scan_snap(ts,key,bytes) VALUES(?,?,?)", ts, key, bytes);
        });
        // Runs after the insert transaction and prunes snapshots more than 400 days older than
        // this one.
        Db.Exec("DELETE FROM scan_snap WHERE ts < ?", ts - 400 * 86400);
    }

    public (DateTime at, Dictionary<string, long> items)? PreviousSnapshot(int olderThanSeconds = 3600)
    {
        // Only snapshots strictly older than the cutoff count, an hour by default, so one just
        // saved is not returned.
        var cutoff = TimeUtil.ToEpoch(_now()) - olderThanSeconds;
        var at = Db.Query("SELECT MAX(ts) AS m FROM scan_snap WHERE ts < ?", cutoff).FirstOrDefault()?.Int("m") ?? 0;
        // Zero means no snapshot is old enough.
        if (at <= 0) return null;
        return (TimeUtil.FromEpoch(at), Db.Query("SELECT key, bytes FROM scan_snap WHERE ts = ?", at).ToDictionary(r => r.Str("key"), r => r.Int("bytes")));
    }

    /// <summary>
    /// Closing the database ends all use of this instance.
    /// </summary>
    public void Dispose() => Db.Dispose();
}
