/*
 * Reads physical drive details by running a PowerShell query, turns its JSON into PhysicalDiskInfo
 * records with volumes and the drive's own health log, and scores each drive from 0 to 100.
 * ReadAsync passes a fixed script to RunPs and reads its output through the Num, Long and Str
 * helpers. It calls Smart.Read only for drives with a device id. Score then takes one of those
 * records, plus a fallback VolumeFree, and returns a HealthScore with the factors that explain it.
 */
using System.Diagnostics;
using System.Security.Principal;
using DataLens.Core;

namespace DataLens.Platform.Disk;

/// <summary>What Windows says about the physical drives.</summary>
public static class DiskInfo
{
    /// <summary>
    /// Any failure while checking the role counts as not being an administrator.
    /// </summary>
    public static bool IsAdmin()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static string RunPs(string command)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            string[] parts = ["-NoProfile", "-NonInteractive", "-Command", command];
            foreach (var a in parts) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi)!)
            {
                // Reading stdout starts before the wait, so a large JSON output cannot fill the
                // pipe and stall the child.
                var stdoutTask = p.StandardOutput.ReadToEndAsync();
                // Drain stderr too, so a chatty child cannot block on a full pipe.
                _ = p.StandardError.ReadToEndAsync();
                // After 45 seconds the whole process tree is killed and an empty string is
                // returned, which callers treat as no data.
                if (!p.WaitForExit(45_000)) { p.Kill(entireProcessTree: true); return ""; }
                return stdoutTask.Result.Trim();
            }
        }
        catch { return ""; }
    }

    /// <summary>
    /// Task.Run keeps the blocking PowerShell call and the per-drive Smart reads off the caller's
    /// thread.
    /// </summary>
    public static Task<List<PhysicalDiskInfo>> ReadAsync() => Task.Run(() =>
    {
        var outList = new List<PhysicalDiskInfo>();
        // For each physical disk the script adds the reliability counters, with errors silenced so
        // missing counters leave W, T and P empty. V lists one entry per partition that has a
        // drive letter and a readable volume. Wrapping the output in @() makes a single disk still
        // serialise as an array.
        const string Ps = @"$d=Get-PhysicalDisk; $o=foreach($x in $d){ $r=$x|Get-StorageReliabilityCounter -ErrorAction SilentlyContinue; [pscustomobject]@{D=[int]$x.DeviceId;N=$x.FriendlyName;M=[string]$x.MediaType;B=[string]$x.BusType;H=[string]$x.HealthStatus;O=[string]$x.OperationalStatus;S=[int64]$x.Size;W=$r.Wear;T=$r.Temperature;P=$r.PowerOnHours;RE=$r.ReadErrorsTotal;WE=$r.WriteErrorsTotal;V=@(Get-Partition -DiskNumber $x.DeviceId -ErrorAction SilentlyContinue | Where-Object DriveLetter | ForEach-Object { $q=Get-Volume -DriveLetter $_.DriveLetter -ErrorAction SilentlyContinue; if($q){[pscustomobject]@{L=[string]$_.DriveLetter;S=[int64]$q.Size;F=[int64]$q.SizeRemaining}} })} }; ConvertTo-Json -InputObject @($o) -Compress -Depth 5";
        var json = RunPs(Ps);
        // A failed, timed-out or empty run yields an empty list.
        if (json.Length == 0) return outList;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            foreach (var j in doc.RootElement.EnumerateArray())
            {
                double? wear = Num(j, "W"), temp = Num(j, "T");
                // A missing D becomes -1, which stops the Smart read below.
                int devId = (int)(Long(j, "D") ?? -1);
                string busKind = Str(j, "B");
                var smart = devId >= 0 ? Smart.Read(devId, busKind) : null;
                var vols = new List<DriveVolume>();
                if (j.TryGetProperty("V", out var va))
                {
                    // V is accepted as an array or as a single object. Any other kind, such as
                    // null, gives no volumes.
                    IEnumerable<System.Text.Json.JsonElement> items = va.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.Array => va.EnumerateArray().ToList(),
                        System.Text.Json.JsonValueKind.Object => new[] { va },
                        _ => Array.Empty<System.Text.Json.JsonElement>(),
                    };
                    foreach (var e in items)
                    {
                        // A volume is kept only when L, S and F are all present and S and F are
                        // numbers. A non-string letter becomes "".
                        if (e.TryGetProperty("L", out var le) && e.TryGetProperty("S", out var se)
                            && e.TryGetProperty("F", out var fe)
                            && se.ValueKind == System.Text.Json.JsonValueKind.Number
                            && fe.ValueKind == System.Text.Json.JsonValueKind.Number)
                        {
                            vols.Add(new DriveVolume(le.GetString() ?? "", se.GetInt64(), fe.GetInt64()));
                        }
                    }
                }
                // The last argument is true only when no Smart data, wear or temperature was found
                // for the drive.
                outList.Add(new PhysicalDiskInfo(
                    Str(j, "N"), Str(j, "M"), Str(j, "B"), Str(j, "H"), Str(j, "O"),
                    Long(j, "S") ?? 0, wear, temp, Num(j, "P"), Long(j, "RE"), Long(j, "WE"),
                    smart is null && wear is null && temp is null)
                {
                    DeviceId = devId, Smart = smart, Volumes = vols,
                });
            }
        }
        catch (System.Text.Json.JsonException) { /* leave empty */ }

        return outList;
    });

    /// <summary>
    /// Returns null when the key is missing or its value is not a JSON number.
    /// </summary>
    private static double? Num(System.Text.Json.JsonElement j, string k)
    {
        if (!j.TryGetProperty(k, out var e) || e.ValueKind != System.Text.Json.JsonValueKind.Number)
            return null;
        return e.GetDouble();
    }

    /// <summary>
    /// Same rule as Num, but the value is read as a 64-bit integer.
    /// </summary>
    private static long? Long(System.Text.Json.JsonElement j, string k)
    {
        if (!j.TryGetProperty(k, out var e) || e.ValueKind != System.Text.Json.JsonValueKind.Number)
            return null;
        return e.GetInt64();
    }

    /// <summary>
    /// A missing or non-string value gives "" rather than null.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement j, string k)
        => j.TryGetProperty(k, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
            ? e.GetString()! : "";

    /// <summary>Score 0-100 from Windows' health status, free space, wear, temperature
    /// and error counters, plus the drive's own health log where it could be read.</summary>
    public static HealthScore Score(PhysicalDiskInfo d, VolumeFree? fallback)
    {
        // The score starts at 100 and each problem found subtracts a fixed amount. The result is
        // clamped at the end.
        int s = 100;
        var why = new List<ScoreFactor>();

        bool healthy = d.Health.Equals("Healthy", StringComparison.OrdinalIgnoreCase);
        if (healthy)
            why.Add(new ScoreFactor("Windows health status: Healthy",
                "Windows' own check reports no predicted failure.", "good"));
        else
        {
            // A status of Warning costs 35 points. Any other non-Healthy status, including an
            // empty one, costs 60.
            s -= d.Health.Equals("Warning", StringComparison.OrdinalIgnoreCase) ? 35 : 60;
            why.Add(new ScoreFactor($"Windows health status: {d.Health}",
                "Back up your files and check the drive.", "bad"));
        }

        // This physical drive's own volumes first, the caller's fallback only when it has none.
        VolumeFree? vf = d.Volumes.Count > 0
            ? new VolumeFree(d.Volumes.Sum(v => v.Total), d.Volumes.Sum(v => v.Free))
            : fallback;
        if (vf is { } v)
        {
            // A total of 0 counts as fully free. For example, 40 GB free of 500 GB gives 0.08,
            // which is under 10%, so 15 points are subtracted.
            double pct = v.Total == 0 ? 1 : (double)v.Free / v.Total;
            if (pct < 0.10)
            { s -= 15; why.Add(new ScoreFactor($"{pct * 100:F0}% free space",
                "Low headroom slows the drive and Windows updates. Free up space.", "warn")); }
            else why.Add(new ScoreFactor($"{pct * 100:F0}% free space",
                d.IsHdd ? "Plenty of room." : "Healthy headroom for wear-levelling and Windows updates.",
                "good"));
        }
        else why.Add(new ScoreFactor("Free space: not known for this drive",
            "Windows did not say which drive letters are on it.", "info"));

        // More than 80% of endurance used costs 30 points and more than 50% costs 10. A value of
        // exactly 50 still counts as good.
        if (d.Wear is double w)
        {
            string source = d.Smart != null
                ? $"Read from the drive ({d.Smart.Source})."
                : "As reported by Windows.";
            if (w > 80) { s -= 30; why.Add(new ScoreFactor($"{w:F0}% of rated endurance used",
                "The drive is near the end of its rated life. " + source, "bad")); }
            else if (w > 50) { s -= 10; why.Add(new ScoreFactor($"{w:F0}% of rated endurance used",
                "Past half of its rated write life. " + source, "warn")); }
            else why.Add(new ScoreFactor($"{w:F0}% of rated endurance used",
                "Plenty of write life left. " + source, "good"));
        }
        else if (d.IsHdd)
            why.Add(new ScoreFactor("Spinning hard drive: no flash wear",
                "A hard disk does not wear out by writing the way an SSD does. Its health shows in errors, temperature and age instead.",
                "info"));
        else if (d.WindowsWearUnreliable)
            why.Add(new ScoreFactor("Wear: Windows says 0%, which probably means \"not reported\"",
                "Windows shows 0 for wear when a drive does not report it. DataLens does not count that number. For a real reading use the drive maker's tool (for example Samsung Magician) or CrystalDiskInfo.",
                "info"));
        else
            why.Add(new ScoreFactor("Wear: not available",
                "This drive did not share wear with DataLens. Run as administrator to let it try the drive's own health log.",
                "info"));

        // Wear alone hides the common failure: a drive writing under its wear number
        // while its spare runs out or it overheats.
        if (d.Smart is { } sm)
        {
            // Spare capacity is judged only when both the spare level and its threshold were read.
            // A level at or below the threshold costs 30.
            if (sm.AvailableSparePercent is { } spare && sm.SpareThreshold is { } limit)
            {
                if (spare <= limit)
                { s -= 30; why.Add(new ScoreFactor($"{spare}% spare capacity left (limit {limit}%)",
                    "The reserve used to replace worn cells is almost gone.", "bad")); }
                else why.Add(new ScoreFactor($"{spare}% spare capacity available",
                    "Reserve flash used to replace worn cells.", "good"));
            }
            // Any non-zero warning byte costs 40 points and is shown in hex.
            if (sm.CriticalWarning != 0)
            { s -= 40; why.Add(new ScoreFactor("The drive raised a critical warning",
                $"Warning flags: 0x{sm.CriticalWarning:X2}. Back up your files now.", "bad")); }
            // Unsafe shutdowns never lower the score. Above 500 they are only flagged as a
            // warning.
            if (sm.UnsafeShutdowns is { } us)
                why.Add(new ScoreFactor($"{us:N0} unsafe shutdowns",
                    "Power loss or forced shutdowns while the drive was writing. A few are normal.",
                    us > 500 ? "warn" : "info"));
        }

        // A temperature above 70 °C costs 15 points.
        if (d.Temp is double t)
        {
            if (t > 70) { s -= 15; why.Add(new ScoreFactor($"Drive temperature {t:F0} °C", "Running hot. Check airflow.", "bad")); }
            else why.Add(new ScoreFactor($"Drive temperature {t:F0} °C", "Normal.", "good"));
        }

        // Media, read and write errors are added together, and any non-zero total costs 15 points
        // once. For example, 3 media errors plus 2 read errors gives 5 and a deduction of 15.
        long errs = (d.Smart?.MediaErrors ?? 0) + (d.ReadErrors ?? 0) + (d.WriteErrors ?? 0);
        if (errs > 0) { s -= 15; why.Add(new ScoreFactor($"{errs:N0} media errors", "The drive reported read, write or data-integrity errors.", "bad")); }

        // Every deduction together comes to 205, so the lowest raw score is -105, which the clamp
        // turns into 0.
        s = Math.Clamp(s, 0, 100);

        // Hard drives are never marked limited. For other drives the notice is inserted first in
        // the list.
        bool limited = d.Smart == null && d.Wear == null && d.Temp == null && !d.IsHdd;
        if (limited)
            why.Insert(0, new ScoreFactor("Limited information",
                "This drive shared no wear, temperature or health log, so the score only reflects Windows' own status and free space. It is not a full check.",
                "info"));

        // The label says "Limited information" in place of the Windows status whenever the score
        // is limited.
        return new HealthScore(s, limited
                ? "Limited information"
                : healthy ? "Windows: Healthy" : "Windows: " + d.Health, why)
            { Limited = limited };
    }
}
