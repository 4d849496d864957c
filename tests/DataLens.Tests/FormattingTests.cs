/*
 * Pins down the formatting helpers and the period and time-bucket arithmetic against a fixed
 * clock, so every expected boundary is exact.
 */
using DataLens.Core.Data;

namespace DataLens.Tests;

public class FormattingTests
{
    [Fact]
    public void Fmt_scales_sizes_and_shows_fewer_decimals_as_they_grow()
    {
        // 1.50 keeps two decimals, 12.3 keeps one and 2000 keeps none; PB is the largest unit, so
        // 2e18 bytes reads 2000 PB.
        Assert.Equal("512 B", Fmt.Bytes(512));
        Assert.Equal("1.50 MB", Fmt.Bytes(1_500_000));
        Assert.Equal("12.3 GB", Fmt.Bytes(12_300_000_000));
        Assert.Equal("2000 PB", Fmt.Bytes(2e18));
        Assert.Equal("1.00 KB", Fmt.Size(-1024));
        Assert.Equal("1.00 MB/s", Fmt.Speed(1e6));
        Assert.Equal("26%", Fmt.Percent(0.256));
        // 90061 seconds is one day, one hour and 61 seconds, and only the two largest units are
        // shown; anything under a minute reads 0m.
        Assert.Equal("1d 1h", Fmt.Duration(90061));
        Assert.Equal("0m", Fmt.Duration(59.9));
    }

    [Fact]
    public void Periods_start_where_their_titles_say_and_time_buckets_floor()
    {
        var now = new DateTime(2026, 6, 10, 15, 45, 0);
        Assert.Equal(now.AddHours(-24), Period.Day.Start(now));
        // Week and Month start at midnight 7 and 30 days back. Year starts on the first of the
        // month eleven months back, which is why its title reads 12 Months.
        Assert.Equal(new DateTime(2026, 6, 3), Period.Week.Start(now));
        Assert.Equal(new DateTime(2026, 5, 11), Period.Month.Start(now));
        Assert.Equal(new DateTime(2025, 7, 1), Period.Year.Start(now));
        Assert.Null(Period.All.Start(now));
        Assert.Equal(["Today", "Week", "Month", "Year", "All"], Enum.GetValues<Period>().Select(p => p.Short()));
        Assert.Equal("12 Months", Period.Year.Title());

        Assert.Equal(new DateTime(2026, 6, 10, 15, 0, 0), TimeUtil.BucketStart(now, Bucket.Hour));
        Assert.Equal(new DateTime(2026, 6, 1), TimeUtil.BucketStart(now, Bucket.Month));
        Assert.Equal(new DateTime(2026, 7, 1), TimeUtil.Next(new DateTime(2026, 6, 1), Bucket.Month));
        // Weekday counts from Monday as 0, so this Wednesday is 2 and that Sunday is 6.
        Assert.Equal(2, TimeUtil.Weekday(now));
        Assert.Equal(6, TimeUtil.Weekday(new DateTime(2026, 6, 14)));
        Assert.Equal(7200, TimeUtil.HourFloor(7265));
        Assert.Equal(now, TimeUtil.FromEpoch(TimeUtil.ToEpoch(now)));
    }
}
