/*
 * Declares the three areas DataLens can watch and ties each key to its on/off flag in Prefs. All
 * supplies the text the UI shows for each area, while Get and Set read and write the flag whose
 * key matches. A key added to All must also be added to both switches, or it reads as off and can
 * never be turned on.
 */
using DataLens.App.State;

namespace DataLens.App.Kit;

/// <summary>What DataLens may look at. Keys match DATALENS_OFF; each switch lives in Prefs.</summary>
public static class Features
{
    public static readonly IReadOnlyList<FeatureInfo> All =
    [
        new("network", "Network usage", G.Wifi, T.Cyan,
            "Data used on each network and by each app, live speed and your history.",
            "Reads Windows' own data-usage counters and your network adapters.",
            "Data Usage, History, Live Network"),
        new("storage", "Storage", G.Storage, T.Green,
            "What fills your drives, what you can safely clean up and what installed apps take.",
            "Reads folder sizes, the Recycle Bin and Windows' list of installed apps.",
            "Storage, Apps & Space, Free Up Space"),
        new("ssd", "Drive health", G.Ssd, T.Blue,
            "Wear, temperature and a health score for each drive.",
            "Reads Windows' drive reports, and the drive's own health log when run as administrator.",
            "SSD Health"),
    ];

    /// <summary>
    /// An unknown key reads as off instead of throwing.
    /// </summary>
    public static bool Get(Prefs p, string key) => key switch
    {
        "network" => p.UseNetwork,
        "storage" => p.UseStorage,
        "ssd" => p.UseSsd,
        _ => false,
    };

    public static void Set(Prefs p, string key, bool on)
    {
        // A key not listed here leaves Prefs untouched.
        switch (key)
        {
            case "network": p.UseNetwork = on; break;
            case "storage": p.UseStorage = on; break;
            case "ssd": p.UseSsd = on; break;
        }
    }
}
