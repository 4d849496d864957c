/*
 * Reads and empties the recycle bin through shell32 and sends single paths to it through the
 * Visual Basic file system helpers. Trash deletes only paths that the given PathSafety allows.
 */
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace DataLens.Platform.Storage;

public static class RecycleBin
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? root, uint flags);

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SHQUERYRBINFO
    {
        // A DWORD, held pointer-wide: the shell packs this struct to one byte only on 32-bit,
        // so the sizes sit at 4 and 12 there (20 bytes) and at 8 and 16 on 64-bit (24 bytes).
        public nint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    public static (long Bytes, long Items) Query()
    {
        // cbSize takes the marshalled size of the packed struct; a nonzero result from the call
        // gives (0, 0).
        var i = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(null, ref i) == 0 ? (i.i64Size, i.i64NumItems) : (0, 0);
    }

    /// <summary>
    /// True only when the shell call returns 0; the null root and the three flag bits are passed
    /// together on every call.
    /// </summary>
    public static bool Empty() => SHEmptyRecycleBin(IntPtr.Zero, null, 0x00000001 | 0x00000002 | 0x00000004) == 0;

    public static bool Trash(string path, DataLens.Core.Cleanup.PathSafety safety)
    {
        if (!safety.CanDelete(path)) return false;
        try
        {
            if (Directory.Exists(path))
                FileSystem.DeleteDirectory(path, UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
            else if (File.Exists(path))
                FileSystem.DeleteFile(path, UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
            else
                return false;
            // True means the delete call returned; under UICancelOption.DoNothing a cancelled
            // dialog returns normally too, and any thrown error gives false.
            return true;
        }
        catch { return false; }
    }
}
