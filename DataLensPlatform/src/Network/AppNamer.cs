/*
 * Turns an attribution id into a display name. Name caches each result per id under a lock and
 * calls Resolve to build it. Resolve returns a given name if it has no backslash. For file paths,
 * it turns kernel device paths into drive-letter paths through a device map built on first use,
 * then reads the file's version info. Anything else is treated as a package family name, matched
 * against Known or cleaned up by Pretty.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DataLens.Platform.Network;

/// Attribution ids as a person reads them: MicrosoftWindows.Shell.Taskbar.Hydration_cw5n1h2txyewy -> Shell Taskbar Hydration, C:\...\Teams.exe or \Device\... -> Teams (from its own version block).
public sealed class AppNamer
{
    /// <summary>
    /// Resolved names keyed by id, ignoring case; entries are added and never removed here.
    /// </summary>
    private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kernel device name to drive letter, left null until the first kernel path needs it.
    /// </summary>
    private Dictionary<string, string>? _devices;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, uint ucchMax);
    static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WhatsAppDesktop"] = "WhatsApp",
        ["SpotifyAB.SpotifyMusic"] = "Spotify",
        ["Microsoft.WindowsStore"] = "Microsoft Store",
        ["Microsoft.DesktopAppInstaller"] = "App Installer",
        ["MicrosoftTeams"] = "Microsoft Teams",
        ["Microsoft.Copilot"] = "Copilot",
        ["Disney.37853FC22B2CE"] = "Disney+",
        ["4DF9E0F8.Netflix"] = "Netflix",
        ["Microsoft.WindowsTerminal"] = "Windows Terminal",
    };

    /// Attribution id (and the name it came with) -> name.
    public string Name(string? attributionId, string? attributionName)
    {
        // With no id, the given name is used, or the fixed system label if that is blank too.
        if (string.IsNullOrWhiteSpace(attributionId))
            return string.IsNullOrWhiteSpace(attributionName) ? "System and Windows Update" : attributionName!;
        var key = attributionId!;
        lock (_cache)
        {
            // Lookup, Resolve and store all run under one lock, so concurrent callers resolve an
            // id once.
            if (_cache.TryGetValue(key, out var v)) return v;
            var name = Resolve(key, attributionName);
            _cache[key] = name;
            return name;
        }
    }

    string Resolve(string id, string? given)
    {
        // The place already names itself: "Taskbar", "Start", "File Explorer".
        if (!string.IsNullOrWhiteSpace(given) && !given.Contains('\\')) return given!;
        var low = id.ToLowerInvariant();
        // A kernel device path, or a drive path such as "C:\x.exe" where index 1 is a colon, takes
        // the file branch.
        if (low.StartsWith("\\device\\") || (low.Length > 2 && low[1] == ':'))
        {
            var dos = ToDosPath(id);
            if (dos != null && File.Exists(dos))
            {
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(dos);
                    var f = vi.FileDescription?.Trim();
                    // FileDescription counts only if it says more than the file name: "Teams" for
                    // Teams.exe is skipped in favour of ProductName.
                    if (!string.IsNullOrEmpty(f) && !f.Equals(Path.GetFileNameWithoutExtension(dos), StringComparison.OrdinalIgnoreCase)) return f!;
                    if (!string.IsNullOrWhiteSpace(vi.ProductName)) return vi.ProductName.Trim();
                }
                catch { }
                // Reached when version info throws or both fields are empty.
                return Pretty(Path.GetFileNameWithoutExtension(dos));
            }
            // An unmapped device or missing file still yields a name from the raw id, with forward
            // slashes normalised first.
            return Pretty(Path.GetFileNameWithoutExtension(id.Replace('/', '\\')));
        }
        // Background slices of Store apps arrive as SomeApp_1.2.3.4_x64__pubid
        return PackageName(id);
    }

    static string PackageName(string family)
    {
        var head = family.Split('_')[0];
        // The first entry whose key occurs anywhere in head wins.
        foreach (var (pat, name) in Known)
            if (head.Contains(pat, StringComparison.OrdinalIgnoreCase)) return name;
        var parts = head.Split('.');
        // A first dot segment that starts with a digit is dropped: "1ABC.MyApp" becomes "MyApp".
        if (parts.Length > 1 && char.IsDigit(parts[0][0])) parts = parts[1..];
        head = string.Join(' ', parts);
        // "MicrosoftWindows.Shell.Taskbar" becomes "MicrosoftWindows Shell Taskbar", then "Shell
        // Taskbar".
        head = Regex.Replace(head, "^(Microsoft|MicrosoftCorporationII|MicrosoftWindows|Windows) ", "", RegexOptions.IgnoreCase);
        return Pretty(head);
    }

    static string Pretty(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "System and Windows Update";
        // "WindowsTerminal_x" becomes "Windows Terminal x".
        s = Regex.Replace(s, "([a-z0-9])([A-Z])", "$1 $2").Replace('_', ' ').Trim();
        return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;
    }

    // Kernel path -> DOS path.
    string? ToDosPath(string id)
    {
        if (id.Length > 2 && id[1] == ':') return id;            // already DOS
        _devices ??= LoadDevices();
        foreach (var (kernel, dos) in _devices)
            if (id.StartsWith(kernel + "\\", StringComparison.OrdinalIgnoreCase))
                return dos + id[kernel.Length..];
        return null;
    }

    static Dictionary<string, string> LoadDevices()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var drv in DriveInfo.GetDrives())
        {
            // "C:\" becomes "C:", the form QueryDosDevice takes.
            var letter = drv.Name.TrimEnd('\\');
            var sb = new StringBuilder(512);
            // The answer is a null-separated list; only its first target is kept.
            if (QueryDosDevice(letter, sb, (uint)sb.Capacity) > 0)
                d[sb.ToString().Split('\0')[0]] = letter;
        }
        return d;
    }
}
