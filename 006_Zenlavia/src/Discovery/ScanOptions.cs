namespace Zenlavia.Discovery;

/// <summary>
/// Configuration for the active scanner. Defaults are tuned for a /24 LAN
/// scan.
/// </summary>
public sealed record ScanOptions
{
    /// <summary>
    /// TCP ports commonly found on Windows hosts, ordered by usefulness
    /// for identifying "is this a Windows box?"
    /// </summary>
    /// <remarks>
    /// The selection balances coverage (each port is a distinct fingerprinting
    /// signal) against scan duration on a typical /24 LAN.
    /// </remarks>
    public IReadOnlyList<int> Ports { get; init; } = new[]
    {
        3389,                              // Remote Desktop  — primary Windows signal
        22, 5985, 5986,                    // SSH, WinRM (HTTP), WinRM (HTTPS)
        445, 135,                          // SMB, RPC        — Windows file shares
        80, 443,                           // Web UI
        5900,                              // VNC
        9100, 515, 631                     // Printer protocols
    };

    /// <summary>Time to wait for an ICMP echo reply, in milliseconds.</summary>
    public int PingTimeoutMs { get; init; } = 500;

    /// <summary>Time to wait for a TCP connect, in milliseconds.</summary>
    /// <remarks>
    /// Keep this short — most LAN ports respond in 1-5 ms, and a longer
    /// timeout just inflates wall time on dark IPs.
    /// </remarks>
    public int TcpTimeoutMs { get; init; } = 400;

    /// <summary>Time to wait for a NetBIOS name-query response.</summary>
    public int NetBiosTimeoutMs { get; init; } = 400;

    /// <summary>Time to wait for a reverse-DNS lookup.</summary>
    public int DnsTimeoutMs { get; init; } = 1000;

    /// <summary>Maximum number of concurrent in-flight probes.</summary>
    public int MaxConcurrency { get; init; } = 64;

    /// <summary>Upper bound on probes per second, regardless of concurrency.</summary>
    /// <remarks>
    /// Caps the rate at which the scanner pumps probes at the network so a
    /// caller can stay below routers' per-source ARP cap.
    /// </remarks>
    public int ProbesPerSecond { get; init; } = 200;

    /// <summary>If true, perform reverse DNS + NetBIOS name queries per host.</summary>
    public bool ResolveNames { get; init; } = true;
}
