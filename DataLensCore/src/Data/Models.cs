/*
 * Immutable traffic totals per time bucket, per app and per network, each deriving Total as
 * download plus upload.
 */
namespace DataLens.Core.Data;

public record SeriesPoint(DateTime Date, double Down, double Up)
{
    public double Total => Down + Up;
}

public record AppUsage(string Name, double Down, double Up)
{
    public double Total => Down + Up;
}

public record NetworkSummary(string Ssid, double Down, double Up, DateTime First, DateTime Last)
{
    public double Total => Down + Up;
}
