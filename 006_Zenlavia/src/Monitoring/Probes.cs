using System.Net.NetworkInformation;
using Zenlavia.Core;

namespace Zenlavia.Monitoring;

/// <summary>
/// One probe's answer. <paramref name="Value"/> is the text stored as the sample's value (a round
/// trip, a service status, a free-space percent), or the reason a failed probe gives.
/// </summary>
public sealed record ProbeResult(bool Ok, string Value);

/// <summary>
/// Monitoring's network primitives (P4 slice 1): ICMP echo and TCP connect, answering
/// <see cref="ProbeResult"/> rather than throwing — a host that cannot be reached is reported, not crashed on.
/// </summary>
public interface INetworkProbe
{
    /// <summary>
    /// Answers a ProbeResult for an unreachable or unresolvable host rather than throwing, so a
    /// sweep over many addresses can carry on past one bad host.
    /// </summary>
    Task<ProbeResult> PingAsync(string address, CancellationToken cancellationToken);

    /// <summary>
    /// Reports whether a TCP connection to the port could be opened. A refused or timed-out connect
    /// is a result, not an exception.
    /// </summary>
    Task<ProbeResult> TcpConnectAsync(string address, int port, CancellationToken cancellationToken);
}

/// <summary>
/// Monitoring's host-level checks (P4 slice 2) — a Windows service's running state and a
/// drive's free space, answering <see cref="ProbeResult"/> rather than throwing.
/// </summary>
public interface IHealthProbe
{
    /// <summary>
    /// Checks whether the named Windows service on the host is running, reporting failure through
    /// the result rather than by throwing.
    /// </summary>
    Task<ProbeResult> ServiceRunningAsync(ManagedHost host, string serviceName, CancellationToken cancellationToken);

    /// <summary>
    /// Reports the free space of the given drive on the host as a percentage.
    /// </summary>
    Task<ProbeResult> DiskFreePercentAsync(ManagedHost host, string drive, CancellationToken cancellationToken);
}

/// <summary>Monitoring's clock, abstracted so scheduling and uptime can be tested deterministically.</summary>
public interface IMonitorClock
{
    /// <summary>The current moment, in UTC.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>Waits <paramref name="delay"/>, observing <paramref name="cancellationToken"/>.</summary>
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>The wall clock, used everywhere except in tests.</summary>
public sealed class SystemMonitorClock : IMonitorClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}
