/*
 * Drives MonitorEngine with a fake clock whose waits return almost at once while moving its time
 * forward by the full wait. Interval checks therefore run quickly, and sample timestamps land
 * exactly one interval apart. Start wires the engine callbacks into lists on a Run record, and
 * Until polls a condition for up to 15 seconds. DiscoveryTestHealth returns a fixed disk-free
 * text, so thresholds can be tested without a real host.
 */
using System.Net;
using System.Net.Sockets;
using Zenlavia.Core;
using Zenlavia.Monitoring;

namespace Zenlavia.Tests.Discovery;

/// <summary>A clock whose waits pass at once, moving its time on by the wait.</summary>
internal sealed class DiscoveryTestClock : IMonitorClock
{
    /// <summary>
    /// Interlocked keeps reads and advances of the tick count consistent when engine tasks use the
    /// clock from other threads.
    /// </summary>
    private long _ticks = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero).UtcTicks;
    public DateTimeOffset UtcNow => new(Interlocked.Read(ref _ticks), TimeSpan.Zero);
    public async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        Interlocked.Add(ref _ticks, delay.Ticks);
        // The one-millisecond real delay still yields, so the engine loop does not spin, and it
        // still honours cancellation.
        await Task.Delay(1, cancellationToken);
    }
}

/// <summary>Answers every disk check with a fixed free percent.</summary>
internal sealed class DiscoveryTestHealth(string freePercent) : IHealthProbe
{
    public Task<ProbeResult> ServiceRunningAsync(ManagedHost host, string serviceName, CancellationToken ct) =>
        Task.FromResult(new ProbeResult(true, "Running"));
    public Task<ProbeResult> DiskFreePercentAsync(ManagedHost host, string drive, CancellationToken ct) =>
        Task.FromResult(new ProbeResult(true, freePercent));
}

public sealed class MonitorEngineTests
{
    private sealed record Run(MonitorEngine Engine, List<MonitorSample> Samples, List<AppNotification> Notes, List<Exception> Faults);

    private static Run Start(MonitorDefinition def, IHealthProbe health)
    {
        // Run is built first with a null engine so the callbacks can capture it; the later
        // with-copy fills in Engine and shares the same lists.
        var run = new Run(null!, [], [], []);
        var host = new ManagedHost { Id = def.HostId, Name = "web", Address = "127.0.0.1" };
        // The engine reads definitions and hosts through delegates; the host lookup returns null
        // for any id other than the definition's host.
        var engine = new MonitorEngine(() => [def], id => id == host.Id ? host : null, new MonitorEngineOptions
        {
            Network = new NetworkProbe(),
            Health = health,
            Clock = new DiscoveryTestClock(),
            Notify = n => { lock (run) run.Notes.Add(n); },
            Faulted = e => { lock (run) run.Faults.Add(e); },
            Checked = (_, s) => { lock (run) run.Samples.Add(s); },
        });
        engine.Start();
        return run with { Engine = engine };
    }

    private static async Task Until(Run run, Func<bool> done)
    {
        // The condition is checked under the same lock the callbacks take, every 10 ms of real
        // time.
        for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end; await Task.Delay(10))
            lock (run) if (done()) return;
        Assert.Fail("The engine did not get there in time.");
    }

    [Fact]
    public async Task Port_monitor_goes_up_then_down_with_one_notification_per_flip()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var def = new MonitorDefinition { Id = 5, HostId = 3, CustomerId = 8, Kind = MonitorKind.Port,
            Target = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), IntervalSec = 60 };
        var run = Start(def, new DiscoveryTestHealth("50"));
        try
        {
            // Two passing samples while the listener is up, then at least three failures after it
            // stops, show a single up-to-down change.
            await Until(run, () => run.Samples.Count >= 2);
            listener.Stop();
            await Until(run, () => run.Samples.Count(s => !s.Ok) >= 3);
        }
        finally { listener.Stop(); await run.Engine.DisposeAsync(); }

        Assert.False(run.Engine.IsRunning);
        Assert.Empty(run.Faults);
        Assert.True(run.Samples.TakeWhile(s => s.Ok).Count() >= 2);
        Assert.All(run.Samples.SkipWhile(s => s.Ok), s => Assert.False(s.Ok));
        // Consecutive samples are exactly 60,000 ms apart because the fake clock advances by the
        // 60-second interval.
        Assert.All(run.Samples.Zip(run.Samples.Skip(1)), p => Assert.Equal(60_000, p.Second.Ms - p.First.Ms));
        // The first up result raises no notification. The single notification is the drop to down,
        // a warning for customer 8.
        var note = Assert.Single(run.Notes);
        Assert.Equal((8L, Severity.Warning), (note.CustomerId, note.Severity));
        // The engine writes the last state (0 for down) and the time of the last check back into
        // the definition object.
        Assert.Equal((0, run.Samples[^1].Ms), (def.LastState, def.LastCheckMs));
        Assert.Equal(new CustomerHealth(8, 0, 1, 0), Assert.Single(run.Engine.GetHealthSummary()));
    }

    [Theory]
    [InlineData("12.5", 20, false)]
    [InlineData("20.0", 20, true)]
    public async Task DiskFree_is_down_below_its_threshold(string free, double threshold, bool ok)
    {
        // 12.5 against a threshold of 20 is down, while exactly 20 is up, so reaching the
        // threshold counts as enough free space. Value carries the probe's text unchanged.
        var def = new MonitorDefinition { Id = 6, HostId = 3, Kind = MonitorKind.DiskFree, Target = "C", Threshold = threshold };
        var run = Start(def, new DiscoveryTestHealth(free));
        await Until(run, () => run.Samples.Count >= 1);
        await run.Engine.DisposeAsync();
        Assert.Equal((ok, free), (run.Samples[0].Ok, run.Samples[0].Value));
    }
}
