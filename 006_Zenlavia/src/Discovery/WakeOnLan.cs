using System.Net;
using System.Net.Sockets;

namespace Zenlavia.Discovery;

/// <summary>
/// Wake-on-LAN (P3 slice 8): building the magic packet and sending it to a directed broadcast.
/// </summary>
public static class WakeOnLan
{
    /// <summary>Bytes of 0xFF preamble (6) plus the target MAC repeated 16 times (16 × 6).</summary>
    public const int PacketLength = 6 + 16 * 6;

    /// <summary>Parses a MAC address in either <c>AA-BB-CC-DD-EE-FF</c> or <c>aa:bb:cc:dd:ee:ff</c> form.</summary>
    public static byte[] ParseMac(string mac)
    {
        if (mac is null) throw new ArgumentException("A MAC address is required.", nameof(mac));

        // Removing both separators means mixed forms, and bare 12-digit hex, are also accepted.
        string hex = mac.Trim().Replace(":", "").Replace("-", "");
        // The length check and the ASCII hex check together guarantee that FromHexString returns
        // exactly 6 bytes.
        if (hex.Length != 12 || !hex.All(char.IsAsciiHexDigit))
            throw new ArgumentException($"'{mac}' is not a valid MAC address (expected AA:BB:CC:DD:EE:FF).", nameof(mac));

        return Convert.FromHexString(hex);
    }

    /// <summary>
    /// The 102-byte magic packet: six bytes of 0xFF followed by the target MAC repeated
    /// sixteen times. This is the payload the receiving NIC's firmware watches for.
    /// </summary>
    public static byte[] BuildMagicPacket(string mac)
    {
        byte[] target = ParseMac(mac);
        var packet = new byte[PacketLength];
        // The first 6 bytes are 0xFF. The 16 copies of the MAC then fill bytes 6 to 101, so no
        // byte is left at zero.
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (int i = 0; i < 16; i++)
            target.CopyTo(packet, 6 + i * 6);
        return packet;
    }

    /// <summary>
    /// Sends the magic packet to <paramref name="broadcast"/> (or any other address — tests
    /// pass loopback) on UDP <paramref name="port"/>, 9 by convention. Fire and forget: WoL
    /// is unacknowledged by design, so a silent host is not a send failure.
    /// </summary>
    public static async Task SendAsync(string mac, IPAddress broadcast, int port = 9,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(broadcast);

        byte[] packet = BuildMagicPacket(mac);
        // Broadcast must be enabled, or the socket rejects a send to a broadcast address. The
        // socket is IPv4-only, so an IPv6 broadcast argument cannot be sent on it.
        using var client = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // Only the send is awaited. Whether the target wakes is never observed.
        await client.SendAsync(packet, new IPEndPoint(broadcast, port), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The directed-broadcast address of the subnet containing <paramref name="ip"/> under a
    /// <paramref name="prefix"/> length — host bits all set (the address itself for /32,
    /// 255.255.255.255 for /0).
    /// </summary>
    public static IPAddress DirectedBroadcast(IPAddress ip, int prefix)
    {
        ArgumentNullException.ThrowIfNull(ip);
        if (ip.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("Only IPv4 addresses are supported.", nameof(ip));
        if (prefix is < 0 or > 32)
            throw new ArgumentOutOfRangeException(nameof(prefix), "The prefix must be between 0 and 32.");

        // Prefix 0 is handled separately because C# masks a uint shift count to 5 bits. A shift by
        // 32 would therefore leave all ones instead of zero.
        uint mask = prefix == 0 ? 0 : 0xFFFFFFFFu << (32 - prefix);
        return IpRange.FromUInt(IpRange.ToUInt(ip) | ~mask);
    }
}
