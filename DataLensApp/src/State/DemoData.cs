/*
 * Builds fixed sample data for a demo mode. Seed writes sixty days of hourly traffic, split per
 * network and per app, into the usage database and then records one storage figure. FakeLive
 * advances a clamped random walk kept in static fields and pushes each step into a LiveMonitor,
 * and LiveApps splits that monitor's current totals across a fixed app mix. The other methods
 * return hard-coded lists of storage categories, cleanup items, big files, changes, installed
 * apps, volumes, per-volume folders and physical disks. Volumes and Disks describe the same drive
 * letters with matching sizes.
 */
using DataLens.Core.Data;
using DataLens.Platform;
using DataLens.Platform.Disk;
using DataLens.Platform.Network;
using DataLens.Platform.Storage;

namespace DataLens.App.State;

/// <summary>
/// Demo data generator. Generates 60 days of hourly usage with daily routines
/// (office hours on weekdays, an occasional coffee shop, evenings at home),
/// a fake live speed, and sample storage, app and disk data.
/// </summary>
public static class DemoData
{
    /// <summary>
    /// Decimal gigabyte (10^9 bytes), unlike the binary 1024^3 factors used for C: in Letters and
    /// Disks.
    /// </summary>
    private const long GB = 1_000_000_000;

    /// <summary>
    /// Relative weights, not percentages: Seed divides each by their sum (85), so they need not add
    /// up to 100.
    /// </summary>
    private static readonly (string Name, double Share)[] AppMix =
    {
        ("Google Chrome", 22), ("Microsoft Edge", 8), ("YouTube", 17), ("Zoom", 9),
        ("Spotify", 8), ("OneDrive", 7), ("Steam", 5), ("Windows Update", 6), ("Slack", 3),
    };

    public static void Seed(UsageDb db)
    {
        // Fixed seed, so the sequence of random draws is identical on every run; adding or
        // reordering a draw shifts every later value.
        var r = new Random(7);
        // Anchors the series to the start of the current hour, so every generated timestamp lands
        // on an hour boundary.
        var now = TimeUtil.HourFloor(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // Days run oldest first (d = 59 down to 0) with hours ascending, giving 60 × 24 = 1440
        // hourly rows in time order that end at the current hour.
        for (var d = 59; d >= 0; d--)
        for (var h = 0; h < 24; h++)
        {
            // Offset in hours back from now: d = 0, h = 23 gives now itself; d = 0, h = 0 gives
            // now minus 23 h; d = 59, h = 0 gives now minus 1439 h.
            var ts = now - (d * 24L + (23 - h)) * 3600;
            if (ts > now) continue;
            // Hour and weekday tests use the value returned by TimeUtil.FromEpoch rather than the
            // loop index h, so the hour tested can differ from h.
            var local = TimeUtil.FromEpoch(ts);
            // Work time is Monday to Friday, 09:00 through 16:59.
            var workday = local.Hour >= 9 && local.Hour < 17
                && local.DayOfWeek is not (DayOfWeek.Sunday or DayOfWeek.Saturday);

            // Work hours win, so on a weekday that falls on a coffee-shop day (d = 4, 15, 26, 37,
            // 48 or 59) hours 12–14 still go to Office; Coffee Shop only appears when such a day
            // is a weekend.
            string net;
            if (workday) net = "Office";
            else if (d % 11 == 4 && local.Hour is > 11 and < 15) net = "Coffee Shop";
            else net = "Home Wi-Fi";

            var hod = local.Hour;
            // Hour-of-day multiplier: 00–05 gives 0.05, 06–08 gives 0.4, 09–17 gives 0.8, 18–22
            // gives 1.4 and 23 gives 0.5.
            double diurnal =
                hod < 6 ? 0.05 :
                hod < 9 ? 0.4 :
                hod < 18 ? 0.8 :
                hod < 23 ? 1.4 : 0.5;
            // The random factor lies in [0.4, 1.4), so an evening hour ranges from 0.56 to just
            // under 1.96.
            var amount = diurnal * (0.4 + r.NextDouble());
            if (local.DayOfWeek == DayOfWeek.Wednesday && local.Hour == 20) amount *= 4.0; // one big download
            // Example: an evening hour with amount 1.4 gives 126,000,000 bytes; the Wednesday
            // 20:00 boost can reach about 7.84 × 9e7 ≈ 706 MB.
            var total = (long)(amount * 9e7);                                               // ~90 MB at peak
            // Upload takes 6% to 18% of the total, and download is the remainder, so down + up
            // equals total exactly.
            var up = (long)(total * (0.06 + r.NextDouble() * 0.12));
            var down = total - up;

            var apps = new List<(string, long, long)>();
            var sum = AppMix.Sum(a => a.Share);
            foreach (var (name, share) in AppMix)
            {
                // Each app's weight is its share of 85 scaled by a random factor in [0.6, 1.4).
                // Per-app bytes therefore do not sum exactly to the hour's totals, though with the
                // 0.95 factor they average about 95%. Example: Chrome at factor 1.0 gets 22/85 ×
                // 0.95 ≈ 24.6% of download.
                var w = share / sum * (0.6 + r.NextDouble() * 0.8);
                // Tuple order is (name, download bytes, upload bytes).
                apps.Add((name, (long)(down * w * 0.95), (long)(up * w * 0.95)));
            }

            // One call per hour carries its timestamp, network name, totals and per-app rows
            // together.
            db.ReplaceHour(ts, net, down, up, apps);
        }

        // Same total and free figures as the C: entry in Letters, but written here in decimal GB.
        db.RecordStorage(500 * GB, 142 * GB, 0);
    }

    /// <summary>
    /// Fake live speed for the demo: a random walk instead of real
    /// interface counters. Call from a timer.
    /// </summary>
    private static readonly Random R = new(3);
    /// <summary>
    /// Walk state lives in static fields, so each FakeLive call continues from the previous call's
    /// values rather than restarting.
    /// </summary>
    private static double _dn = 1.1e6, _upv = 50_000;

    public static void FakeLive(LiveMonitor m)
    {
        // Each step multiplies by a factor in [0.6, 1.5), adds up to 300,000, then clamps to
        // [20,000, 6,000,000]. Example: 1.1e6 × 0.8 + 150,000 = 1,030,000.
        _dn = Math.Clamp(_dn * (0.6 + R.NextDouble() * 0.9) + R.NextDouble() * 300_000, 20_000, 6e6);
        // Same walk for upload, with an additive term up to 20,000 and bounds [5,000, 600,000].
        _upv = Math.Clamp(_upv * (0.6 + R.NextDouble() * 0.9) + R.NextDouble() * 20_000, 5_000, 6e5);
        m.Inject(_dn, _upv);
    }

    /// <summary>
    /// Per-app speeds that split the live totals across a fixed set of apps.
    /// </summary>
    public static List<AppSpeed> LiveApps(LiveMonitor l)
    {
        // Weights sum to 8.0.
        var mix = new (string Name, double Share)[]
        {
            ("Google Chrome", 5), ("Spotify", 1.2), ("Zoom", 1), ("Slack", 0.5), ("OneDrive", 0.3),
        };
        var sum = mix.Sum(x => x.Share);
        // Apps together receive 96% of Down and 90% of Up, leaving the rest unattributed. Example:
        // with Down = 1,000,000, Chrome gets 5/8 × 960,000 = 600,000.
        return mix
            .Select(x => new AppSpeed(x.Name, l.Down * 0.96 * x.Share / sum, l.Up * 0.90 * x.Share / sum))
            .ToList();
    }

    /// <summary>
    /// Sizes add to 260 GB. Each category has an empty path array, so its size comes only from the
    /// Bytes set here.
    /// </summary>
    public static List<StorageCategory> Categories() => new()
    {
        new("apps", "Applications", "apps", Array.Empty<string>()) { Bytes = 31 * GB },
        new("docs", "Documents", "doc", Array.Empty<string>()) { Bytes = 42 * GB },
        new("desktop", "Desktop", "desktop", Array.Empty<string>()) { Bytes = 3 * GB },
        new("downloads", "Downloads", "download", Array.Empty<string>()) { Bytes = 18 * GB },
        new("videos", "Videos", "film", Array.Empty<string>()) { Bytes = 36 * GB },
        new("music", "Music", "music", Array.Empty<string>()) { Bytes = 12 * GB },
        new("pictures", "Photos & Pictures", "photo", Array.Empty<string>()) { Bytes = 27 * GB },
        new("dev", "Developer (packages, SDKs, tools)", "hammer", Array.Empty<string>()) { Bytes = 24 * GB },
        new("caches", "Temp & caches", "clock", Array.Empty<string>(), Note: "Rebuilt automatically by apps") { Bytes = 7 * GB },
        new("appdata", "App data", "drive", Array.Empty<string>()) { Bytes = 22 * GB },
        new("windows", "Windows & system files", "wrench", Array.Empty<string>()) { Bytes = 38 * GB },
    };

    /// <summary>
    /// Sizes are written as millions of bytes, e.g. 8_900L × 1_000_000 = 8.9 GB. Only the two
    /// CleanupKind.Command entries carry a trailing command string.
    /// </summary>
    public static List<CleanupItem> Cleanup() => new()
    {
        new("docker", "Docker Desktop data", "Images, containers and volumes. " +
            "Prune from Docker rather than deleting the files.", "box",
            new[] { @"C:\Users\demo\AppData\Local\Docker" }, 8_900L * 1_000_000, Risk.Caution,
            CleanupKind.Command, "docker system prune -a --volumes"),
        new("node", "node_modules folders (31)",
            "Project dependencies. `npm install` restores them whenever you reopen a project.", "code",
            new[] { @"C:\Users\demo\source\app\node_modules" }, 9_600L * 1_000_000, Risk.Safe,
            CleanupKind.TrashPaths),
        new("temp", "Temporary files", "Files apps leave in your Temp folder. Files that are in use are skipped.",
            "clock", new[] { @"C:\Users\demo\AppData\Local\Temp" }, 6_900L * 1_000_000, Risk.Safe,
            CleanupKind.TrashContents),
        new("installers", "Installers & archives in Downloads", "14 .exe / .msi / .zip files. " +
            "Installers are usually not needed once the app is installed.", "box",
            new[] { @"C:\Users\demo\Downloads\setup.exe" }, 4_700L * 1_000_000, Risk.Review,
            CleanupKind.TrashPaths),
        new("nuget", "NuGet package cache", "Downloaded .NET packages. They are restored " +
            "when a project needs them.", "box",
            new[] { @"C:\Users\demo\.nuget\packages" }, 3_200L * 1_000_000, Risk.Safe,
            CleanupKind.Command, "dotnet nuget locals all --clear"),
    };

    /// <summary>
    /// Dates are computed from DateTime.Now on each call, so file ages stay fixed relative to the
    /// call. Entries are listed in non-increasing size order.
    /// </summary>
    public static List<BigFile> BigFiles() => new()
    {
        new(@"D:\SteamLibrary\steamapps\common\Starfield\Data\Starfield - Textures.ba2", 11200L * 1_000_000, DateTime.Now.AddDays(-30)),
        new(@"F:\Movies\Dune.Part.Two.2160p.mkv", 9800L * 1_000_000, DateTime.Now.AddDays(-45)),
        new(@"C:\Users\demo\Videos\Project-Render-Final.mp4", 9800L * 1_000_000, DateTime.Now.AddDays(-9)),
        new(@"E:\VirtualMachines\Win11-Dev\disk0.vhdx", 8400L * 1_000_000, DateTime.Now.AddDays(-3)),
        new(@"G:\Windows Image Backup\PC\Backup 2026-09-14.vhdx", 7100L * 1_000_000, DateTime.Now.AddDays(-77)),
        new(@"C:\Users\demo\Downloads\Windows11.iso", 5900L * 1_000_000, DateTime.Now.AddDays(-40)),
        new(@"E:\Datasets\imagenet-subset.tar", 4300L * 1_000_000, DateTime.Now.AddDays(-120)),
        new(@"I:\Shoot Exports\wedding-final-4k.mov", 3600L * 1_000_000, DateTime.Now.AddDays(-20)),
        new(@"C:\Users\demo\Documents\Archive.zip", 2100L * 1_000_000, DateTime.Now.AddDays(-120)),
        new(@"H:\Old Projects 2019-2022\client-site-backup.zip", 1400L * 1_000_000, DateTime.Now.AddDays(-900)),
    };

    /// <summary>
    /// Signed byte deltas per category label; the negative entry is −2.3 GB.
    /// </summary>
    public static List<(string Label, long Delta)> Changes() => new()
    {
        ("App data", 6200 * 1_000_000L), ("Videos", 4100 * 1_000_000L), ("Temp & caches", -2300 * 1_000_000L),
    };

    /// <summary>
    /// Sizes in bytes, e.g. Steam is 214,000 × 1,000,000 = 214 GB. 7-Zip is the only entry with a
    /// null path and a fifth argument.
    /// </summary>
    public static List<InstalledApp> Apps() => new()
    {
        new("Steam", "Valve Corporation", 214_000 * 1_000_000L, @"D:\SteamLibrary"),
        new("Docker Desktop", "Docker Inc.", 3100 * 1_000_000L, @"C:\Program Files\Docker\Docker"),
        new("DaVinci Resolve", "Blackmagic Design", 4800 * 1_000_000L, @"E:\Tools\DaVinci Resolve"),
        new("Microsoft Visual Studio Code", "Microsoft", 1200 * 1_000_000L, @"C:\Users\demo\AppData\Local\Programs\Microsoft VS Code"),
        new("Blender", "Blender Foundation", 1150 * 1_000_000L, @"E:\Tools\Blender"),
        new("Epic Games Launcher", "Epic Games, Inc.", 980 * 1_000_000L, @"D:\Epic Games\Launcher"),
        new("Google Chrome", "Google LLC", 640 * 1_000_000L, @"C:\Program Files\Google\Chrome"),
        new("Zoom", "Zoom", 410 * 1_000_000L, @"C:\Users\demo\AppData\Roaming\Zoom"),
        new("Spotify", "Spotify AB", 360 * 1_000_000L, @"C:\Users\demo\AppData\Roaming\Spotify"),
        new("7-Zip", "Igor Pavlov", 5_600_000L, null, "MsiExec.exe /X{23170F69-40C1-2702-2301-000001000000}"),
    };

    /// <summary>
    /// A new list is built from Letters on each call.
    /// </summary>
    public static List<VolumeInfo> Volumes() => Letters.Select(x => new VolumeInfo(x.Letter, x.Total, x.Free)
    {
        Label = x.Label, IsSystem = x.System, Removable = x.Removable,
    }).ToList();

    /// <summary>
    /// C: uses binary units (500 × 1024^3 = 536,870,912,000 bytes) while the other letters are
    /// decimal. Only C: is marked as system, and only I: and J: are removable.
    /// </summary>
    private static readonly (string Letter, string Label, long Total, long Free, bool System, bool Removable)[] Letters =
    {
        ("C:", "Windows", 500L * 1024 * 1024 * 1024, 142L * 1024 * 1024 * 1024, true, false),
        ("D:", "Games", 450L * 1_000_000_000, 120L * 1_000_000_000, false, false),
        ("E:", "Projects", 1000L * 1_000_000_000, 74L * 1_000_000_000, false, false),
        ("F:", "Media", 800L * 1_000_000_000, 310L * 1_000_000_000, false, false),
        ("G:", "Backups", 800L * 1_000_000_000, 520L * 1_000_000_000, false, false),
        ("H:", "Archive", 400L * 1_000_000_000, 360L * 1_000_000_000, false, false),
        ("I:", "T7 Portable", 1000L * 1_000_000_000, 880L * 1_000_000_000, false, true),
        ("J:", "SD Card", 128L * 1_000_000_000, 96L * 1_000_000_000, false, true),
    };

    /// <summary>
    /// Top-level folders for any demo volume, so every drive gets a sensible
    /// drill-down instead of the same folders everywhere.
    /// </summary>
    public static List<StorageCategory> VolumeFolders(string vol)
    {
        // Local helper: on D:, F("Mods", "box", 13) gives id "f:Mods", path "D:\Mods" and
        // 13,000,000,000 bytes.
        StorageCategory F(string n, string icon, double gb) =>
            new("f:" + n, n, icon, new[] { vol + "\\" + n }) { Bytes = (long)(gb * 1e9) };

        // Matching is exact string comparison. Any value not listed, C: included, gets the default
        // list.
        return vol switch
        {
            "D:" => new()
            {
                F("SteamLibrary", "apps", 212), F("Epic Games", "apps", 74),
                F("Battle.net", "apps", 31), F("Mods", "box", 13),
            },
            "E:" => new()
            {
                F("Projects", "code", 412), F("VirtualMachines", "box", 262),
                F("Datasets", "doc", 141), F("Tools", "hammer", 33),
            },
            "F:" => new()
            {
                F("Movies", "film", 318), F("TV Shows", "film", 121),
                F("Music", "music", 32), F("Photos", "photo", 19),
            },
            "G:" => new()
            {
                F("FileHistory", "doc", 180), F("Windows Image Backup", "drive", 100),
            },
            "H:" => new()
            {
                F("Old Projects 2019-2022", "code", 28), F("Scans", "doc", 12),
            },
            "J:" => new()
            {
                F("DCIM", "photo", 30), F("PRIVATE", "folder", 2),
            },
            _ /* I:, portable */ => new()
            {
                F("Camera Roll", "photo", 74), F("Shoot Exports", "film", 41), F("Documents", "doc", 5),
            },
        };
    }

    /// <summary>
    /// Volume letters here have no colon, and their sizes repeat those in Letters. Only the first
    /// disk has a full health record, the last has no Smart data, and only the last passes true as
    /// its final argument.
    /// </summary>
    public static List<PhysicalDiskInfo> Disks() => new()
    {
        new("Samsung SSD 980 PRO 1TB", "SSD", "NVMe", "Healthy", "OK", 1000L * 1_000_000_000, null, null, null, null, null, false)
        {
            DeviceId = 0,
            Volumes = { new DriveVolume("C", 500L * 1024 * 1024 * 1024, 142L * 1024 * 1024 * 1024), new DriveVolume("D", 450L * 1_000_000_000, 120L * 1_000_000_000) },
            Smart = new SmartData
            {
                Source = "NVMe health log", PercentUsed = 3, AvailableSparePercent = 100, SpareThreshold = 10,
                TemperatureC = 44, PowerOnHours = 2871, PowerCycles = 341, UnsafeShutdowns = 17,
                MediaErrors = 0, BytesRead = 182_000_000_000_000, BytesWritten = 78_900_000_000_000,
            },
        },
        new("Crucial MX500 1TB", "SSD", "SATA", "Healthy", "OK", 1000L * 1_000_000_000, null, null, null, null, null, false)
        {
            DeviceId = 1,
            Volumes = { new DriveVolume("E", 1000L * 1_000_000_000, 74L * 1_000_000_000) },
            Smart = new SmartData { Source = "ATA SMART", PercentUsed = 62, TemperatureC = 37, PowerOnHours = 21_460, PowerCycles = 1204, MediaErrors = 0, BytesWritten = 311_000_000_000_000 },
        },
        new("WDC WD20EZRZ 2TB", "HDD", "SATA", "Warning", "OK", 2000L * 1_000_000_000, null, null, null, null, null, false)
        {
            DeviceId = 2,
            Volumes = { new DriveVolume("F", 800L * 1_000_000_000, 310L * 1_000_000_000), new DriveVolume("G", 800L * 1_000_000_000, 520L * 1_000_000_000), new DriveVolume("H", 400L * 1_000_000_000, 360L * 1_000_000_000) },
            Smart = new SmartData { Source = "ATA SMART", TemperatureC = 41, PowerOnHours = 38_900, PowerCycles = 2760, MediaErrors = 24 },
        },
        new("Samsung PSSD T7 1TB", "SSD", "USB", "Healthy", "OK", 1000L * 1_000_000_000, null, null, null, null, null, true)
        {
            DeviceId = 3,
            Volumes = { new DriveVolume("I", 1000L * 1_000_000_000, 880L * 1_000_000_000) },
        },
    };
}
