/*
 * Tests the drive-health parsers and scoring on hand-built input. A 512-byte NVMe health log and a
 * 512-byte ATA attribute sector are filled at fixed offsets and then parsed, PhysicalDiskInfo
 * records from the Disk helper are scored, and InstalledApp is checked for how it finds a drive
 * letter.
 */
using System.Buffers.Binary;
using DataLens.Platform.Disk;

namespace DataLens.Tests;

public class DiskTests
{
    [Fact]
    public void The_NVMe_health_log_is_read_field_by_field()
    {
        // The offsets written here are the ones the parser reads. The 310 at offset 1 comes back
        // as 36.85 °C, which is 310 minus 273.15, and a zero reading gives no temperature.
        var log = new byte[512];
        log[0] = 0x04;
        BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(1), 310);
        log[3] = 100; log[4] = 10; log[5] = 3;
        // The counters at 32 and 48 count 512,000 bytes per unit, so 2 becomes 1,024,000 bytes
        // read and 1 becomes 512,000 bytes written; a count past the signed range is clamped to
        // long.MaxValue.
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(32), 2);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(48), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(128), 2871);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(144), 17);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(160), ulong.MaxValue);

        var d = Smart.ParseNvmeHealth(log);
        Assert.Equal(4, d.CriticalWarning);
        Assert.Equal(36.85, d.TemperatureC!.Value, 2);
        Assert.Equal(100, d.AvailableSparePercent);
        Assert.Equal(10, d.SpareThreshold);
        Assert.Equal(3, d.PercentUsed);
        Assert.Equal(1_024_000, d.BytesRead);
        Assert.Equal(512_000, d.BytesWritten);
        Assert.Equal(2871, d.PowerOnHours);
        Assert.Equal(17, d.UnsafeShutdowns);
        Assert.Equal(long.MaxValue, d.MediaErrors);
        Assert.Null(Smart.ParseNvmeHealth(new byte[512]).TemperatureC);
    }

    /// <summary>
    /// Writes one 12-byte attribute entry, starting 2 bytes into the sector: the id first, the
    /// normalized value at +3 and the raw value as six little-endian bytes from +5.
    /// </summary>
    static void Attribute(byte[] sector, int slot, int id, int value, long raw)
    {
        int off = 2 + slot * 12;
        sector[off] = (byte)id;
        sector[off + 3] = (byte)value;
        for (int b = 0; b < 6; b++) sector[off + 5 + b] = (byte)(raw >> (8 * b));
    }

    [Fact]
    public void ATA_attributes_give_wear_hours_temperature_and_errors()
    {
        var s = new byte[512];
        // Only the low part of this raw value counts: the expected 1000 hours is 0x03E8, and the
        // bit set higher up is dropped.
        Attribute(s, 0, 9, 99, 0x0001_0000_03E8);
        Attribute(s, 1, 231, 0, 0);
        Attribute(s, 2, 233, 97, 0);
        // Temperature comes from the raw value's lowest byte, 0x2A or 42.
        Attribute(s, 3, 194, 60, 0x0032_0014_002A);
        Attribute(s, 4, 5, 100, 2);
        Attribute(s, 5, 197, 100, 1);
        Attribute(s, 6, 241, 100, 1000);

        // Expected results: wear 3 matches 100 minus the 97 given to id 233; errors 3 add the raw
        // 2 of id 5 and the raw 1 of id 197; and 1000 units of id 241 at 512 bytes each give
        // 512,000 written.
        var d = Smart.ParseAtaAttributes(s)!;
        Assert.Equal(3, d.PercentUsed);
        Assert.Equal(1000, d.PowerOnHours);
        Assert.Equal(42, d.TemperatureC);
        Assert.Equal(3, d.MediaErrors);
        Assert.Equal(512_000, d.BytesWritten);
        Assert.Null(Smart.ParseAtaAttributes(new byte[512]));
    }

    static PhysicalDiskInfo Disk(string health = "Healthy", string media = "SSD", double? wear = null, double? temp = null,
        SmartData? smart = null, params DriveVolume[] volumes) =>
        new("Disk", media, "NVMe", health, "OK", 1_000_000_000_000, wear, temp, 1000, 0, 0, false) { Smart = smart, Volumes = [.. volumes] };

    [Fact]
    public void Score_deducts_for_each_problem_and_clamps_at_zero()
    {
        // Scores only fall. A healthy drive with low wear keeps 100, and the failing drive's
        // deductions would pass zero, so its score is clamped at 0.
        var healthy = DiskInfo.Score(Disk(wear: 3, temp: 40, volumes: new DriveVolume("C", 100, 50)), null);
        Assert.Equal((100, "Windows: Healthy", false), (healthy.Score, healthy.Label, healthy.Limited));
        Assert.Equal(35, DiskInfo.Score(Disk("Warning", wear: 85), null).Score);
        Assert.Equal(60, DiskInfo.Score(Disk(wear: 60, temp: 75), new VolumeFree(100, 5)).Score);

        var failing = DiskInfo.Score(Disk("Unhealthy", smart: new SmartData { CriticalWarning = 1, AvailableSparePercent = 5, SpareThreshold = 10 }), null);
        Assert.Equal((0, "Windows: Unhealthy"), (failing.Score, failing.Label));
    }

    [Fact]
    public void A_drive_that_shares_no_readings_gets_a_limited_score()
    {
        // A drive that reports none of the optional readings gets a limited score and says so in
        // both its label and its first factor.
        var usb = DiskInfo.Score(new PhysicalDiskInfo("T7", "SSD", "USB", "Healthy", "OK", 1, null, null, null, null, null, true), null);
        Assert.True(usb.Limited);
        Assert.Equal(("Limited information", "Limited information"), (usb.Label, usb.Factors[0].Title));
        Assert.False(DiskInfo.Score(Disk(media: "HDD"), null).Limited);
    }

    [Fact]
    public void An_installed_apps_drive_comes_from_its_folder_or_else_its_uninstaller()
    {
        // The install folder wins, and its letter is upper-cased. Without a folder, the letter
        // comes from the quoted uninstaller path, and a network share yields no drive.
        Assert.Equal("E:", new InstalledApp("Blender", null, 0, @"e:\Tools\Blender", @"C:\x\uninstall.exe").Drive);
        Assert.Equal("D:", new InstalledApp("7-Zip", null, 0, null, "\"d:\\Apps\\7z\\uninstall.exe\" /S").Drive);
        Assert.Null(new InstalledApp("Share", null, 0, @"\\server\apps", null).Drive);
    }
}
