/*
 * Builds the fixed list of storage categories, each pairing a key, label and icon name with the
 * folders it covers, resolved from the current user's profile and known system folders; some add a
 * short note.
 */
namespace DataLens.Platform.Storage;

public static class Categories
{
    /// <summary>
    /// A new list is built on each call.
    /// </summary>
    public static List<StorageCategory> Build()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Joins a folder name under the user profile, so Documents becomes the profile path plus
        // \Documents.
        string U(string s) => Path.Combine(home, s);

        // The temp path loses its trailing backslash to match the other entries; the caches
        // folders under la also lie inside la, which appdata lists, so those two categories
        // overlap.
        return
        [
            new("apps", "Applications", "apps",
                [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                 Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)]),
            new("docs", "Documents", "doc", [U("Documents")]),
            new("desktop", "Desktop", "desktop", [U("Desktop")]),
            new("downloads", "Downloads", "download", [U("Downloads")]),
            new("videos", "Videos", "film", [U("Videos")]),
            new("music", "Music", "music", [U("Music")]),
            new("pictures", "Photos & Pictures", "photo", [U("Pictures")]),
            new("dev", "Developer (packages, SDKs, tools)", "hammer",
                [U(".nuget"), U(".gradle"), U(".cargo"), U(".rustup"), U(".m2"), U(".android"),
                 U(".vscode"), U(".dotnet"), U("source"), U(".docker")]),
            new("caches", "Temp & caches", "clock",
                [Path.GetTempPath().TrimEnd('\\'),
                 Path.Combine(la, "Temp"), Path.Combine(la, "CrashDumps"),
                 Path.Combine(la, "npm-cache"), Path.Combine(la, "pip", "Cache")],
                "Rebuilt automatically by apps"),
            new("appdata", "App data", "drive",
                [la, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)]),
            new("onedrive", "OneDrive (on this PC)", "cloud", [U("OneDrive")]),
            new("windows", "Windows & system files", "wrench",
                [Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                 Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)],
                "Windows, ProgramData"),
        ];
    }
}
