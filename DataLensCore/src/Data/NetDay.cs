/*
 * Per-day, per-SSID download and upload amounts, with Total as their sum.
 */
namespace DataLens.Core.Data;

public record NetDay(DateTime Date, string Ssid, double Down, double Up)
{
    public double Total => Down + Up;
}
