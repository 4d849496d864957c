using System.ComponentModel;
using System.IO;

namespace DataLens.Platform.Disk;

/// <summary>Restart the app with administrator rights only when the user asks for it.</summary>
public static class Elevation
{
    /// <summary>Starts a new instance elevated and returns true if the user accepted.</summary>
    public static bool RestartAsAdmin(string exePath)
    {
        try
        {
            // "runas" shows the UAC prompt. This only starts the new instance, so the caller must
            // exit itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath, "--elevated")
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exePath)!,
            });
            return true;
        }
        catch (Win32Exception) { return false; } // user declined the prompt
    }

    /// <summary>Back to a normal user, handing off to a non-elevated instance started
    /// through Explorer.</summary>
    public static bool RestartNormal(string exePath)
    {
        try
        {
            // Starting through Explorer gives the new process Explorer's unelevated rights instead
            // of ours. True only means the start call did not throw.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", $"\"{exePath}\"") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
