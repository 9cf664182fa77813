/*
 * Tests network discovery and host monitoring in a ServicesTestWorkspace. The scan test probes a
 * loopback /30 on the SSH test server's port and checks the inventory it builds. It then rescans
 * for updates, links a device into the host library, and checks that a public range asks first
 * while an oversized or malformed range is refused. The monitoring test points port and ping
 * monitors at open and closed loopback ports and drives the engine with ServicesFastClock so that
 * passes come quickly. It then stops a listener to force one state change and checks samples,
 * availability, alerts and the health roll-up for each customer.
 */
using System.Net;
using System.Net.Sockets;
using Zenlavia.Core;
using Zenlavia.Discovery;
using Zenlavia.Monitoring;
using Zenlavia.Services;
using Zenlavia.Tests.Support;

namespace Zenlavia.Tests.Services;

public sealed class DiscoveryMonitoringTests
{
    [Fact]
    public async Task Scan_of_loopback_builds_the_inventory_and_a_public_range_must_be_confirmed()
    {
        await using var t = new ServicesTestWorkspace();
        var cust = t.Ws.Repo.Insert(new Customer { Name = "Acme" });
        // Only the SSH test server's port is probed, and names are not resolved, which keeps the
        // scan short.
        t.Discovery.Options = new ScanOptions { Ports = [SshTestServer.Port], ResolveNames = false };

        var first = await t.Discovery.ScanAsync("127.0.0.0/30", cust, null);
        Assert.True(first.Executed, first.Message);
        Assert.Empty(t.Asked);                                  // a private range is scanned without asking
        var devices = t.Discovery.Inventory(cust);
        var self = devices.Single(d => d.Ip == "127.0.0.1");
        Assert.Contains(SshTestServer.Port.ToString(), self.OpenPorts.Split(','));
        // On a first scan every hit is new, so both Added and the hit count equal the inventory
        // size.
        Assert.Equal((devices.Count, devices.Count), (first.Value!.Added, first.Value.Hits.Count));
        var again = (await t.Discovery.ScanAsync("127.0.0.0/30", cust, null)).Value!;
        // A rescan of the same range adds nothing and updates every device, and the inventory does
        // not grow.
        Assert.Equal((0, devices.Count), (again.Added, again.Updated));
        Assert.Equal(devices.Count, t.Discovery.Inventory(cust).Count);
        Assert.Equal([devices.Count, devices.Count], t.Discovery.History().Select(s => s.Found));
        Assert.Contains(t.Audit(), a => a.Action == "discovery.scan" && a.Result.StartsWith($"{devices.Count} found"));
        Assert.Equal(devices.Count, t.Discovery.Topology(cust).Nodes.Count(n => n.Kind == TopologyNodeKind.Device));

        var host = t.Discovery.AddToLibrary(self, null);
        Assert.True(host.Id > 0);
        // Adding a device links it back to the library through HostId and gives the new host the
        // device's customer.
        Assert.Equal((host.Id, cust), (t.Discovery.Inventory(cust).Single(d => d.Ip == "127.0.0.1").HostId, host.CustomerId));

        t.Answer = _ => ConfirmationResponse.Declined;
        // A public range goes to the user at Read level with the word "scan". Here the user
        // declines, and the history stays at two scans.
        Assert.Equal(GateStatus.Declined, (await t.Discovery.ScanAsync("8.8.8.0/30", cust, null)).Status);
        Assert.Equal((DangerLevel.Read, "scan"), (t.Asked[^1].Danger, t.Asked[^1].RequiredPhrase));
        Assert.Equal(2, t.Discovery.History().Count);
        // A private /8 is refused just as an unparsable string is, and each refusal is audited
        // with a result starting "Refused: ".
        foreach (var bad in new[] { "10.0.0.0/8", "not a range" })
            Assert.Equal(GateStatus.Refused, (await t.Discovery.ScanAsync(bad, cust, null)).Status);
        Assert.Equal(2, t.Audit().Count(a => a.Action == "discovery.scan" && a.Result.StartsWith("Refused: ")));
    }

    /// <summary>Each wait of the engine moves the clock past any interval, so every pass checks every monitor.</summary>
    private sealed class ServicesFastClock : IMonitorClock
    {
        /// <summary>
        /// The offset is added to the real clock. Interlocked keeps each read and write whole,
        /// since the engine loop and the test use the clock from different threads.
        /// </summary>
        private long _offsetMs;
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow.AddMilliseconds(Interlocked.Read(ref _offsetMs));
        /// <summary>
        /// Each wait adds 61 s, just past the 60 s interval that Save enforces, but actually sleeps
        /// for only 10 ms.
        /// </summary>
        public Task DelayAsync(TimeSpan delay, CancellationToken ct) { Interlocked.Add(ref _offsetMs, 61_000); return Task.Delay(10, ct); }
    }

    [Fact]
    public async Task Monitors_store_samples_flip_state_once_and_roll_up_health()
    {
        await using var t = new ServicesTestWorkspace();
        var cust = t.Ws.Repo.Insert(new Customer { Name = "Acme" });
        var h = new ManagedHost { Name = "lo", Address = "127.0.0.1", CustomerId = cust };
        t.Library.Save(h);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        // The port comes from a listener that is stopped straight away, so this monitor points at
        // a port where nothing listens.
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        MonitorDefinition Def(MonitorKind k, string target, bool on = true)
        {
            var m = new MonitorDefinition { HostId = h.Id, Kind = k, Target = target, IntervalSec = 5, Enabled = on };
            t.Monitoring.Save(m);
            return m;
        }
        var port = Def(MonitorKind.Port, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        var ping = Def(MonitorKind.Ping, "");
        var down = Def(MonitorKind.Port, closedPort.ToString());
        var off = Def(MonitorKind.Ping, "", on: false);
        // Save raised the 5 s interval to 60 and copied the host's customer onto the monitor.
        Assert.Equal((60, cust), (port.IntervalSec, port.CustomerId));
        // A monitor whose host id does not exist is rejected.
        Assert.Throws<ArgumentException>(() => t.Monitoring.Save(new MonitorDefinition { HostId = 999 }));

        // minInterval 1 lets the engine's passes follow each other quickly with the fast clock.
        t.Monitoring.Start(new ServicesFastClock(), minInterval: 1);
        Assert.True(t.Monitoring.IsRunning);
        // Waiting for two samples on each port monitor makes sure the open port was seen up before
        // it closes.
        await ServicesTestWorkspace.Until(() => t.Monitoring.Samples(port.Id).Count >= 2 && t.Monitoring.Samples(down.Id).Count >= 2
                                               && t.Monitoring.Samples(ping.Id).Count >= 1);
        // Stopping the listener turns the port monitor down. The wait ends once its LastState is 0
        // and the customer's health reads 1, 2, 0, which lines up with ping up and two port
        // monitors down.
        listener.Stop();
        await ServicesTestWorkspace.Until(() => t.Ws.Repo.Get<MonitorDefinition>(port.Id)!.LastState == 0
                                               && t.Monitoring.Health().SequenceEqual([new CustomerHealth(cust, 1, 2, 0)]));
        await t.Monitoring.StopAsync();
        Assert.False(t.Monitoring.IsRunning);

        Assert.Equal((100.0, 0.0), (t.Monitoring.Availability(ping.Id), t.Monitoring.Availability(down.Id)));
        // The port monitor has both up and down samples, so its availability falls strictly
        // between 0 and 100.
        Assert.True(t.Monitoring.Availability(port.Id) is > 0 and < 100);
        Assert.Empty(t.Monitoring.Samples(off.Id));
        // The disabled monitor never ran and has no samples, so its availability is NaN rather
        // than 0.
        Assert.True(double.IsNaN(t.Monitoring.Availability(off.Id)));
        // The flip alerts once and is stored once; the first check of a monitor never alerts.
        var alert = Assert.Single(t.Ws.Repo.All<AppNotification>());
        Assert.EndsWith("is down", alert.Title);
        Assert.Single(t.Notified);
        Assert.Equal(2, new DashboardService(t.Ws.Repo).Load().MonitorsDown);
        // After the closed-port monitor is deleted, the remaining monitors are listed in creation
        // order.
        t.Monitoring.Delete(down.Id);
        Assert.Equal([port.Id, ping.Id, off.Id], t.Monitoring.Monitors(cust).Select(m => m.Id));
    }
}
