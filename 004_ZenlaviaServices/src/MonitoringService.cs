/*
 * RemoteHealthProbe answers the monitoring engine's health checks by running a remote script on
 * the host and reading the first element of its JSON result. MonitoringService stores monitor
 * definitions and samples through the workspace repository and builds a single MonitorEngine in
 * Start. That engine receives a resolver for enabled monitors, a host lookup and callbacks that
 * persist each sample, the monitor's latest state and alerts, then raise StateChanged. StopAsync
 * disposes the engine and clears it so Start can build a fresh one.
 */
using System.Net.NetworkInformation;
using Zenlavia.Core;
using Zenlavia.Monitoring;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>
/// Adapts the remote executor to the health checks of the monitoring engine.
/// </summary>
public sealed class RemoteHealthProbe : IHealthProbe
{
    private readonly Workspace workspace;

    public RemoteHealthProbe(Workspace ws) { this.workspace = ws; }

    public async Task<ProbeResult> ServiceRunningAsync(ManagedHost host, string serviceName, CancellationToken cancellationToken)
    {
        var run = await this.workspace.Remote(host).RunAsync(Scripts.ServiceState,
            new Dictionary<string, object?> { ["Name"] = serviceName }, cancellationToken).ConfigureAwait(false);
        // A failed remote run becomes a not-ok result carrying stderr rather than an exception; a
        // missing Status reads as empty, which never matches Running.
        if (!run.Ok) return new ProbeResult(false, run.StdErr);
        var status = run.Root()[0].GetProperty("Status").GetString() ?? "";
        return new ProbeResult(status.Equals("Running", StringComparison.OrdinalIgnoreCase), status);
    }

    public async Task<ProbeResult> DiskFreePercentAsync(ManagedHost host, string drive, CancellationToken cancellationToken)
    {
        var run = await this.workspace.Remote(host).RunAsync(Scripts.DiskFree,
            new Dictionary<string, object?> { ["Drive"] = drive }, cancellationToken).ConfigureAwait(false);
        if (!run.Ok) return new ProbeResult(false, run.StdErr);
        // Success here only means the script ran; the percentage travels as text with one decimal
        // in invariant culture, e.g. 12.34 becomes "12.3".
        var pct = run.Root()[0].GetProperty("FreePercent").GetDouble();
        return new ProbeResult(true, pct.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>Runs the monitoring engine and stores its samples and alerts.</summary>
public sealed class MonitoringService : IAsyncDisposable
{
    private readonly Workspace workspace;
    /// <summary>
    /// Null while stopped; Start sets it and StopAsync clears it.
    /// </summary>
    private MonitorEngine? _engine;

    public MonitoringService(Workspace ws) { this.workspace = ws; }

    /// <summary>Raised after a check's sample and the monitor's state are stored.</summary>
    public event Action<MonitorDefinition>? StateChanged;

    public List<MonitorDefinition> Monitors(long? customerId = null) => customerId is null
        ? this.workspace.Repo.Where<MonitorDefinition>("ORDER BY id")
        : this.workspace.Repo.Where<MonitorDefinition>("WHERE customer_id=@customerId ORDER BY id", new { customerId });

    /// <summary>
    /// Saving raises the interval to at least a minute and copies the host's customer onto the monitor.
    /// </summary>
    public long Save(MonitorDefinition m)
    {
        // The caller's object is changed in place, e.g. 30 becomes 60 before saving.
        if (m.IntervalSec < 60) m.IntervalSec = 60;
        // Throws before anything is written, so a monitor is never saved without an existing host.
        var host = this.workspace.Repo.Get<ManagedHost>(m.HostId) ?? throw new ArgumentException("Host not found.");
        m.CustomerId = host.CustomerId;
        return this.workspace.Repo.Save(m);
    }

    public void Delete(long id) => this.workspace.Repo.Delete<MonitorDefinition>(id);

    public List<MonitorSample> Samples(long monitorId, int limit = 200) =>
        this.workspace.Repo.Where<MonitorSample>("WHERE monitor_id=@monitorId ORDER BY ms DESC LIMIT @limit", new { monitorId, limit });

    /// <summary>Availability as a percentage over the samples we still have.</summary>
    public double Availability(long monitorId)
    {
        var all = this.Samples(monitorId, 10_000);
        // Counts at most the newest 10,000 samples and returns NaN when there are none; 3 ok out
        // of 4 gives 75.0.
        return all.Count == 0 ? double.NaN : Math.Round(100.0 * all.Count(x => x.Ok) / all.Count, 1);
    }

    /// <summary>Starts the engine. Idempotent.</summary>
    public void Start(IMonitorClock? clock = null, INetworkProbe? network = null, IHealthProbe? health = null,
                      int minInterval = 60)
    {
        // A second call returns at once and ignores its arguments, so a new clock or probe needs
        // StopAsync first.
        if (_engine is not null) return;
        _engine = new MonitorEngine(
            definitionResolver: () => this.Monitors().Where(m => m.Enabled).ToList(),
            hostResolver: id => this.workspace.Repo.Get<ManagedHost>(id),
            options: new MonitorEngineOptions
            {
                Network = network ?? new NetworkProbe(),
                Health = health ?? new RemoteHealthProbe(this.workspace),
                Notify = n =>
                {
                    // A storage failure is only logged, so the notifier still receives the alert.
                    try { this.workspace.Repo.Insert(n); }
                    catch (Exception ex) { AppLog.Warn("Could not store monitor alert: " + ex.Message); }
                    this.workspace.Notifier.Notify(n);
                },
                Faulted = ex => AppLog.Error("Monitoring", ex),
                Checked = (def, sample) =>
                {
                    // The sample is stored first, then only last_state and last_check_ms are
                    // written to the monitor row, and listeners are told last, so they see stored
                    // data.
                    sample.MonitorId = def.Id;
                    this.workspace.Repo.Insert(sample);
                    this.workspace.Repo.Execute("UPDATE monitors SET last_state=@s, last_check_ms=@ms WHERE id=@id",
                        new { s = def.LastState, ms = def.LastCheckMs, id = def.Id });
                    this.StateChanged?.Invoke(def);
                },
                Clock = clock ?? new SystemMonitorClock(),
                MinIntervalSeconds = minInterval,
            });
        _engine.Start();
    }

    /// <summary>Rollups for the dashboard cards; empty before <see cref="Start"/>.</summary>
    public IReadOnlyList<CustomerHealth> Health() => _engine?.GetHealthSummary() ?? Array.Empty<CustomerHealth>();

    public bool IsRunning => _engine?.IsRunning ?? false;

    public async Task StopAsync()
    {
        if (_engine is null) return;
        // The field is cleared only after disposal completes, so IsRunning and Health read the old
        // engine until then.
        await _engine.DisposeAsync().ConfigureAwait(false);
        _engine = null;
    }

    public async ValueTask DisposeAsync() => await this.StopAsync().ConfigureAwait(false);
}
