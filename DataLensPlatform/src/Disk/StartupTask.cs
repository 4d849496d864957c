/*
 * Turns starting at sign-in on or off for the current user by writing or removing a "DataLens"
 * value under the Run key. The stored command quotes the executable path and adds --background.
 */
using Microsoft.Win32;

namespace DataLens.Platform.Disk;

/// <summary>Start with Windows (current user, no admin).</summary>
public static class StartupTask
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool Enabled
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(Key);
            return k?.GetValue("DataLens") != null;
        }
    }

    public static void Set(bool on, string exePath)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key, writable: true)!;
        if (on) k.SetValue("DataLens", $"\"{exePath}\" --background");
        else k.DeleteValue("DataLens", throwOnMissingValue: false);
    }
}
