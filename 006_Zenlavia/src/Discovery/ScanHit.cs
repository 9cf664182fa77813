namespace Zenlavia.Discovery;

/// <summary>
/// One discovered host. All fields except <see cref="Ip"/> may be empty
/// when the corresponding probe didn't return data — treat them as
/// optional and check <see cref="Mac"/> / <see cref="Hostname"/> /
/// <see cref="NetBiosName"/> explicitly before assuming they are
/// populated.
/// </summary>
/// <param name="Ip">Canonical dotted-quad or IPv6 string of the responding host.</param>
/// <param name="PingRttMs">Round-trip time from the ICMP echo reply, in milliseconds.</param>
/// <param name="Ttl">IP TTL value from the ICMP reply (informational only).</param>
/// <param name="OpenPorts">Subset of the requested TCP ports that accepted a connection within <see cref="ScanOptions.TcpTimeoutMs"/>.</param>
/// <param name="Hostname">Reverse-DNS name, or empty if none was returned.</param>
/// <param name="NetBiosName">Windows computer name from the NetBIOS name query, or empty if none was returned.</param>
/// <param name="Mac">Hardware address, or empty if no ARP entry was found.</param>
/// <param name="Services">Hostname and NetBIOS name as a list of non-empty values, for downstream fingerprint code that wants a flat collection.</param>
/// <param name="OsGuess">Best-effort OS label, or <c>Unknown</c>.</param>
/// <param name="Category">Coarse device category, or <c>Unknown</c>.</param>
/// <param name="Network">Subnet CIDR the host came from (e.g. <c>192.168.68.0/22</c>).</param>
/// <param name="Gateway">Default gateway for that subnet, or empty.</param>
public sealed record ScanHit
{
    public string Ip { get; init; } = "";
    /// <summary>
    /// Null means no ICMP echo reply was recorded; a host found only through an open port keeps
    /// null rather than 0, so 0 stays a real sub-millisecond round trip.
    /// </summary>
    public long? PingRttMs { get; init; }
    /// <summary>
    /// Null alongside a null PingRttMs when the host did not answer ping.
    /// </summary>
    public int? Ttl { get; init; }
    /// <summary>
    /// Never null; defaults to an empty array, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<int> OpenPorts { get; init; } = Array.Empty<int>();
    public string Hostname { get; init; } = "";
    public string NetBiosName { get; init; } = "";
    public string Mac { get; init; } = "";
    /// <summary>
    /// Holds only non-empty names, so a host with neither name resolved yields an empty list, not
    /// blank entries.
    /// </summary>
    public IReadOnlyList<string> Services { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to the literal "Unknown" rather than empty, unlike the string fields above.
    /// </summary>
    public string OsGuess { get; init; } = "Unknown";
    public string Category { get; init; } = "Unknown";
    public string Network { get; init; } = "";
    public string Gateway { get; init; } = "";
}
