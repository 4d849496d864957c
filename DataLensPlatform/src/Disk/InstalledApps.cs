using System.IO;
using Microsoft.Win32;
using DataLens.Platform.Storage;

namespace DataLens.Platform.Disk;

/// <summary>One installed app as listed in the uninstall registry.</summary>
public sealed record InstalledApp(string? Name, string? Publisher, long Bytes, string? Location, string? Uninstall = null)
{
    /// <summary>Drive letter ("C:") the app lives on, from its location or uninstall command.</summary>
    public string? Drive
    {
        get
        {
            string? Root(string? p)
            {
                if (string.IsNullOrWhiteSpace(p)) return null;
                p = p.Trim().TrimStart('"');
                // Only absolute drive paths count. Example: "\"d:\\Apps\\x.exe\" /S" gives "D:",
                // and UNC or relative paths give null.
                if (p.Length < 3 || !char.IsLetter(p[0]) || p[1] != ':' || p[2] != '\\') return null;
                return char.ToUpperInvariant(p[0]) + ":";
            }
            return Root(Location) ?? Root(Uninstall);
        }
    }
}

/// <summary>Installed apps from the uninstall registry. Sizes come from Windows'
/// EstimatedSize where there is one; otherwise the install folder is measured.</summary>
public static class InstalledApps
{
    public static List<InstalledApp> List()
    {
        // Keyed by display name, ignoring case, so an app listed in several hives or views appears
        // once.
        var found = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        })
        {
            // A hive that cannot be read is skipped and the others are still listed.
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (root == null) continue;

                foreach (var name in root.GetSubKeyNames())
                {
                    // A key that cannot be opened or read is skipped, and the rest of the hive is
                    // still listed.
                    try
                    {
                        using var k = root.OpenSubKey(name);
                        if (k == null) continue;

                        var displayName = k.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(displayName)) continue;
                        if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                        if (k.GetValue("ParentKeyName") != null) continue; // component, not the app

                        // EstimatedSize is in KB. 1024L keeps the math in long, so 2048 becomes
                        // 2,097,152 bytes without int overflow.
                        long bytes = k.GetValue("EstimatedSize") is int kb ? kb * 1024L : 0;
                        string? loc = (k.GetValue("InstallLocation") as string)?.Trim('"', ' ');
                        // The folder is measured only when there is no estimate.
                        if (bytes == 0 && !string.IsNullOrEmpty(loc) && Directory.Exists(loc))
                            bytes = Scanner.FolderSize(loc);

                        // For duplicates the larger size wins. Ties keep the first seen, starting with
                        // the 64-bit view.
                        if (!found.ContainsKey(displayName) || found[displayName].Bytes < bytes)
                            found[displayName] = new InstalledApp(displayName,
                                k.GetValue("Publisher") as string, bytes, loc,
                                k.GetValue("UninstallString") as string);
                    }
                    catch { }
                }
            }
            catch { }
        }

        return found.Values.OrderByDescending(a => a.Bytes).ToList();
    }
}
