/*
 * Tests the discovery layer: IP range parsing with its size cap, and a real TCP scan of a small
 * loopback block. It also tests merging scan hits into stored devices, MAC normalisation, topology
 * graph building, and Wake-on-LAN packet sending and broadcast arithmetic. DiscoveryTestProgress
 * calls its callback inline instead of posting it the way Progress<T> does, so every report is
 * recorded by the time the awaited scan completes.
 */
using System.Net;
using System.Net.Sockets;
using Zenlavia.Core;
using Zenlavia.Discovery;

namespace Zenlavia.Tests.Discovery;

/// <summary>Reports synchronously, so the last report is in place when the scan returns.</summary>
internal sealed class DiscoveryTestProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

public sealed class DiscoveryTests
{
    /// <summary>
    /// Surrounding whitespace is trimmed, and a CIDR with host bits set is reduced to its network.
    /// Counts leave out the network and broadcast addresses, so a /24 gives 254, a /16 gives 65,534
    /// and a /30 gives 2, while a /31 keeps both of its addresses. Dash ranges count both ends, so
    /// 10 through 20 gives 11. A range that runs past the end of a private block counts as public.
    /// </summary>
    [Theory]
    [InlineData(" 192.168.1.5/24 ", "192.168.1.0/24", 254, false)]
    [InlineData("10.0.0.5", "10.0.0.5", 1, false)]
    [InlineData("192.168.1.10-192.168.1.20", "192.168.1.10-192.168.1.20", 11, false)]
    [InlineData("10.0.0.0/16", "10.0.0.0/16", 65_534, false)]
    [InlineData("100.64.0.0/31", "100.64.0.0/31", 2, false)]
    [InlineData("8.8.8.0/30", "8.8.8.0/30", 2, true)]
    [InlineData("172.31.255.250-172.32.0.5", "172.31.255.250-172.32.0.5", 12, true)]
    public void IpRange_parses_to_canonical_text_count_and_publicness(string text, string canonical, int count, bool isPublic)
    {
        var range = IpRange.Parse(text);
        Assert.Equal((canonical, count, isPublic), (range.ToString(), range.Count, range.IsPublic));
    }

    /// <summary>
    /// Each bad input must throw FormatException or ArgumentException: non-address text, reversed
    /// range ends, a prefix above 32, an octet above 255, IPv6, and empty text.
    /// </summary>
    [Theory]
    [InlineData("not-an-address")]
    [InlineData("10.0.0.9-10.0.0.1")]
    [InlineData("10.0.0.0/33")]
    [InlineData("300.1.1.1")]
    [InlineData("::1")]
    [InlineData("")]
    public void IpRange_refuses_bad_text(string text) =>
        Assert.True(Record.Exception(() => IpRange.Parse(text)) is FormatException or ArgumentException);

    /// <summary>
    /// The /16 above is accepted, but a /15, the whole address space, and a dash range one address
    /// longer than a /16 (65,537 addresses) exceed the cap.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.0/15")]
    [InlineData("0.0.0.0/0")]
    [InlineData("10.0.0.0-10.1.0.0")]
    public void IpRange_over_the_cap_throws_ScanLimitException(string text) =>
        Assert.Throws<ScanLimitException>(() => IpRange.Parse(text));

    [Fact]
    public async Task Scan_of_loopback_range_finds_the_listener_with_its_port()
    {
        // Binding one specific address in the scanned block, on a port the OS picks, leaves
        // exactly one address with an open port.
        var listener = new TcpListener(IPAddress.Parse("127.0.0.3"), 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var reports = new List<ScanProgress>();
            var options = new ScanOptions { Ports = [port], ResolveNames = false, PingTimeoutMs = 300, TcpTimeoutMs = 300 };
            var hits = await new NetworkScanner().ScanToListAsync(IpRange.Parse("127.0.0.0/29"), options,
                new DiscoveryTestProgress<ScanProgress>(p => { lock (reports) reports.Add(p); }), CancellationToken.None);

            // Other addresses may still appear as hits without open ports, so only hits that have
            // ports are singled out.
            var hit = Assert.Single(hits, h => h.OpenPorts.Count > 0);
            Assert.Equal(("127.0.0.3", port, "127.0.0.0/8"), (hit.Ip, Assert.Single(hit.OpenPorts), hit.Network));
            // A /29 has eight addresses and six usable hosts, so every report's Total is 6 and the
            // highest Scanned count is 6. The hit's Network is the loopback /8 rather than the
            // scanned /29.
            Assert.Equal(6, reports.Max(p => p.Scanned));
            Assert.All(reports, p => Assert.Equal(6, p.Total));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void Merge_matches_by_mac_then_ip_adds_new_and_marks_unseen_offline()
    {
        var byMac = new Device { Id = 1, Ip = "10.0.0.5", Mac = "aa-bb-cc-dd-ee-01", Online = true, Hostname = "old" };
        var byIp = new Device { Id = 2, Ip = "10.0.0.6", Online = true, OsGuess = "Linux", OsConfirmed = true, Category = "Server" };
        var gone = new Device { Id = 3, Ip = "10.0.0.7", Online = true };
        var elsewhere = new Device { Id = 4, Ip = "10.1.0.7", Online = true };
        var hits = new[]
        {
            new ScanHit { Ip = "10.0.0.50", Mac = "AA:BB:CC:DD:EE:01", OpenPorts = [22, 3389], NetBiosName = "PC1", OsGuess = "Windows" },
            new ScanHit { Ip = "10.0.0.6", OpenPorts = [22], OsGuess = "Windows", Category = "Computer" },
            new ScanHit { Ip = "10.0.0.8", Mac = "00:11:22:33:44:55", Hostname = "new.lan", Services = ["new.lan"] },
        };

        // Device 1 matches the first hit by MAC despite different separators, case and IP, and
        // takes the new IP, the NetBIOS name as hostname, the ports and the OS guess. Device 2
        // matches by IP and has OsConfirmed set, and its OS guess and category keep their stored
        // values. The third hit matches nothing and is added online under customer 9.
        var merged = DeviceInventory.Merge([byMac, byIp, gone, elsewhere], hits, 9, IpRange.Parse("10.0.0.0/24"));

        Assert.Equal(new[] { byMac, byIp }, merged.Updated);
        Assert.Equal(("10.0.0.50", "PC1", "22,3389", "Windows"), (byMac.Ip, byMac.Hostname, byMac.OpenPorts, byMac.OsGuess));
        Assert.Equal(("Linux", "Server"), (byIp.OsGuess, byIp.Category));
        var added = Assert.Single(merged.Added);
        Assert.Equal((9L, "10.0.0.8", "new.lan", true), (added.CustomerId, added.Ip, added.Hostname, added.Online));
        // Device 3 is inside the scanned /24 but was not seen, so it goes offline; device 4 lies
        // outside the range and stays online. Hits lists the updated devices, then the added ones.
        Assert.Equal(new[] { gone }, merged.MarkedOffline);
        Assert.False(gone.Online);
        Assert.True(elsewhere.Online);
        Assert.Equal(new[] { byMac, byIp, added }, merged.Hits);
    }

    /// <summary>
    /// Colon, dash and dotted groupings all reduce to 12 uppercase hex digits; five groups, a
    /// non-hex digit or null give the empty string.
    /// </summary>
    [Theory]
    [InlineData("aa:bb:cc:dd:ee:ff", "AABBCCDDEEFF")]
    [InlineData("AA-BB-CC-DD-EE-FF", "AABBCCDDEEFF")]
    [InlineData("aabb.ccdd.eeff", "AABBCCDDEEFF")]
    [InlineData("AA:BB:CC:DD:EE", "")]
    [InlineData("GG:BB:CC:DD:EE:FF", "")]
    [InlineData(null, "")]
    public void NormalizeMac_gives_12_hex_digits_or_empty(string? mac, string expected) =>
        Assert.Equal(expected, DeviceInventory.NormalizeMac(mac));

    [Fact]
    public void Topology_groups_devices_by_subnet_with_gateway_status_and_is_order_independent()
    {
        Device[] devices =
        [
            new() { Id = 1, Ip = "10.0.0.1", Network = "10.0.0.0/24", Online = true },
            new() { Id = 2, Ip = "10.0.0.20", Network = "10.0.0.0/24", Gateway = "10.0.0.1" },
            new() { Id = 3, Ip = "10.0.1.9", Network = "10.0.1.0/24", Gateway = "10.0.0.1" },
            new() { Id = 0, Ip = "192.168.5.5", Hostname = "printer", Online = true },
        ];

        // Each network node is followed by its devices, then an Unassigned group holds devices
        // with no network, and gateway nodes come last. A device with Id 0 gets its node id from
        // its IP and has no DeviceId. The gateway reads Online because device 1, which is online,
        // holds its address. The second subnet holds only offline device 3, so it reads Offline.
        var graph = TopologyBuilder.Build(devices);

        Assert.Equal(new[] { "net:10.0.0.0/24", "dev:1", "dev:2", "net:10.0.1.0/24", "dev:3", "net:Unassigned", "dev:192.168.5.5", "gw:10.0.0.1" },
            graph.Nodes.Select(n => n.Id));
        var byId = graph.Nodes.ToDictionary(n => n.Id);
        Assert.Equal((TopologyNodeKind.Gateway, NodeStatus.Online), (byId["gw:10.0.0.1"].Kind, byId["gw:10.0.0.1"].Status));
        Assert.Equal(NodeStatus.Offline, byId["net:10.0.1.0/24"].Status);
        Assert.Equal(("printer", (long?)null), (byId["dev:192.168.5.5"].Label, byId["dev:192.168.5.5"].DeviceId));
        Assert.Equal(2, graph.Edges.Count(e => e.ToId == "gw:10.0.0.1"));
        // Building from the reversed list must give the same nodes in the same order.
        Assert.Equal(graph.Nodes, TopologyBuilder.Build(devices.AsEnumerable().Reverse()).Nodes);
    }

    [Fact]
    public async Task WakeOnLan_sends_the_magic_packet_to_a_udp_listener()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;

        // A loopback listener on an OS-chosen port receives the datagram directly; WaitAsync
        // bounds the receive at five seconds so a lost packet fails the test instead of hanging
        // it.
        await WakeOnLan.SendAsync("01-23-45-67-89-ab", IPAddress.Loopback, port);
        var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;

        // A magic packet is six 0xFF bytes followed by the MAC repeated; the loop checks each
        // six-byte block after that header.
        Assert.Equal(WakeOnLan.PacketLength, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        for (int i = 6; i < packet.Length; i += 6)
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, packet[i..(i + 6)]);
        // A MAC of only three bytes is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => WakeOnLan.SendAsync("01-23-45", IPAddress.Loopback, port));
    }

    /// <summary>
    /// The host bits left by the prefix are set to one. A /22 leaves 10 host bits, so third octet
    /// 70 becomes 71 and the last octet 255. A /32 leaves the address unchanged, and /0 gives all
    /// ones.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.77", 24, "192.168.1.255")]
    [InlineData("192.168.70.4", 22, "192.168.71.255")]
    [InlineData("10.1.2.3", 32, "10.1.2.3")]
    [InlineData("10.1.2.3", 0, "255.255.255.255")]
    public void DirectedBroadcast_sets_the_host_bits(string ip, int prefix, string expected) =>
        Assert.Equal(expected, WakeOnLan.DirectedBroadcast(IPAddress.Parse(ip), prefix).ToString());
}
