using System.Globalization;
using Zenlavia.Core;

namespace Zenlavia.Services;

public sealed partial class SchedulerService
{
    /// <summary>
    /// Run every enabled schedule whose time has come. A run found too late is reported as missed rather than run
    /// at a time nobody approved; a command that changed since it was switched on is switched off, because the
    /// approval was for the old script. Runs go through a gate that confirms on the approver's behalf, so the
    /// production lock and the audit still apply.
    /// </summary>
    public async Task RunDueAsync(CancellationToken ct = default)
    {
        var now = Time.NowMs;
        foreach (var s in _ws.Repo.Where<Schedule>("WHERE enabled=1 AND run_at_ms<=@now ORDER BY run_at_ms", new { now }))
        {
            ct.ThrowIfCancellationRequested();
            var hosts = s.TargetHostIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hid)
                    ? _ws.Repo.Get<ManagedHost>(hid) : null)
                .OfType<ManagedHost>().ToList();
            var late = TimeSpan.FromMilliseconds(now - s.RunAtMs);
            long? ranAt = late > MissedAfter ? null : now;
            if (ranAt is null)
                Report(s, "Missed", Severity.Warning, $"Schedule \"{s.Name}\" missed",
                    $"Due {Time.FromMs(s.RunAtMs).ToLocalTime():g}, found {late.TotalMinutes:0} minutes late; not run.");
            else if (s.Kind == "command" && ChangedSinceApproval(s) is { } changed)
            {
                // Switched off for good: only a technician switching it on again approves the new script.
                _ws.Repo.Execute("UPDATE schedules SET enabled=0 WHERE id=@id", new { id = s.Id });
                Report(s, "Refused", Severity.Warning, $"Schedule \"{s.Name}\" switched off",
                    $"The command \"{changed}\" changed since the schedule was approved. Switch the schedule on again to approve it.");
                continue;
            }
            else
            {
                var gate = new ActionGate(_ws.Audit, new PreApproved(), _ws.Policy, new SchedulerTechnician(_ws.Technician, s.ApprovedBy));
                try
                {
                    // The gate audits the run itself, so the report only notifies.
                    if (s.Kind == "command")
                    {
                        var p = ReadParameters(s).ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
                        var (o, _) = await _commands.RunAsync(CommandFor(s), hosts, p, ct, gate).ConfigureAwait(false);
                        Report(s, o.Status.ToString(), o.Executed && o.Value!.Failed == 0 ? Severity.Info : Severity.Error,
                            $"Schedule \"{s.Name}\" ran", o.Executed ? o.Value!.AuditSummary : o.Message, audit: false);
                    }
                    else
                    {
                        var o = await _power.ExecuteAsync(hosts, s.Payload, 0, 0, "Scheduled maintenance: " + s.Name, ct, gate).ConfigureAwait(false);
                        Report(s, o.Status.ToString(), o.Executed && o.Value!.Ok ? Severity.Info : Severity.Error,
                            $"Schedule \"{s.Name}\" ran", o.Executed ? o.Value!.AuditSummary : o.Message, audit: false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Nothing reached the gate (no hosts, command gone, unknown action): audit it here.
                    Report(s, "Failed", Severity.Error, $"Schedule \"{s.Name}\" failed", ex.Message);
                }
            }
            // A one-time schedule is done either way; a recurring one moves on rather than repeating this run.
            // A missed run keeps the last run it really had.
            if (s.Recurrence == Recurrence.None)
                _ws.Repo.Execute("UPDATE schedules SET last_run_ms=COALESCE(@ranAt, last_run_ms), enabled=0 WHERE id=@id", new { ranAt, id = s.Id });
            else
                _ws.Repo.Execute("UPDATE schedules SET last_run_ms=COALESCE(@ranAt, last_run_ms), run_at_ms=@next WHERE id=@id",
                    new { ranAt, next = NextOccurrence(s.RunAtMs, s.Recurrence, now), id = s.Id });
        }
    }
}
