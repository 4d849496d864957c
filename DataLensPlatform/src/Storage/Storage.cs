/*
 * Reports local disks and how their space is used. VolumeList.All turns ready fixed and removable
 * drives into VolumeInfo records, flags the drive holding the system directory and lists it first.
 * TopFolders reads a root's direct children from Scanner.Children and makes each folder a
 * StorageCategory with its measured bytes. Files sitting loose in the root are pooled into one
 * extra category. BigFile and FolderEntry are plain result records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DataLens.Platform.Storage;

public sealed record VolumeInfo(string Name, long Total, long Free)
{
    public string Label { get; init; } = "";
    public bool IsSystem { get; init; }
    public bool Removable { get; init; }

    public string Root  => Name + "\\";
    /// <summary>
    /// An unlabelled drive gets a generic title: Name "D:" with no label gives "Local Disk (D:)".
    /// </summary>
    public string Title => Label.Length > 0 ? $"{Label} ({Name})" : $"Local Disk ({Name})";
    public long Used    => Total - Free;
    /// <summary>
    /// Returns 0 when Total is zero, as it is for the fallback System() builds when DriveInfo
    /// throws.
    /// </summary>
    public double UsedFraction => Total != 0 ? (double)Used / Total : 0;

    public static VolumeInfo System()
    {
        var r = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        try
        {
            var di = new DriveInfo(r);
            return new VolumeInfo(di.Name.TrimEnd('\\'), di.TotalSize, di.AvailableFreeSpace);
        }
        catch { return new VolumeInfo("C:", 0, 0); }
    }
}

public static class VolumeList
{
    public static List<VolumeInfo> All()
    {
        var sys = (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');
        var outp = new List<VolumeInfo>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Drops drives that aren't ready, aren't Fixed or Removable, or report no size; an
                // exception from one drive skips only that drive.
                if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) || d.TotalSize <= 0)
                    continue;
                var name = d.Name.TrimEnd('\\');
                outp.Add(new VolumeInfo(name, d.TotalSize, d.AvailableFreeSpace)
                {
                    Label = d.VolumeLabel ?? "",
                    IsSystem = name.Equals(sys, StringComparison.OrdinalIgnoreCase),
                    Removable = d.DriveType == DriveType.Removable,
                });
            }
            catch { }
        }
        // Sorting descending on a bool puts true first, so the system drive leads and the rest
        // follow by name.
        return outp.OrderByDescending(v => v.IsSystem).ThenBy(v => v.Name).ToList();
    }

    /// <summary>Roll a disk up into its direct child folders (exact) plus the loose files in the root.</summary>
    public static List<StorageCategory> TopFolders(string root, CancellationToken ct)
    {
        var skip = new[] { "$RECYCLE.BIN", "System Volume Information" };
        var cats = new List<StorageCategory>();
        long loose = 0;
        foreach (var c in Scanner.Children(root, ct))
        {
            if (skip.Any(s => c.Name.Equals(s, StringComparison.OrdinalIgnoreCase))) continue;
            if (c.IsDir) cats.Add(new StorageCategory("f:" + c.Name, c.Name, "folder", new[] { c.Path }) { Bytes = c.Bytes });
            else loose += c.Bytes;
        }
        // Id "f:" with no paths marks the pooled loose-file bucket, added only when root files
        // hold bytes.
        if (loose > 0) cats.Add(new StorageCategory("f:", "Files in the main folder", "doc", Array.Empty<string>()) { Bytes = loose });
        // Zero-byte categories drop out, and only the 40 largest remain.
        return cats.Where(c => c.Bytes > 0).OrderByDescending(c => c.Bytes).Take(40).ToList();
    }
}

public sealed record StorageCategory(string Id, string Name, string Icon, string[] Paths, string? Note = null)
{
    /// <summary>Measured total across Paths.</summary>
    public long Bytes { get; set; }
}

public sealed record BigFile(string Path, long Bytes, DateTime Modified)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string Drive => (System.IO.Path.GetPathRoot(Path) ?? "").TrimEnd('\\');
}

public sealed record FolderEntry(string Name, string Path, long Bytes, bool IsDir);
