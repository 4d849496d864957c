/*
 * Tests UsageDb on an in-memory database with a clock fixed at a local midday; H turns times into
 * the epoch values the store takes. Rows go in through AddTotals, ReplaceHour, RecordStorage and
 * SaveSnapshot and are read back through the totals, per-app, series, heat and history queries.
 * Parallel runs are switched off for the whole assembly because other tests change environment
 * variables and watch a static counter.
 */
using DataLens.Core.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataLens.Tests;

public class UsageDbTests
{
    static readonly DateTime Now = new(2026, 6, 10, 12, 30, 0, DateTimeKind.Local);
    static long H(DateTime t) => TimeUtil.ToEpoch(t);
    static UsageDb Db() => new(":memory:", () => Now);

    [Fact]
    public void Totals_and_networks_add_up_what_the_collector_stored()
    {
        using var db = Db();
        var nine = H(Now.Date.AddHours(9));
        db.AddTotals([(nine, "Home", 100, 10), (nine, "Office", 300, 30)]);
        // A second AddTotals for the same hour and network adds to the first, so Home holds 200
        // down and 20 up at nine.
        db.AddTotals([(nine, "Home", 100, 10)]);
        db.ReplaceHour(H(Now.Date.AddHours(10)), "Home", 1000, 100, []);

        // Since midnight: 200 + 300 + 1000 = 1500 down and 20 + 30 + 100 = 150 up; nothing falls
        // from eleven on. Home's total of 1320 is its 1200 down plus 120 up.
        Assert.Equal((1500d, 150d), db.Totals(null, Now.Date));
        Assert.Equal((300d, 30d), db.Totals("Office", Now.Date));
        Assert.Equal((0d, 0d), db.Totals(null, Now.Date.AddHours(11)));
        var nets = db.Networks();
        Assert.Equal(["Home", "Office"], nets.Select(n => n.Ssid));
        Assert.Equal(1320, nets[0].Total);
        Assert.Equal(Now.Date.AddHours(9), nets[0].First);
    }

    [Fact]
    public void ReplaceHour_scales_apps_down_to_the_total_keeps_the_rest_as_Other_and_replaces_a_replayed_hour()
    {
        using var db = Db();
        var nine = H(Now.Date.AddHours(9));
        // The apps claim 1250 down against 1000 measured, so both scale by 0.8, to 800 and 200.
        // Their 50 up fits within 100, and the spare 50 up goes to Other.
        db.ReplaceHour(nine, "Home", 1000, 100, [("Chrome", 1000, 20), ("Zoom", 250, 30)]);

        var apps = db.Apps(null, Period.Day).ToDictionary(a => a.Name);
        Assert.Equal((800d, 20d), (apps["Chrome"].Down, apps["Chrome"].Up));
        Assert.Equal((200d, 30d), (apps["Zoom"].Down, apps["Zoom"].Up));
        Assert.Equal((0d, 50d), (apps[UsageDb.OtherApp].Down, apps[UsageDb.OtherApp].Up));

        // Replaying the hour replaces it: totals become 500 and 50, the one app keeps 110, and
        // Other takes 400 + 40 = 440, listed largest first.
        db.ReplaceHour(nine, "Home", 500, 50, [("Chrome", 100, 10)]);
        Assert.Equal((500d, 50d), db.Totals(null, null));
        Assert.Equal([(UsageDb.OtherApp, 440d), ("Chrome", 110d)], db.Apps(null, Period.Day).Select(a => (a.Name, a.Total)));
    }

    [Fact]
    public void Series_has_a_bucket_per_day_of_the_week_with_zeros_where_nothing_was_recorded()
    {
        using var db = Db();
        db.AddTotals([(H(Now.Date.AddDays(-2).AddHours(8)), "Home", 70, 7), (H(Now.Date.AddHours(1)), "Home", 30, 3)]);

        var s = db.Series(null, Period.Week);
        Assert.Equal(Bucket.Day, db.BucketFor(Period.Week, null));
        // Eight daily buckets run from seven days back to today. Two days back is index 5 with 77,
        // today is index 7 with 33, and the other six are zero.
        Assert.Equal(Enumerable.Range(0, 8).Select(i => Now.Date.AddDays(i - 7)), s.Select(p => p.Date));
        Assert.Equal(77, s[5].Total);
        Assert.Equal(33, s[7].Total);
        Assert.Equal(6, s.Count(p => p.Total == 0));
    }

    [Fact]
    public void BucketFor_all_time_follows_how_far_back_the_data_goes()
    {
        using var db = Db();
        // With no data, all-time uses hours. Data 3 days old gives days and data 200 days old
        // gives months, judged only on the chosen network's rows, while Year used months for Home.
        Assert.Equal(Bucket.Hour, db.BucketFor(Period.All, null));
        db.AddTotals([(H(Now.AddDays(-3)), "Home", 1, 1)]);
        Assert.Equal(Bucket.Day, db.BucketFor(Period.All, null));
        db.AddTotals([(H(Now.AddDays(-200)), "Office", 1, 1)]);
        Assert.Equal(Bucket.Month, db.BucketFor(Period.All, null));
        Assert.Equal(Bucket.Day, db.BucketFor(Period.All, "Home"));
        Assert.Equal(Bucket.Month, db.BucketFor(Period.Year, "Home"));
    }

    [Fact]
    public void Apps_app_series_and_apps_between_read_usage_per_app()
    {
        using var db = Db();
        var eight = Now.Date.AddHours(8);
        db.ReplaceHour(H(eight), "Home", 100, 10, [("Chrome", 60, 6), ("Zoom", 40, 4)]);
        db.ReplaceHour(H(eight.AddHours(1)), "Office", 50, 5, [("Chrome", 50, 5)]);

        // The first app's 66 from Home and 55 from Office make 121. AppsBetween over the nine
        // o'clock hour sees only the Office row.
        Assert.Equal([("Chrome", 121d), ("Zoom", 44d)], db.Apps(null, Period.Day).Select(a => (a.Name, a.Total)));
        Assert.Equal([("Chrome", 66d), ("Zoom", 44d)], db.Apps("Home", Period.Day).Select(a => (a.Name, a.Total)));
        Assert.Equal([(eight, 66d), (eight.AddHours(1), 55d)], db.AppSeries("Chrome", null, Period.Day).Select(p => (p.Date, p.Total)));
        Assert.Equal([("Chrome", 55d)], db.AppsBetween(eight.AddHours(1), eight.AddHours(2)).Select(a => (a.Name, a.Total)));
    }

    [Fact]
    public void Heat_is_a_7_by_24_grid_reaching_back_at_least_28_days()
    {
        using var db = Db();
        var recent = Now.Date.AddDays(-20).AddHours(13);
        db.AddTotals([(H(recent), "Home", 90, 10), (H(Now.Date.AddDays(-40).AddHours(13)), "Home", 1000, 0)]);

        // Although the period is a week, the grid reaches back 28 days. The 20-day-old row's 100
        // bytes fill one cell, and the 40-day-old row is left out.
        var heat = db.Heat(null, Period.Week);
        Assert.Equal(168, heat.Count);
        var lit = Assert.Single(heat, c => c.Bytes > 0);
        Assert.Equal((TimeUtil.Weekday(recent), 13, 100d), (lit.Weekday, lit.Hour, lit.Bytes));
    }

    [Fact]
    public void UsageBySsid_sums_each_network_per_bucket_and_TrackedRange_spans_the_data()
    {
        using var db = Db();
        Assert.Null(db.TrackedRange());
        var yesterday = Now.Date.AddDays(-1);
        db.AddTotals([(H(yesterday.AddHours(8)), "Home", 10, 1), (H(yesterday.AddHours(20)), "Home", 20, 2),
                      (H(yesterday.AddHours(9)), "Office", 5, 0), (H(Now.Date.AddHours(7)), "Home", 1, 1)]);

        // Day buckets for yesterday sum Home to 10 + 1 + 20 + 2 = 33 and leave out today's row;
        // hour buckets give one row per recorded hour yesterday.
        var days = db.UsageBySsid(yesterday, Now.Date, Bucket.Day);
        Assert.Equal([(yesterday, "Home", 33d), (yesterday, "Office", 5d)], days.Select(r => (r.Date, r.Ssid, r.Total)).OrderBy(r => r.Ssid));
        Assert.Equal(3, db.UsageBySsid(yesterday, Now.Date, Bucket.Hour).Count);
        Assert.Equal((yesterday.AddHours(8), Now.Date.AddHours(7)), db.TrackedRange());
    }

    [Fact]
    public void RecordStorage_keeps_one_reading_per_three_hours()
    {
        var now = Now;
        using var db = new UsageDb(":memory:", () => now);
        db.RecordStorage(500, 100, 0);
        now = now.AddHours(2);
        db.RecordStorage(500, 90, 0);
        now = now.AddHours(1);
        // The reading two hours after the first is dropped, and the one three hours after it is
        // kept.
        db.RecordStorage(500, 80, 0);

        Assert.Equal([(Now, 100L), (now, 80L)], db.StorageHistory().Select(h => (h.ts, h.free)));
    }

    [Fact]
    public void PreviousSnapshot_skips_the_one_just_saved()
    {
        var now = Now;
        using var db = new UsageDb(":memory:", () => now);
        Assert.Null(db.PreviousSnapshot());
        db.SaveSnapshot(new Dictionary<string, long> { ["cat:docs"] = 10, ["cat:videos"] = 7 });
        now = now.AddHours(2);
        db.SaveSnapshot(new Dictionary<string, long> { ["cat:docs"] = 25 });

        // The newest snapshot is skipped, so the two-hour-old one comes back with both of its
        // entries.
        var (at, items) = db.PreviousSnapshot(3600)!.Value;
        Assert.Equal(Now, at);
        Assert.Equal(new Dictionary<string, long> { ["cat:docs"] = 10, ["cat:videos"] = 7 }, items);
    }
}
