/*
 * Runs a power or session action on a list of hosts as one gated request, keeping one
 * PowerOperation row per host and raising OperationChanged on every state change. Inside the gate
 * callback all rows are inserted and the hosts run one after another. Successful restarts are then
 * passed to TrackRecoveryAsync without awaiting it, which polls IsReachable until the host has
 * gone down and come back or the timeout passes. History reads the rows back newest first.
 */
using System.Net.Sockets;
using Zenlavia.Core;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>Remote restart / shutdown / log-off. Multi-device ops run strictly one at a time, every
/// device gated and recorded. Restarts are tracked until the device is reachable again.</summary>
public sealed class PowerService
{
    Workspace hb;
    /// <summary>
    /// Defaults are a 15 minute recovery window, 10 second polls and DefaultReachable; all three
    /// can be replaced after construction.
    /// </summary>
    public PowerService(Workspace ws) { hb = ws; RecoveryTimeout = TimeSpan.FromMinutes(15); RecoveryPoll = TimeSpan.FromSeconds(10); IsReachable = DefaultReachable; }

    public event Action<PowerOperation>? OperationChanged;

    /// <summary>How long to wait for a restarted computer to come back before flagging an exception.</summary>
    public TimeSpan RecoveryTimeout { get; set; }

    /// <summary>Interval between connectivity polls while waiting for recovery.</summary>
    public TimeSpan RecoveryPoll { get; set; }

    /// <summary>Pluggable reachability probe.</summary>
    public Func<ManagedHost, CancellationToken, Task<bool>> IsReachable { get; set; }

    /// <summary>Management-plane ports in preference order (RDP, WinRM/HTTP, WinRM/HTTPS, SSH, SMB).</summary>
    public static readonly int[] ProbePorts = [3389, 5985, 5986, 22, 445];

    /// <summary>
    /// A host counts as reachable once any port accepts a TCP connection; ports are tried in order,
    /// so a silent host costs up to 5 × 1.5 s = 7.5 s.
    /// </summary>
    public static async Task<bool> DefaultReachable(ManagedHost h, CancellationToken ct)
    {
        foreach (var port in ProbePorts)
        {
            using var c = new TcpClient();
            // Connection errors and per-port timeouts are swallowed so the next port is tried;
            // once the caller's ct is cancelled the filter fails and the exception propagates.
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(1500);
                await c.ConnectAsync(h.Address, port, cts.Token).ConfigureAwait(false);
                return true;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        return false;
    }

    /// <summary>action: restart | shutdown | abort | logoff | lock.</summary>
    public async Task<GateOutcome<RemoteResult>> ExecuteAsync(IReadOnlyList<ManagedHost> hosts, string action,
        int delaySeconds = 0, int sessionId = 0, string message = "", CancellationToken ct = default, IActionGate? gate = null)
    {
        // Unknown actions throw here, before any row is built or the gate is asked.
        var (script, verb, p) = action switch
        {
            "restart" => (Scripts.Restart, "restart", new Dictionary<string, object?> { ["DelaySeconds"] = delaySeconds, ["Message"] = Msg(message, "Restart") }),
            "shutdown" => (Scripts.Shutdown, "shutdown", new Dictionary<string, object?> { ["DelaySeconds"] = delaySeconds, ["Message"] = Msg(message, "Shutdown") }),
            "abort" => (Scripts.AbortShutdown, "abort", new Dictionary<string, object?>()),
            "logoff" => (Scripts.LogOff, "logoff", new Dictionary<string, object?> { ["SessionId"] = sessionId }),
            "lock" => (Scripts.Disconnect, "lock", new Dictionary<string, object?> { ["SessionId"] = sessionId }),
            _ => throw new ArgumentException("Unknown power action " + action)
        };
        // Built in host order, so ops[i] always belongs to hosts[i]; a host Id of 0 is stored as a
        // null HostId.
        var ops = hosts.Select(h => new PowerOperation
        {
            HostId = h.Id == 0 ? null : h.Id, CustomerId = h.CustomerId, HostName = h.ToString(),
            Action = action, TechnicianId = hb.Technician.Id, Detail = delaySeconds > 0 ? $"in {delaySeconds} s" : ""
        }).ToList();

        var desc = hosts.Count == 1 ? $"{Title(action)} {hosts[0]}" : $"{Title(action)} {hosts.Count} computers";
        var outcome = await (gate ?? hb.Gate).RunAsync(new ActionRequest(script.Id, desc, script.Danger,
            Targets: hosts.Select(Workspace.Target).ToList(), Parameters: p, Verb: verb),
            async c =>
            {
                // Rows are inserted here, not when built, so history is written only when the gate
                // invokes this callback.
                foreach (var op in ops) { hb.Repo.Insert(op); OperationChanged?.Invoke(op); }
                RemoteResult last = null!;
                var failed = new List<string>();
                // Hosts run strictly in sequence; a failure on one does not stop the rest.
                for (int i = 0; i < hosts.Count; i++)
                {
                    last = await hb.Remote(hosts[i]).RunAsync(PosixScripts.For(script, hosts[i].Protocol), p, c).ConfigureAwait(false);
                    // A successful restart or shutdown stays Pending; other successful actions are
                    // Done.
                    ops[i].State = last.Ok ? (action is "restart" or "shutdown" ? "Pending" : "Done") : "Failed";
                    if (!last.Ok) { ops[i].Detail = last.StdErr; failed.Add(hosts[i].ToString()); }
                    // Pending rows get their completion time later from TrackRecoveryAsync, or
                    // never for a shutdown.
                    if (ops[i].State is "Done" or "Failed") ops[i].CompletedMs = Time.NowMs;
                    hb.Repo.Update(ops[i]); OperationChanged?.Invoke(ops[i]);
                }
                // If every host succeeded, the last host's result is returned; otherwise one
                // failure names every failed host.
                return failed.Count == 0 ? last : RemoteResult.Fail("Failed on " + string.Join(", ", failed) + ": " + last.StdErr, TimeSpan.Zero);
            }, ct).ConfigureAwait(false);

        // The tracking task is discarded, so ExecuteAsync returns without waiting and tracking
        // gets no cancellation token.
        if (outcome.Executed && action == "restart")
            for (int i = 0; i < hosts.Count; i++)
                if (ops[i].State == "Pending") _ = TrackRecoveryAsync(hosts[i], ops[i], delaySeconds);
        return outcome;
    }

    /// <summary>Watch a restarted computer until it comes back. Never expires silently: a computer
    /// that never returns becomes an exception.</summary>
    public async Task TrackRecoveryAsync(ManagedHost h, PowerOperation op, int delaySeconds, CancellationToken ct = default)
    {
        try
        {
            // The deadline is counted after this delay, so a 60 s delay with the default timeout
            // gives about 16 minutes in all.
            if (delaySeconds > 0) await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct).ConfigureAwait(false);
            op.State = "Restarting"; hb.Repo.Update(op); OperationChanged?.Invoke(op);

            var deadline = DateTime.UtcNow + RecoveryTimeout;
            // Set by the first failed probe; it decides whether Online may be reported and which
            // state is recorded at the deadline.
            var sawDown = false;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(RecoveryPoll, ct).ConfigureAwait(false);
                var up = await IsReachable(h, ct).ConfigureAwait(false);
                if (!up) { sawDown = true; continue; }
                if (!sawDown) continue;     // still up — restart has not taken effect yet

                op.State = "Online"; op.CompletedMs = Time.NowMs;
                hb.Repo.Update(op); OperationChanged?.Invoke(op);
                hb.Notifier.Notify(new AppNotification { CustomerId = h.CustomerId, Severity = Severity.Info,
                    Title = $"{h} is back online", Body = "Restart completed." });
                return;
            }
            // Down but never back gives "Timed out"; never seen down gives "Did not restart".
            op.State = sawDown ? "Timed out" : "Did not restart";
            op.CompletedMs = Time.NowMs; hb.Repo.Update(op); OperationChanged?.Invoke(op);
            hb.Notifier.Notify(new AppNotification { CustomerId = h.CustomerId, Severity = Severity.Warning,
                Title = $"{h}: restart not confirmed", Body = op.State });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Error("Recovery tracking failed", ex); }
    }

    /// <summary>
    /// Newest first by id, capped at limit rows; with no customer id, every customer's rows are
    /// returned.
    /// </summary>
    public List<PowerOperation> History(long? customerId = null, int limit = 500) =>
        customerId is null
            ? hb.Repo.Where<PowerOperation>("ORDER BY id DESC LIMIT @limit", new { limit })
            : hb.Repo.Where<PowerOperation>("WHERE customer_id=@customerId ORDER BY id DESC LIMIT @limit", new { customerId, limit });

    /// <summary>
    /// A blank message falls back to a default, e.g. "Restart requested by ZENLAVIA".
    /// </summary>
    static string Msg(string m, string what) => string.IsNullOrWhiteSpace(m) ? what + " requested by ZENLAVIA" : m;
    /// <summary>
    /// Builds the start of the gate description; any other action text is used as is.
    /// </summary>
    static string Title(string action) => action switch
    { "restart" => "Restart", "shutdown" => "Shut down", "abort" => "Abort restart on", "logoff" => "Log off user on", "lock" => "Lock session on", _ => action };
}
