using System.Linq;

namespace DataLens.Platform.Disk;

/// <summary>
/// A physical disk (actual storage device) and the volumes on it. Pure view
/// model; the score is its own type.
/// </summary>
public sealed record PhysicalDiskInfo(
    string Name,                  // "NVMe SAMSUNG MZVL2512" or "Physical disk"
    string MediaType,             // "SSD" | "HDD" | "Unspecified"
    string BusType,               // USB / NVMe / SATA / …
    string Health,                // "Healthy" | "Warning" | …
    string Operational,           // operational status text
    long Size,                    // bytes
    double? WearPercent,          // Windows' PercentLifeUsed (0..100, used = worn); null = unreported
    double? TemperatureC,         // Celsius; null = not reported
    double? PowerOnHours,         // null = not reported
    long? ReadErrors,             // cumulative read errors; null = not reported
    long? WriteErrors,            // cumulative write errors; null = not reported
    bool DetailsNeedAdmin)        // true = full detail unreadable without admin
{
    public int DeviceId { get; init; } = -1;             // matches Storage_Status
    public List<DriveVolume> Volumes { get; init; } = new();

    /// <summary>
    /// Any media type other than HDD, including Unspecified, keeps the drive eligible for a wear
    /// reading.
    /// </summary>
    public bool IsHdd => MediaType.Equals("HDD", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only a USB bus counts as external, and the comparison ignores case, so "usb" also matches.
    /// </summary>
    public bool IsExternal => BusType.Equals("USB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: volumes C and D give "C: D:", and no volumes gives an empty string.
    /// </summary>
    public string Letters =>
        Volumes.Count == 0 ? "" : string.Join(" ", Volumes.Select(v => v.Letter + ":"));

    /// <summary>Vendor SMART/NVMe-log detail; null = not available.</summary>
    public SmartData? Smart { get; init; }

    // Without a vendor log, a zero wear reading from Windows is not trusted
    // when the drive's hours are also unreported: "0 wear" is then
    // indistinguishable from "value never read".
    public bool WindowsWearUnreliable =>
        Smart is null && WearPercent == 0 && PowerOnHours is null;

    // Health indicators come from the best available source (vendor log wins
    // over Windows' StorageReliabilityCounter); null = unreported, not Healthy.
    public double? Wear => IsHdd ? null : Smart?.PercentUsed ??
        (WindowsWearUnreliable ? null : WearPercent);

    /// <summary>
    /// A vendor log that lacks a temperature still falls back to Windows' reading, and unlike Wear,
    /// HDDs are not excluded here.
    /// </summary>
    public double? Temp => Smart?.TemperatureC ?? TemperatureC;
    public double? Hours => Smart?.PowerOnHours is { } h ? h : PowerOnHours;
}

public sealed record DriveVolume(string Letter, long Total, long Free);

public sealed record ScoreFactor(string Title, string Detail, string Level);

public sealed record HealthScore(int Score, string Label, List<ScoreFactor> Factors)
{
    /// <summary>
    /// Defaults to false, so a score is treated as complete unless this is set.
    /// </summary>
    public bool Limited { get; init; }   // honesty: can't fully estimate
}
