/*
 * Immutable record pairing an hour, an SSID and an app with download and upload totals.
 */
namespace DataLens.Core.Data;

public record AppHour(long Hour, string Ssid, string App, long Down, long Up);
