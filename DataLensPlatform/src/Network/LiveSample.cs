/*
 * Record pairing a timestamp with one Down and one Up value.
 */
using System.Net.NetworkInformation;

namespace DataLens.Platform.Network;

public sealed record LiveSample(DateTime Time, double Down, double Up);
