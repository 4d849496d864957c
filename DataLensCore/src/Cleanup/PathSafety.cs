using System.IO;

namespace DataLens.Core.Cleanup;

/// <summary>
/// Vet checker for file purging operations. Ensures only items within explicitly 
/// allowed user directories are permissible for deletion, and prevents tracking/following 
/// symlinks and reparse points outside specified boundaries.
/// </summary>
public sealed class PathSafety
{
    /// <summary>Top-level system names that must never be purged.</summary>
    public static readonly string[] ProtectedTop = {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users", "Recovery", "Boot",
        "EFI", "System Volume Information", "$RECYCLE.BIN", "$WinREAgent", "Documents and Settings",
        "PerfLogs", "WindowsApps", "msdownld.tmp", "Config.Msi"
    };

    private readonly string[] _roots; // Absolute path array of allowed roots
    private readonly string[] _drives; // Active drives hosting data (e.g. "D:\")

    /// <summary>Initializes PathSafety with defined allowed roots and active data drives.</summary>
    public PathSafety(IEnumerable<string> allowedRoots, IEnumerable<string>? dataDrives = null)
    {
        // Drive roots such as "C:\" are dropped (length 3 or less), so a whole drive can never be
        // an allowed root; duplicates differing only in case collapse.
        _roots = allowedRoots.Select(Normalize).Where(r => r.Length > 3).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // "D:", "D:/" and "D:\" all become "D:\"; anything not in letter-colon-backslash form is
        // discarded.
        _drives = (dataDrives ?? Array.Empty<string>())
            .Select(d => d.TrimEnd('\\', '/') + "\\")
            .Where(d => d.Length == 3 && d[1] == ':')
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Creates a PathSafety evaluator using default user directories.</summary>
    public static PathSafety ForCurrentUser(IEnumerable<string>? dataDrives = null)
    {
        string up = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new PathSafety(new[] {
            Path.Combine(up, "Downloads"), Path.Combine(up, "Documents"), Path.Combine(up, "Desktop"),
            Path.Combine(up, "Pictures"), Path.Combine(up, "Videos"), Path.Combine(up, "Music"),
            Path.Combine(up, ".nuget"), Path.Combine(up, ".gradle"), Path.Combine(up, ".cargo"), Path.Combine(up, ".npm"), Path.Combine(up, ".m2"),
            Path.Combine(up, "anaconda3"), Path.Combine(up, "source"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.GetTempPath()
        }, dataDrives);
    }

    private static string Normalize(string p)
    {
        string full = Path.GetFullPath(p);
        // Trimming "C:\" to "C:" would change its meaning, so drive roots keep their separator.
        if (full.Length <= 3) return full; // skip trailing separator on root drives (e.g. "C:\")
        return full.TrimEnd('\\', '/');
    }

    /// <summary>True if the name starts with '$' or is one of the protected top-level names.</summary>
    public static bool IsProtectedTop(string name) =>
        name.StartsWith('$') || ProtectedTop.Any(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));

    private string? DriveOf(string full) =>
        _drives.FirstOrDefault(d => full.StartsWith(d, StringComparison.OrdinalIgnoreCase));

    private bool InDataDrive(string full)
    {
        string? d = DriveOf(full);
        if (d is null) return false;
        string[] parts = full[d.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // At least a top folder plus one item is required: "D:\Media\a.mp4" passes, "D:\Media" and
        // "D:\a.mp4" do not.
        if (parts.Length < 2) return false;
        if (IsProtectedTop(parts[0])) return false;
        // A drive holding Windows\System32 is a system drive and gets no data-drive allowance.
        if (Directory.Exists(Path.Combine(d, "Windows", "System32"))) return false;
        return true;
    }

    /// <summary>True if path is within an allowed root directory or a boundary-protected data drive.</summary>
    public bool IsInsideAllowedRoot(string path)
    {
        string full; try { full = Normalize(path); } catch { return false; }
        // Any name containing two dots, such as "a..txt", is also refused.
        if (full.Contains("..")) return false;
        // Matching on root plus separator keeps "Downloads2" out of "Downloads" and never allows
        // the root itself.
        foreach (string root in _roots)
            if (full.Length > root.Length && full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        return InDataDrive(full);
    }

    /// <summary>True if path components traverse symlinks or reparse points.</summary>
    public bool CrossesLink(string path)
    {
        try
        {
            string full = Normalize(path);
            string? anchor = _roots.FirstOrDefault(r => full.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase))
                             ?? DriveOf(full);
            // Outside every root and data drive counts as crossing a link.
            if (anchor is null) return true;
            // Walks from the path upward, stopping before the anchor; missing components are
            // skipped.
            for (string cur = full; cur.Length > anchor.Length; cur = Path.GetDirectoryName(cur) ?? anchor)
            {
                if (File.Exists(cur) || Directory.Exists(cur))
                    if (File.GetAttributes(cur).HasFlag(FileAttributes.ReparsePoint)) return true;
                // Stops when there is no shorter parent, so the loop cannot spin.
                if (Path.GetDirectoryName(cur) is null || Path.GetDirectoryName(cur)!.Length >= cur.Length) break;
            }
            return false;
        }
        catch { return true; }
    }

    /// <summary>Master gate: path is allowed to delete if it sits in safe root and does not cross logical symlinks.</summary>
    public bool CanDelete(string path) => IsInsideAllowedRoot(path) && !CrossesLink(path);
}
