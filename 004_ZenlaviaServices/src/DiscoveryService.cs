using System.Net;
using System.Net.NetworkInformation;
using Zenlavia.Core;
using Zenlavia.Discovery;
using Zenlavia.Monitoring;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>
/// One button turns a subnet into a register of devices, the devices into suggested hosts, and
/// Wake-on-LAN starts machines that are switched off. Scanning and waking are network I/O and go
/// through the gate like the rest.
/// </summary>
public sealed class DiscoveryService
{
    private readonly Workspace workspace;

    public DiscoveryService(Workspace ws)
    {
        this.workspace = ws;
        Options = new ScanOptions();
    }

    public Zenlavia.Discovery.ScanOptions Options { get; set; }

    /// <summary>Scans a range, merges the findings into the device inventory and records the scan.</summary>
    public async Task<GateOutcome<ScanSummary>> ScanAsync(
        string rangeText, long? customerId, IProgress<ScanProgress>? progress, CancellationToken ct = default)
    {
        IpRange range;
        // Parsing happens before the gate, so a malformed or oversized range never reaches
        // approval; the refusal is still written to the audit log under the same action name.
        try { range = IpRange.Parse(rangeText); }
        catch (Exception e) when (e is ScanLimitException or FormatException or ArgumentException)
        {
            this.workspace.Audit.Append(new AuditEntry { Technician = this.workspace.Technician.Name, CustomerId = customerId,
                Hosts = rangeText, Action = "discovery.scan", Result = "Refused: " + e.Message });
            return new GateOutcome<ScanSummary>(Zenlavia.Core.GateStatus.Refused, null, e.Message);
        }

        var request = new ActionRequest(
            "discovery.scan", $"Scan {range} ({range.Count} addresses)", DangerLevel.Read,
            new[] { new ActionTarget(null, range.ToString(), customerId) },
            new Dictionary<string, object?> { ["Range"] = range.ToString(), ["Addresses"] = range.Count },
            Verb: "scan", IsUserScript: false, PublicRange: range.IsPublic, Quiet: false);

        return await this.workspace.Gate.RunAsync<ScanSummary>(request, async c =>
        {
            var scan = new ScanRecord { CustomerId = customerId, Range = range.ToString(), Addresses = range.Count };
            this.workspace.Repo.Insert(scan);

            // The scan record is inserted before the network scan starts, so a scan that throws or
            // is cancelled still leaves a row, with no end time and no found count.
            var hits = await new NetworkScanner().ScanToListAsync(range, this.Options, progress, c).ConfigureAwait(false);

            // A null customer matches only devices that have no customer. Plain
            // "customer_id=@customerId" would match nothing for null, because NULL = NULL is not
            // true in SQL.
            var existing = this.workspace.Repo.Where<Device>(
                "WHERE (@customerId IS NULL AND customer_id IS NULL) OR customer_id=@customerId",
                new { customerId });
            // Merge splits the result into added, updated and marked-offline devices. Only added
            // devices are inserted; the other two groups already have rows and are updated.
            var merged = DeviceInventory.Merge(existing, hits, customerId, range);

            foreach (var d in merged.Added) this.workspace.Repo.Insert(d);
            foreach (var d in merged.Updated.Concat(merged.MarkedOffline)) this.workspace.Repo.Update(d);

            // Found counts raw hits from this scan, not the size of the device inventory after the
            // merge.
            scan.EndMs = Time.NowMs; scan.Found = hits.Count;
            this.workspace.Repo.Update(scan);
            return new ScanSummary(scan, merged.Added.Count, merged.Updated.Count, merged.MarkedOffline.Count, merged.Hits);
        }, ct).ConfigureAwait(false);
    }

    public List<Device> Inventory(long? customerId = null) => customerId is null
        ? this.workspace.Repo.Where<Device>("ORDER BY ip")
        : this.workspace.Repo.Where<Device>("WHERE customer_id=@customerId ORDER BY ip", new { customerId });

    public List<ScanRecord> History(int limit = 100) =>
        this.workspace.Repo.Where<ScanRecord>("ORDER BY id DESC LIMIT @limit", new { limit });

    public TopologyGraph Topology(long? customerId = null) => TopologyBuilder.Build(this.Inventory(customerId));

    /// <summary>
    /// Turns a discovered device into a managed host, pre-filling what the hardware inventory already
    /// gave us (OS guess, MAC, manufacturer) so the technician doesn't re-enter it.
    /// </summary>
    public ManagedHost AddToLibrary(Device d, long? customerId, long? siteId = null)
    {
        // SSH is chosen only when port 22 is open and 3389 is not, so a device showing both ports
        // defaults to WinRM. The 3389 test is a substring match on the raw list, while 22 is
        // matched as a whole entry.
        var protocol = d.OpenPorts.Split(',', StringSplitOptions.TrimEntries).Contains("22") && !d.OpenPorts.Contains("3389")
            ? HostProtocol.Ssh
            : HostProtocol.Windows;
        // A dotted hostname gives its first label as the display name, while the full hostname
        // stays the address. With no hostname, the IP is used for both.
        var host = new ManagedHost
        {
            Name = string.IsNullOrWhiteSpace(d.Hostname) ? d.Ip : d.Hostname.Split('.')[0],
            Address = string.IsNullOrWhiteSpace(d.Hostname) ? d.Ip : d.Hostname,
            CustomerId = customerId ?? d.CustomerId,
            SiteId = siteId ?? d.SiteId,
            Protocol = protocol,
            Os = d.OsGuess,
            MacAddress = d.Mac,
            Notes = $"Added from discovery ({d.Ip}, {d.Category}).",
        };
        // Save must run before the device is linked, because host.Id is read from the saved host
        // right after.
        new ConnectionLibrary(this.workspace).Save(host);
        d.HostId = host.Id;
        this.workspace.Repo.Update(d);
        return host;
    }

    /// <summary>
    /// Wakes a device. With no relay, a magic packet is broadcast from this machine — same subnet or the
    /// customer's router relaying. With a relay (a ManagedHost on the same subnet), the packet is sent
    /// through it over the existing connection, which works from anywhere and asks nothing new of the site.
    /// </summary>
    public async Task<GateOutcome<string>> WakeAsync(ManagedHost target, ManagedHost? relay, CancellationToken ct = default)
    {
        var mac = DeviceInventory.NormalizeMac(target.MacAddress);
        // A MAC address normalizes to 12 hex digits. Anything else, including an empty or missing
        // MAC, is refused before the gate, so nothing is audited or sent.
        if (mac.Length != 12)
            return new GateOutcome<string>(Zenlavia.Core.GateStatus.Refused, null,
                $"{target} has no MAC address. Scan its network or enter the MAC in the host settings.");

        var request = new ActionRequest(
            "power.wol", $"Wake {target}" + (relay is null ? "" : $" via {relay}"), DangerLevel.Change,
            new[] { Workspace.Target(target) },
            new Dictionary<string, object?> { ["Mac"] = mac, ["Relay"] = relay?.ToString() },
            IsUserScript: false, PublicRange: false, Quiet: false);

        return await this.workspace.Gate.RunAsync(request, async c =>
        {
            if (relay is null)
            {
                // Broadcast to every plausible subnet, including the target's own network when we know
                // it — routers rarely relay 255.255.255.255.
                var sent = 0;
                // Each address gets one packet, so the count reports how many broadcasts were
                // tried. It does not confirm that the device woke.
                foreach (var b in BroadcastAddresses(target))
                {
                    await WakeOnLan.SendAsync(mac, b, cancellationToken: c).ConfigureAwait(false);
                    sent++;
                }
                return $"Magic packet sent to {sent} broadcast address(es).";
            }

            // The relay script runs under the gate's token c, so cancelling the gated action also
            // stops the remote run.
            var r = await this.workspace.Remote(relay)
                .RunAsync(Scripts.WakeRelay, new Dictionary<string, object?> { ["Mac"] = mac }, c).ConfigureAwait(false);
            if (!r.Ok) throw new RemoteOperationException(r.StdErr);
            return $"Magic packet sent by {relay}.";
        }, ct).ConfigureAwait(false);
    }

    private static IEnumerable<IPAddress> BroadcastAddresses(ManagedHost target)
    {
        // The limited broadcast always goes first; it only reaches the local segment.
        yield return IPAddress.Broadcast;
        // The directed broadcast is added only for an IPv4 literal. A hostname address or an IPv6
        // address gets just the limited broadcast.
        if (IPAddress.TryParse(target.Address, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            yield return WakeOnLan.DirectedBroadcast(ip, 24);   // assumes /24, the common site LAN
    }
}
