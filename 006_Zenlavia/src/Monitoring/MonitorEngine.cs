using System.Globalization;
using Zenlavia.Core;

namespace Zenlavia.Monitoring;

/// <summary>Up, down and not-yet-checked monitor counts for one customer (a dashboard card).</summary>
public sealed record CustomerHealth(long? CustomerId, int Up, int Down, int Unknown);

/// <summary>What the engine probes with, where its results go, and its clock.</summary>
public sealed class MonitorEngineOptions
{
    public required INetworkProbe Network { get; init; }
    public required IHealthProbe Health { get; init; }
    /// <summary>Called when a monitor flips between up and down.</summary>
    public Action<AppNotification> Notify { get; init; } = _ => { };
    /// <summary>Called with a check's exception; the engine carries on with the next check.</summary>
    public Action<Exception> Faulted { get; init; } = _ => { };
    /// <summary>Called after each check, once the definition's LastState and LastCheckMs are set.</summary>
    public Action<MonitorDefinition, MonitorSample> Checked { get; init; } = (_, _) => { };
    public required IMonitorClock Clock { get; init; }
    /// <summary>Floor on every monitor's interval, so a short IntervalSec cannot flood a host.</summary>
    public int MinIntervalSeconds { get; init; } = 60;
}

/// <summary>
/// Runs the monitors: a loop on the clock that re-reads the definitions each pass (so edits take
/// effect without a restart) and checks those that are due.
/// </summary>
public sealed class MonitorEngine : IAsyncDisposable
{
    private readonly Func<IReadOnlyList<MonitorDefinition>> _definitionResolver;
    private readonly Func<long, ManagedHost?> _hostResolver;
    private readonly MonitorEngineOptions _options;
    private readonly CancellationTokenSource _stop = new();
    private IReadOnlyList<MonitorDefinition> _last = [];
    private Task? _loop;

    public MonitorEngine(Func<IReadOnlyList<MonitorDefinition>> definitionResolver, Func<long, ManagedHost?> hostResolver,
        MonitorEngineOptions options)
    {
        _definitionResolver = definitionResolver;
        _hostResolver = hostResolver;
        _options = options;
    }

    public bool IsRunning => _loop is { IsCompleted: false };

    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    /// <summary>Counts by customer over the definitions of the last pass.</summary>
    public IReadOnlyList<CustomerHealth> GetHealthSummary() => _last
        .GroupBy(d => d.CustomerId)
        .OrderBy(g => g.Key)
        .Select(g => new CustomerHealth(g.Key, g.Count(d => d.LastState == 1), g.Count(d => d.LastState == 0),
            g.Count(d => d.LastState is not (0 or 1))))
        .ToList();

    private async Task RunAsync(CancellationToken ct)
    {
        // The tick is short enough for the smallest interval to be kept to within a few seconds.
        var tick = TimeSpan.FromSeconds(Math.Clamp(_options.MinIntervalSeconds, 1, 5));
        while (!ct.IsCancellationRequested)
        {
            try { await CheckDueAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { _options.Faulted(e); }
            // The wait sits outside the check's try, so a pass that faults still waits a tick.
            try { await _options.Clock.DelayAsync(tick, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }

    private async Task CheckDueAsync(CancellationToken ct)
    {
        var definitions = _last = _definitionResolver();
        long now = _options.Clock.UtcNow.ToUnixTimeMilliseconds();
        var due = definitions.Where(d => d.Enabled &&
            (d.LastCheckMs is null || now - d.LastCheckMs >= 1000L * Math.Max(d.IntervalSec, _options.MinIntervalSeconds)));

        // Probes run side by side, so one slow host does not hold up the rest; their results are
        // then handed on one at a time, as the store behind Checked is not built for concurrency.
        var results = await Task.WhenAll(due.Select(async d =>
        {
            try
            {
                var host = _hostResolver(d.HostId);
                return host is null ? default : (d, host, await ProbeAsync(d, host, ct).ConfigureAwait(false));
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _options.Faulted(e);
                return default;
            }
        })).ConfigureAwait(false);

        foreach (var (def, host, result) in results.Where(r => r.Item1 is not null))
        {
            try { Record(def, host, result); }
            catch (Exception e) { _options.Faulted(e); }
        }
    }

    private async Task<ProbeResult> ProbeAsync(MonitorDefinition d, ManagedHost host, CancellationToken ct)
    {
        switch (d.Kind)
        {
            case MonitorKind.Ping: return await _options.Network.PingAsync(host.Address, ct).ConfigureAwait(false);
            case MonitorKind.Port:
                return await _options.Network.TcpConnectAsync(host.Address, int.Parse(d.Target, CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
            case MonitorKind.Service: return await _options.Health.ServiceRunningAsync(host, d.Target, ct).ConfigureAwait(false);
            case MonitorKind.DiskFree:
                // The probe reports only the percent; the monitor is down below its threshold.
                var r = await _options.Health.DiskFreePercentAsync(host, d.Target, ct).ConfigureAwait(false);
                return r with { Ok = r.Ok && double.TryParse(r.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var free) && free >= d.Threshold };
            default: throw new NotSupportedException($"Monitor kind {d.Kind} is not supported.");
        }
    }

    private void Record(MonitorDefinition def, ManagedHost host, ProbeResult result)
    {
        long ms = _options.Clock.UtcNow.ToUnixTimeMilliseconds();
        int previous = def.LastState, state = result.Ok ? 1 : 0;
        def.LastState = state;
        def.LastCheckMs = ms;
        _options.Checked(def, new MonitorSample { MonitorId = def.Id, Ms = ms, Ok = result.Ok, Value = result.Value });

        // Only a change between up and down alerts; the first check of a new monitor does not.
        if (previous is 0 or 1 && previous != state)
        {
            string what = def.Kind is MonitorKind.Ping ? "Ping" : $"{def.Kind} {def.Target}";
            _options.Notify(new AppNotification
            {
                CustomerId = def.CustomerId,
                Severity = result.Ok ? Severity.Info : Severity.Warning,
                Title = $"{host}: {what} is {(result.Ok ? "up again" : "down")}",
                Body = result.Value,
                Ms = ms,
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_loop is not null)
            await _loop.ConfigureAwait(false);
        _stop.Dispose();
    }
}
