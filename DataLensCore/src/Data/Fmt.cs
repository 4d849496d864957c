/*
 * Turns raw numbers into display strings: byte counts scaled by 1000 or 1024 through one shared
 * routine, rates, fractions and second counts, plus labels and start cutoffs for each Period. All
 * numbers are formatted with the invariant culture, so separators never follow the user's locale.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace DataLens.Core.Data;

/// <summary>Byte / duration formatting.</summary>
public static class Fmt
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>Decimal sizes (1000) — headlines, matches the rest of the app.</summary>
    public static string Bytes(this double v, int? decimals = null) => Scale(v, 1000, decimals);

    /// <summary>Binary sizes (1024) — file-manager style, e.g. per-process.</summary>
    public static string Size(double v, int? decimals = null) => Scale(v, 1024, decimals);

    /// <summary>
    /// Divides the magnitude by step until it is below step or PB is reached, so larger values stay
    /// in PB. Default decimals shrink as the number grows: 1536 with step 1024 is 1.5, under 10, so
    /// "1.50 KB"; with step 1000 it is "1.54 KB"; plain bytes get none.
    /// </summary>
    private static string Scale(double v, double step, int? decimals)
    {
        double a = Math.Abs(v);
        int i = 0;
        while (a >= step && i < Units.Length - 1) { a /= step; i++; }
        int d = decimals ?? (i == 0 ? 0 : a >= 100 ? 0 : a >= 10 ? 1 : 2);
        return a.ToString("F" + d, CultureInfo.InvariantCulture) + " " + Units[i];
    }

    public static string Speed(double v) => Bytes(v) + "/s";

    /// <summary>
    /// Expects a fraction, not a percent: 0.256 gives "26%".
    /// </summary>
    public static string Percent(double v) => (v * 100).ToString("F0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Truncates to whole seconds and shows only the two largest units: 90061 gives "1d 1h", and
    /// anything under a minute gives "0m".
    /// </summary>
    public static string Duration(double seconds)
    {
        int s = (int)seconds;
        int d = s / 86400, h = s % 86400 / 3600, m = s % 3600 / 60;
        if (d > 0) return $"{d}d {h}h";
        if (h > 0) return $"{h}h {m}m";
        return $"{m}m";
    }
}

/// <summary>
/// Any Period value not listed falls to the all-time label, and Start returns null for it. Day
/// counts back a rolling 24 hours, Week and Month count back from today's midnight, and Year starts
/// on the first of the month eleven months back, so a now in March starts on April 1 of the prior
/// year.
/// </summary>
public static class PeriodExt
{
    public static string Title(this Period p) => p switch
    {
        Period.Day => "24 Hours",
        Period.Week => "7 Days",
        Period.Month => "30 Days",
        Period.Year => "12 Months",
        _ => "All Time",
    };

    public static string Short(this Period p) => p switch
    {
        Period.Day => "Today",
        Period.Week => "Week",
        Period.Month => "Month",
        Period.Year => "Year",
        _ => "All",
    };

    /// <summary>Inclusive start cutoff in local time, or null for all-time.</summary>
    public static DateTime? Start(this Period p, DateTime now) => p switch
    {
        Period.Day => now.AddHours(-24),
        Period.Week => now.Date.AddDays(-7),
        Period.Month => now.Date.AddDays(-30),
        Period.Year => new DateTime(now.Year, now.Month, 1, 0, 0, 0, now.Kind).AddMonths(-11),
        _ => null,
    };
}
