/*
 * Converts between DateTime and Unix seconds and aligns times to hour, day or month buckets; Next
 * steps a bucket start forward to the following bucket.
 */
namespace DataLens.Core.Data;

/// <summary>Time buckets (时 / 日 / 月) and epoch helpers.</summary>
public static class TimeUtil
{
    /// <summary>
    /// Unspecified times are treated as local before conversion.
    /// </summary>
    public static long ToEpoch(DateTime t) =>
        new DateTimeOffset(t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Local) : t).ToUnixTimeSeconds();
    public static DateTime FromEpoch(double s) => DateTimeOffset.FromUnixTimeSeconds((long)s).LocalDateTime;
    /// <summary>
    /// Truncates to the hour for non-negative epochs, e.g. 7250 gives 7200.
    /// </summary>
    public static long HourFloor(long epoch) => epoch - epoch % 3600;

    /// <summary>
    /// Any Bucket other than Hour or Day is treated as month.
    /// </summary>
    public static DateTime BucketStart(DateTime d, Bucket b) => b switch
    {
        Bucket.Hour  => new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0, d.Kind),
        Bucket.Day   => d.Date,
        _            => new DateTime(d.Year, d.Month, 1, 0, 0, 0, d.Kind)
    };

    public static DateTime Next(DateTime d, Bucket b) => b switch
    {
        Bucket.Hour => d.AddHours(1),
        Bucket.Day  => d.AddDays(1),
        _           => d.AddMonths(1)
    };

    /// <summary>Monday=0 … Sunday=6 (pandas convention).</summary>
    public static int Weekday(DateTime d) => ((int)d.DayOfWeek + 6) % 7;
}
