using System.Globalization;
using System.Security.Cryptography;
using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Transfer;

namespace Zenlavia.Services;

/// <summary>
/// Create and run schedules through the action gate. Creating and switching on confirm, audit and respect
/// the customer's policy; switching off is audited. Switching on approves the schedule's current state once,
/// and the scheduler never renews an approval by itself.
/// </summary>
public sealed partial class SchedulerService : IAsyncDisposable
{
    /// <summary>
    /// A run found more than this late is treated as missed.
    /// </summary>
    public static readonly TimeSpan MissedAfter = TimeSpan.FromMinutes(15);

    private readonly Workspace _ws;
    private readonly PowerService _power;
    private readonly CommandCentreService _commands;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public SchedulerService(Workspace ws, PowerService power, CommandCentreService commands)
    { _ws = ws; _power = power; _commands = commands; }

    public List<Schedule> Schedules(long? customerId = null) => customerId is null
        ? _ws.Repo.Where<Schedule>("ORDER BY run_at_ms")
        : _ws.Repo.Where<Schedule>("WHERE customer_id=@customerId ORDER BY run_at_ms", new { customerId });

    /// <summary>A fingerprint of what a schedule would run: both scripts and the danger level, rather than the
    /// command's name, which can change without the script changing.</summary>
    public static string CommandFingerprint(SavedCommand c) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join('\0', c.ScriptPs, c.ScriptSh, ((int)c.Danger).ToString(CultureInfo.InvariantCulture)))));

    /// <summary>The saved command behind a schedule, or a plain reason why there is none.</summary>
    private SavedCommand CommandFor(Schedule s)
    {
        if (long.TryParse(s.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            var c = _ws.Repo.Get<SavedCommand>(id);
            if (c is not null) return c;
        }
        throw new ArgumentException("The command for this schedule is not in the library.");
    }

    /// <summary>Refuse a command that still needs a confirmation box. An unattended run has no one to type it into,
    /// and the only other way out is to stop checking.</summary>
    private static void RequireMandatory(SavedCommand cmd, IReadOnlyDictionary<string, string> values)
    {
        // Only the PowerShell script's parameters are checked; a parameter with a default never
        // counts as missing, and an empty value counts as missing.
        var missing = ScriptParameters.Parse(cmd.ScriptPs, out _)
            .Where(p => p.Mandatory && p.Default is null && (!values.TryGetValue(p.Name, out var v) || string.IsNullOrEmpty(v)))
            .Select(p => p.Name).ToList();
        if (missing.Count > 0)
            throw new ArgumentException($"\"{cmd.Name}\" needs a value for {string.Join(", ", missing)}. A scheduled command runs " +
                                        "unattended, so give it when scheduling.");
    }

    /// <summary>
    /// Create a schedule. Validates, then runs it through the gate.
    /// </summary>
    public async Task<GateOutcome<Schedule>> CreateAsync(Schedule s, IReadOnlyList<ManagedHost> hosts,
        IReadOnlyDictionary<string, string>? parameters = null, CancellationToken ct = default)
    {
        if (hosts.Count == 0) throw new ArgumentException("Select at least one host.");
        // One schedule row remembers its targets as a comma separated list.
        s.TargetHostIds = string.Join(',', hosts.Select(h => h.Id));
        // The customer comes from the first host only.
        s.CustomerId = hosts[0].CustomerId;
        // What runs unattended later is captured here, where someone can still type into a box, and what remains
        // to be decided fails now rather than when nobody is there to ask.
        var values = parameters is null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);
        SavedCommand? command = null;
        if (s.Kind == "command")
        {
            command = CommandFor(s);
            RequireMandatory(command, values);
            // The fingerprint is taken when the schedule is created so a later change to the
            // command's scripts or danger level can be detected.
            s.ApprovedHash = CommandFingerprint(command);
        }
        s.ApprovedParameters = System.Text.Json.JsonSerializer.Serialize(values);
        s.ApprovedBy = _ws.Technician.Name;

        // A kind other than power is taken as a command here; command is set only for "command",
        // so any other kind fails at the null dereference.
        var danger = s.Kind == "power" ? DangerLevel.Change : command!.Danger;
        var action = new ActionRequest("schedule.create",
            $"Schedule \"{s.Name}\" ({(command is null ? $"{s.Kind} {s.Payload}" : $"command {command.Name}")}) at " +
            $"{Time.FromMs(s.RunAtMs).ToLocalTime():g}",
            danger, hosts.Select(Workspace.Target).ToList(),
            ForDisplay(s.Kind, s.Payload, s.Recurrence, command, values), Verb: "schedule",
            IsUserScript: s.Kind == "command");
        return await _ws.Gate.RunAsync(action, async c =>
        {
            // A one-time restart due within a day is handed to the machines now, with its delay, and the
            // schedule is marked as run.
            var delaySec = (int)Math.Max(0, (Time.FromMs(s.RunAtMs) - Time.Now()).TotalSeconds);
            // Only a one-time restart at most 86,400 seconds away is handed over now; later or
            // recurring ones are left to the polling loop.
            if (s.Kind == "power" && s.Payload == "restart" && s.Recurrence == Recurrence.None && delaySec <= 86_400)
            {
                // Already approved above, so the restart's own gate does not ask again.
                var gate = new ActionGate(_ws.Audit, new PreApproved(), _ws.Policy, _ws.Technician);
                var rr = await _power.ExecuteAsync(hosts, "restart", delaySec, 0, "Scheduled maintenance: " + s.Name,
                    c, gate).ConfigureAwait(false);
                // If the hand-over fails, the exception leaves the gate before Save, so no
                // schedule row is stored.
                if (!rr.Executed) throw new InvalidOperationException(rr.Message);
                s.LastRunMs = Time.NowMs;
                // The machines now hold the restart themselves, so the schedule is switched off to
                // stop the loop running it a second time.
                s.Enabled = false;
            }
            _ws.Repo.Save(s);
            return s;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Poll for due schedules, every 30 seconds unless told otherwise.</summary>
    public void Start(TimeSpan? poll = null)
    {
        // A second Start while the loop exists does nothing, so there is never more than one
        // polling loop.
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        var interval = poll ?? TimeSpan.FromSeconds(30);
        _loop = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                // A failure in one pass is logged and the loop carries on, so one bad schedule
                // cannot stop the scheduler; only cancellation ends the loop.
                try { await RunDueAsync(_cts.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { AppLog.Error("Scheduler", ex); }
                try { await Task.Delay(interval, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>Switch a schedule on or off. Switching it on approves its current state once through the gate,
    /// so a schedule is runnable only when a technician has decided it should be.</summary>
    public async Task<GateOutcome<Schedule>> SetEnabledAsync(Schedule s, bool enabled, CancellationToken ct = default)
    {
        // The stored row is read again rather than trusting the caller's copy, so what is approved
        // is what is saved.
        var current = _ws.Repo.Get<Schedule>(s.Id) ?? throw new InvalidOperationException("The schedule no longer exists.");
        var hosts = current.TargetHostIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(id => long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hid)
                ? _ws.Repo.Get<ManagedHost>(hid) : null)
            .OfType<ManagedHost>().ToList();
        // When no target host can be found any more, the schedule itself stands as the target, so
        // the gate and audit still have a name and customer.
        var targets = hosts.Count > 0 ? hosts.Select(Workspace.Target).ToList() : [new ActionTarget(null, current.Name, current.CustomerId)];

        if (!enabled)
        {
            // Switching off skips the gate, because stopping a run needs no confirmation; it is
            // still audited.
            _ws.Repo.Execute("UPDATE schedules SET enabled=0 WHERE id=@id", new { id = current.Id });
            _ws.Audit.Append(new() { Technician = _ws.Technician.Name, CustomerId = current.CustomerId,
                Hosts = string.Join(", ", targets.Select(t => t.Name)), Action = "schedule.disable",
                Danger = DangerLevel.Change, Parameters = $"Schedule={current.Name}", Result = "OK" });
            current.Enabled = false;
            return new GateOutcome<Schedule>(GateStatus.Executed, current, "OK");
        }

        // A once-only schedule that has already run stays off: editing is the way to do something different.
        var now = Time.NowMs;
        // Because && binds tighter than ||, this reads as two separate once-only checks: the
        // schedule already ran, or its time has passed.
        if (current.Recurrence == Recurrence.None && current.LastRunMs is not null || current.Recurrence == Recurrence.None && current.RunAtMs <= now)
            return new GateOutcome<Schedule>(GateStatus.Refused, current,
                $"This one-time schedule has already run or its time has passed. Create a new schedule instead.");

        // A recurring schedule whose time has passed resumes at its next occurrence after now,
        // rather than running at once for the times it missed.
        var runAt = current.RunAtMs > now ? current.RunAtMs : NextOccurrence(current.RunAtMs, current.Recurrence, now);
        // Parameters are read before the gate so the dialog shows them.
        var values = ReadParameters(current);
        SavedCommand? command = null;
        if (current.Kind == "command")
        {
            command = CommandFor(current);
            RequireMandatory(command, values);
        }
        // Switching a command on is never below Change, even for a harmless command, because it
        // then runs unattended.
        var danger = current.Kind == "power" ? DangerLevel.Change
                   : command!.Danger < DangerLevel.Change ? DangerLevel.Change : command.Danger;
        // A power schedule records an empty fingerprint, since only a command has scripts to
        // compare.
        var approved = command is null ? "" : CommandFingerprint(command);
        var approver = _ws.Technician.Name;
        var action = new ActionRequest("schedule.enable",
            $"Switch on schedule \"{current.Name}\" ({(command is null ? $"{current.Kind} {current.Payload}" : $"command {command.Name}")}), next run {Time.FromMs(runAt).ToLocalTime():g}",
            danger, targets, ForDisplay(current.Kind, current.Payload, current.Recurrence, command, values), Verb: "schedule",
            IsUserScript: current.Kind == "command");
        return await _ws.Gate.RunAsync(action, _ =>
        {
            // The run time, fingerprint and approver are written together with enabled=1, so the
            // schedule only runs with the state the technician approved in this dialog.
            _ws.Repo.Execute("UPDATE schedules SET enabled=1, run_at_ms=@runAt, approved_hash=@hash, " +
                             "approved_by=@approver WHERE id=@id", new { runAt, hash = approved, approver, id = current.Id });
            current.Enabled = true; current.RunAtMs = runAt;
            current.ApprovedHash = approved; current.ApprovedBy = approver;
            return Task.FromResult(current);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Arguments the technician chose when this schedule was created, so an unattended command runs with the
    /// values that were approved rather than by asking for them.</summary>
    private static Dictionary<string, string> ReadParameters(Schedule s) =>
        string.IsNullOrWhiteSpace(s.ApprovedParameters) ? []
            : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(s.ApprovedParameters) ?? [];

    /// <summary>Whether the command behind a schedule still is the one that was approved: its name when it changed,
    /// otherwise null.</summary>
    private string? ChangedSinceApproval(Schedule s)
    {
        var command = long.TryParse(s.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? _ws.Repo.Get<SavedCommand>(id) : null;
        // A command that is missing returns null here, as does one whose fingerprint still
        // matches; the name is given only for a command that has changed.
        return command is not null && !string.Equals(s.ApprovedHash, CommandFingerprint(command), StringComparison.Ordinal) ? command.Name : null;
    }

    private static Dictionary<string, object?> ForDisplay(string kind, string payload, Recurrence recurrence, SavedCommand? cmd,
        IReadOnlyDictionary<string, string> values)
    {
        var d = new Dictionary<string, object?> { ["Kind"] = kind, ["Payload"] = payload, ["Recurrence"] = recurrence };
        if (cmd is not null) d["Command"] = cmd.Name;
        // Parameter values are added after the fixed keys; one named Kind, Payload, Recurrence or
        // Command is shown as "Parameter <name>", so the dialog keeps the real command and kind.
        foreach (var (k, v) in values) d[d.ContainsKey(k) ? $"Parameter {k}" : k] = v;
        return d;
    }

    /// <summary>
    /// The first occurrence of a recurring schedule that falls after <paramref name="nowMs"/>.
    ///
    /// The schedule's wall clock time is walked forward in whole days or weeks, so a daily schedule stays at its
    /// wall clock hour rather than drifting by an hour every time daylight saving turns.
    /// </summary>
    public static long NextOccurrence(long dueMs, Recurrence recurrence, long nowMs, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        int days = recurrence == Recurrence.Weekly ? 7 : 1;
        var local = TimeZoneInfo.ConvertTime(Time.FromMs(dueMs), zone).DateTime;
        // Land just short of now first, so the loop below normally makes a single step; a daylight saving hour handed
        // to AddDays can only move the result by an hour, which that step then carries forward.
        long skip = Math.Max(1, (nowMs - dueMs) / 86_400_000L / days - 1);
        while (true)
        {
            // Each try adds all the days again to the original local time rather than to the last
            // result, so a shift of an hour from one try never builds up in the next.
            var next = local.AddDays(days * skip);
            // A wall clock time inside the spring forward gap stands for one an hour later, so the schedule keeps its
            // hour instead of failing to find one.
            if (zone.IsInvalidTime(next)) next = next.AddHours(1);
            // The offset comes from the zone at the shifted wall clock time, so a date on the
            // other side of a daylight saving change gets its own offset rather than the one of
            // the original due time.
            long ms = new DateTimeOffset(next, zone.GetUtcOffset(next)).ToUnixTimeMilliseconds();
            if (ms > nowMs) return ms;
            skip++;
        }
    }

    private void Report(Schedule s, string outcome, Severity severity, string title, string body, bool audit = true)
    {
        if (audit)
            _ws.Audit.Append(new() { Technician = "scheduler", CustomerId = s.CustomerId, Hosts = s.Name,
                Action = "schedule.run", Danger = DangerLevel.Change,
                Parameters = $"Kind={s.Kind}; Payload={s.Payload}", Result = outcome + ": " + body });
        _ws.Notifier.Notify(new AppNotification { CustomerId = s.CustomerId, Severity = severity, Title = title, Body = body });
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        // Whatever the loop ends with, including cancellation, is swallowed, so disposing does not
        // throw.
        if (_loop is not null) try { await _loop.ConfigureAwait(false); } catch { }
        _cts?.Dispose();
    }

    /// <summary>The scheduler acts for the technician who approved it, and says so in its name.</summary>
    private sealed class SchedulerTechnician(ICurrentTechnician current, string approvedBy) : ICurrentTechnician
    {
        public long? Id => current.Id;
        /// <summary>
        /// An empty approver falls back to the current technician's name, so the audit always names
        /// someone.
        /// </summary>
        public string Name => "scheduler (approved by " + (string.IsNullOrWhiteSpace(approvedBy) ? current.Name : approvedBy) + ")";
    }

    private sealed class PreApproved : IConfirmationService
    {
        public Task<ConfirmationResponse> ConfirmAsync(ConfirmationRequest request, CancellationToken ct = default)
            => Task.FromResult(new ConfirmationResponse(true, request.RequiredPhrase ?? ""));
    }
}
