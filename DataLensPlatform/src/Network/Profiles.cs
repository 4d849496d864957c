using System.Net.NetworkInformation;
using System.Net.Sockets;
using Windows.Networking.Connectivity;

namespace DataLens.Platform.Network;

/// One adapter as the UI sees it.
public sealed record NetworkProfile(ConnectionProfile? Profile, string Name, bool IsWifi, string? AdapterId, bool Connected);

/// What each connection profile is called.
public static class Profiles
{
    /// Wifi profiles know their SSID; anything else gives null.
    public static string? Ssid(ConnectionProfile p)
    {
        try
        {
            if (!p.IsWlanConnectionProfile) return null;
            var s = p.WlanConnectionProfileDetails.GetConnectedSsid();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        catch { return null; }
    }

    /// Connection profiles paired back to the adapter that owns them.
    public static List<NetworkProfile> All()
    {
        // Adapter ids compare case-insensitively, so ids differing only in case still pair up.
        var phys = Adapters.Physical().ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);
        var list = new List<NetworkProfile>();
        IReadOnlyList<ConnectionProfile> all;
        try { all = NetworkInformation.GetConnectionProfiles(); }
        catch { return list; }

        foreach (var p in all)
        {
            try
            {
                var id = Adapters.AdapterIdOf(p);
                var wifi = p.IsWlanConnectionProfile;
                var known = id != null && phys.ContainsKey(id);
                // Hide VPN overlays and the rest of the junk: keep anything that is real hardware,
                // even when idle, and anything wifi even if it is off.
                if (!known && !wifi) continue;
                // A wifi profile whose adapter id is not a known physical adapter stays only when
                // its IANA interface type is null or 71.
                if (id != null && !known && wifi && p.NetworkAdapter?.IanaInterfaceType is not (null or 71)) continue;

                var connected = p.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None;
                // The SSID is read only while connected; otherwise, or when it is blank, the
                // profile name is used, and a blank name drops the entry.
                var name = connected ? Ssid(p) : null;
                name ??= p.ProfileName;
                if (string.IsNullOrWhiteSpace(name)) continue;

                list.Add(new NetworkProfile(p, name, wifi, id, connected));
            }
            catch { /* one odd profile must not break the list */ }
        }

        return list;
    }

    /// The name the network switcher shows right now.
    public static string CurrentName()
    {
        try
        {
            var p = NetworkInformation.GetInternetConnectionProfile();
            // No internet profile reads Offline; a profile with neither SSID nor name reads
            // Network, as does any failure.
            return p == null ? "Offline" : (Ssid(p) ?? (string.IsNullOrWhiteSpace(p.ProfileName) ? "Network" : p.ProfileName));
        }
        catch { return "Network"; }
    }
}
