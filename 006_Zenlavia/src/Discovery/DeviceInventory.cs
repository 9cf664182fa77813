using System.Net;
using Zenlavia.Core;

namespace Zenlavia.Discovery;

/// <summary>
/// The outcome of merging a scan into the inventory. <paramref name="Added"/> rows are new and
/// must be inserted; <paramref name="Updated"/> and <paramref name="MarkedOffline"/> rows already
/// exist and must be updated. <paramref name="Hits"/> holds the device row of every hit.
/// </summary>
public sealed record InventoryMerge(
    IReadOnlyList<Device> Added,
    IReadOnlyList<Device> Updated,
    IReadOnlyList<Device> MarkedOffline,
    IReadOnlyList<Device> Hits);

/// <summary>Folds scan hits into the saved device register.</summary>
public static class DeviceInventory
{
    /// <summary>
    /// Matches each hit to an existing device by MAC first (addresses change under DHCP, MACs do
    /// not), then by IP. Matched devices are refreshed, unmatched hits become new devices, and
    /// online devices inside <paramref name="range"/> that did not answer are marked offline.
    /// </summary>
    public static InventoryMerge Merge(IReadOnlyList<Device> existing, IReadOnlyList<ScanHit> hits, long? customerId, IpRange range)
    {
        var added = new List<Device>();
        var updated = new List<Device>();
        var all = new List<Device>();
        var seen = new HashSet<Device>(ReferenceEqualityComparer.Instance);
        long now = Time.NowMs;

        foreach (var hit in hits)
        {
            string mac = NormalizeMac(hit.Mac);
            var device = (mac.Length == 12 ? existing.FirstOrDefault(d => !seen.Contains(d) && NormalizeMac(d.Mac) == mac) : null)
                ?? existing.FirstOrDefault(d => !seen.Contains(d) && d.Ip == hit.Ip);
            if (device is null)
            {
                device = new Device { CustomerId = customerId, FirstSeenMs = now };
                added.Add(device);
            }
            else
            {
                seen.Add(device);
                updated.Add(device);
            }

            device.Ip = hit.Ip;
            // A probe that found no name, MAC or local subnet this time keeps what an earlier scan learned.
            string name = hit.Hostname.Length > 0 ? hit.Hostname : hit.NetBiosName;
            if (name.Length > 0) device.Hostname = name;
            if (hit.Mac.Length > 0) device.Mac = hit.Mac;
            device.OpenPorts = string.Join(",", hit.OpenPorts);
            device.Services = string.Join(",", hit.Services);
            // A technician's confirmed OS outranks the scanner's guess.
            if (!device.OsConfirmed)
            {
                device.OsGuess = hit.OsGuess;
                device.Category = hit.Category;
            }
            if (hit.Network.Length > 0) (device.Network, device.Gateway) = (hit.Network, hit.Gateway);
            device.LastSeenMs = now;
            device.Online = true;
            all.Add(device);
        }

        var offline = existing
            .Where(d => d.Online && !seen.Contains(d) && IPAddress.TryParse(d.Ip, out var ip) && range.Contains(ip))
            .ToList();
        foreach (var d in offline) d.Online = false;
        return new InventoryMerge(added, updated, offline, all);
    }

    /// <summary>The MAC as 12 upper-case hex digits without separators, or "" when it is not a MAC.</summary>
    public static string NormalizeMac(string? mac)
    {
        var hex = new string((mac ?? "").Where(c => c is not (':' or '-' or '.' or ' ')).ToArray()).ToUpperInvariant();
        return hex.Length == 12 && hex.All(char.IsAsciiHexDigit) ? hex : "";
    }
}
