using System.Net;
using System.Net.Sockets;
using Zenlavia.Core;

namespace Zenlavia.Discovery;

/// <summary>
/// Builds a <see cref="TopologyGraph"/> (P3 slice 8) from the saved device inventory: devices
/// are grouped by <see cref="Device.Network"/> into <see cref="TopologyNodeKind.Subnet"/>
/// nodes arranged in a ring around the origin, each device hangs off its subnet, and each
/// subnet is wired to a <see cref="TopologyNodeKind.Gateway"/> node for the first
/// <see cref="Device.Gateway"/> its devices name. Layout is purely arithmetic — concentric
/// rings sized to each subnet's node count — so the same inventory always yields the identical graph.
/// </summary>
public static class TopologyBuilder
{
    /// <summary>The subnet name used for devices whose <see cref="Device.Network"/> is blank.</summary>
    private const string Unassigned = "Unassigned";

    /// <summary>Distance from a subnet's hub to its innermost ring of devices.</summary>
    private const double FirstDeviceRadius = 70;

    /// <summary>Radial spacing between successive device rings within one subnet.</summary>
    private const double RingSpacing = 50;

    /// <summary>Target arc length between neighbouring devices on the same ring.</summary>
    private const double DeviceSpacing = 44;

    /// <summary>
    /// Builds the graph. A device whose <see cref="Device.Network"/> is blank is given the
    /// "Unassigned" subnet rather than being left dangling.
    /// </summary>
    public static TopologyGraph Build(IEnumerable<Device> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        // Both the subnet order and the member order are fixed here. That makes the ring angles
        // and the node list identical for the same inventory, whatever order the devices arrive
        // in.
        var groups = devices
            .GroupBy(device => string.IsNullOrWhiteSpace(device.Network) ? Unassigned : device.Network)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => (Network: group.Key, Members: group
                .OrderBy(AddressKey)
                .ThenBy(device => device.Ip, StringComparer.Ordinal)
                .ToList()))
            .ToList();

        // Each cluster is laid out around its own origin. The list is parallel to groups, so
        // layouts[g] belongs to groups[g].
        var layouts = groups.Select(group => LayoutCluster(group.Members.Count)).ToList();

        // Subnet hubs sit on a ring outside the widest cluster, with arc spacing growing with
        // the subnet count so neighbouring clusters keep clear of one another. With one
        // subnet the geometric formula degenerates, so a fixed margin is used instead.
        double outermost = layouts.Count == 0 ? 0 : layouts.Max(layout => layout.OutermostRadius);
        int subnetCount = groups.Count;
        // Example: with 4 subnets and an outermost radius of 150, 150 / sin(π/4) + 60 ≈ 272 is
        // smaller than 150 + 150 = 300, so the radius is 300. The sine form only wins when there
        // are many subnets.
        double hubRadius = subnetCount <= 1
            ? outermost + 150
            : Math.Max(outermost + 150, outermost / Math.Sin(Math.PI / subnetCount) + 60);

        // The capacity allows one node per device plus a subnet node and at most one gateway node
        // per subnet.
        var nodes = new List<TopologyNode>(groups.Sum(group => group.Members.Count) + subnetCount * 2);
        var edges = new List<TopologyEdge>(nodes.Capacity);
        var gateways = new SortedDictionary<string, List<(double X, double Y)>>(StringComparer.Ordinal);
        var everyDevice = new List<Device>();

        for (int g = 0; g < subnetCount; g++)
        {
            var (network, members) = groups[g];
            // The first subnet sits at angle −π/2, and the others follow at equal steps. Math.Max
            // keeps the divisor non-zero, although the loop does not run when there are no
            // subnets.
            double angle = -Math.PI / 2 + (2 * Math.PI) * g / Math.Max(subnetCount, 1);
            double hubX = hubRadius * Math.Cos(angle);
            double hubY = hubRadius * Math.Sin(angle);

            string subnetId = "net:" + network;
            nodes.Add(new TopologyNode(subnetId, TopologyNodeKind.Subnet, network, SubnetStatus(members), hubX, hubY, null));

            for (int d = 0; d < members.Count; d++)
            {
                var device = members[d];
                var (angularOffset, radialOffset) = layouts[g].Positions[d];
                double x = hubX + angularOffset, y = hubY + radialOffset;
                string label = DeviceLabel(device);
                // A device node keeps its inventory Id only when that Id is positive. Otherwise
                // DeviceId is null and the node id falls back to the address.
                nodes.Add(new TopologyNode(DeviceNodeId(device), TopologyNodeKind.Device, label,
                    device.Online ? NodeStatus.Online : NodeStatus.Offline, x, y, device.Id > 0 ? device.Id : null));

                // Every device hangs off its subnet node.
                edges.Add(new TopologyEdge(DeviceNodeId(device), subnetId));
            }

            // The first non-blank gateway among the subnet's devices (in address order)
            // is the one the subnet is wired to.
            string? gateway = members.Select(m => m.Gateway).FirstOrDefault(g => !string.IsNullOrWhiteSpace(g));
            if (gateway is not null)
            {
                // Subnets that name the same gateway share one list of hubs, so the gateway gets a
                // single node with one edge from each of those subnets.
                if (!gateways.TryGetValue(gateway, out var hubs)) gateways[gateway] = hubs = [];
                hubs.Add((hubX, hubY));
                edges.Add(new TopologyEdge(subnetId, "gw:" + gateway));
            }

            everyDevice.AddRange(members);
        }

        // A gateway node sits at its attached subnets' centroid, pulled in towards the centre —
        // an inventory can give two subnets the same gateway, in which case it serves both and
        // the node joins them.
        foreach (var (gateway, hubs) in gateways)
        {
            // This is the mean of the attached hub positions, scaled by 0.35 towards the origin.
            // Example: hubs at (300, 0) and (0, 300) place the gateway at (52.5, 52.5).
            double centroidX = hubs.Average(p => p.X) * 0.35, centroidY = hubs.Average(p => p.Y) * 0.35;
            nodes.Add(new TopologyNode("gw:" + gateway, TopologyNodeKind.Gateway, gateway,
                GatewayStatus(gateway, everyDevice), centroidX, centroidY, null));
        }

        return new TopologyGraph(nodes, edges);
    }

    private static (double OutermostRadius, (double Angular, double Radial)[] Positions) LayoutCluster(int count)
    {
        var positions = new (double, double)[count];
        // An empty cluster still reports a radius of 40, so the hub ring keeps a minimum size.
        if (count == 0) return (40, positions);

        int placed = 0, ring = 0;
        double outermostRadius = FirstDeviceRadius;
        while (placed < count)
        {
            double radius = outermostRadius = FirstDeviceRadius + ring * RingSpacing;
            // At least 6 slots are used per ring, capped at however many devices remain. Example:
            // ring 0 (r = 70) fits ⌊2π·70/44⌋ = 9 devices, and ring 1 (r = 120) fits 17. Twelve
            // devices therefore fill 9 slots on ring 0 and 3 on ring 1.
            int onRing = Math.Min(Math.Max(6, (int)(2 * Math.PI * radius / DeviceSpacing)), count - placed);
            double stagger = ring * 0.5; // Rotate each successive ring by half a radian so spokes don't align.

            for (int i = 0; i < onRing; i++)
            {
                double angle = stagger + (2 * Math.PI * i) / onRing;
                positions[placed++] = (radius * Math.Cos(angle), radius * Math.Sin(angle));
            }

            ring++;
        }

        // The 30 is a margin beyond the last ring. For the 12-device example the reported radius
        // is 120 + 30 = 150.
        return (outermostRadius + 30, positions);
    }

    private static NodeStatus SubnetStatus(List<Device> members)
    {
        // Every group built by Build has at least one member, so this branch only matters for a
        // direct call with an empty list.
        if (members.Count == 0) return NodeStatus.Unknown;
        return members.Any(m => m.Online) ? NodeStatus.Online : NodeStatus.Offline;
    }

    private static NodeStatus GatewayStatus(string gateway, List<Device> devices)
    {
        // The gateway's own address may also be inventoried as a device (or several carry it).
        var self = devices.Where(d => d.Ip == gateway).ToList();
        // The status is Unknown when no device carries the gateway's address. If several do, one
        // online device is enough for Online.
        if (self.Count == 0) return NodeStatus.Unknown;
        return self.Any(d => d.Online) ? NodeStatus.Online : NodeStatus.Offline;
    }

    private static string DeviceNodeId(Device d) => d.Id > 0 ? $"dev:{d.Id}" : "dev:" + d.Ip;

    private static string DeviceLabel(Device d)
    {
        if (!string.IsNullOrWhiteSpace(d.Hostname)) return d.Hostname!;
        return d.Ip;
    }

    // Numeric address order within a subnet ring; non-IPv4 addresses sort after the real
    // ones. Dotted-quad text does not sort by address on its own — "10.0.0.10" precedes
    // "10.0.0.9" lexically.
    private static uint AddressKey(Device d)
    {
        if (IPAddress.TryParse(d.Ip, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            return IpRange.ToUInt(ip);
        // Sorting non-IPv4 or unparsable addresses as uint.MaxValue puts them after every IPv4
        // address.
        return uint.MaxValue;
    }
}
