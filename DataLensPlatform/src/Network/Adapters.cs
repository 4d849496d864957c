/*
 * Lists the network interfaces that look like real Ethernet or Wi-Fi hardware and takes a snapshot
 * of their traffic counters. IsPhysical filters first by interface type, then by a substring
 * blocklist. Physical runs that filter over every interface and turns each match into an
 * AdapterInfo. AdapterIdOf writes a connection profile's adapter GUID in the same lower-case,
 * brace-free form as AdapterInfo.Id, so the two ids can be compared directly.
 */
using System.Net.NetworkInformation;

namespace DataLens.Platform.Network;

public sealed record AdapterInfo(
    string Id, string Name, string Description, bool IsWifi, OperationalStatus Status, long BytesReceived, long BytesSent);

public static class Adapters
{
    /// <summary>
    /// Lower-case fragments matched against the lower-cased description plus name. Any hit marks
    /// the adapter as virtual or as a filter driver.
    /// </summary>
    private static readonly string[] Virtual =
    {
        "virtual", "vpn", "tap-", "tap ", "tunnel", "loopback", "hyper-v", "vethernet", "vmware",
        "virtualbox", "wintun", "wireguard", "npcap", "wfp", "lightweight filter", "qos packet",
        "bluetooth", "miniport", "pseudo", "teredo", "isatap", "6to4", "zerotier", "tailscale",
        "docker",
    };

    public static bool IsPhysical(NetworkInterface n)
    {
        // Loopback, tunnel, PPP and other non-Ethernet, non-Wi-Fi types are rejected here before
        // any name matching.
        if (n.NetworkInterfaceType is not
            (NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or
             NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet))
            return false;
        // Description and name are joined with a space, so a fragment found in either one rejects
        // the adapter.
        string text = (n.Description + " " + n.Name).ToLowerInvariant();
        return !Virtual.Any(text.Contains);
    }

    public static List<AdapterInfo> Physical()
    {
        var list = new List<AdapterInfo>();
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!IsPhysical(n)) continue;
            // Any exception while reading statistics or building the record drops only this
            // adapter, and the rest are still listed.
            try
            {
                IPInterfaceStatistics s = n.GetIPStatistics();
                // The id is normalised, so "{AB12...}" becomes "ab12...", which matches the "D"
                // GUID format used by AdapterIdOf.
                list.Add(new AdapterInfo(
                    n.Id.Trim('{', '}').ToLowerInvariant(), n.Name, n.Description,
                    n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                    n.OperationalStatus, s.BytesReceived, s.BytesSent));
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// Returns null when the profile has no adapter.
    /// </summary>
    public static string? AdapterIdOf(Windows.Networking.Connectivity.ConnectionProfile p) =>
        p.NetworkAdapter?.NetworkAdapterId.ToString("D").ToLowerInvariant();
}
