using System.Globalization;
using Zenlavia.Core;
using Zenlavia.Services;

namespace Zenlavia.Tests.Services;

public sealed class PowerAndSchedulerTests
{
    [Fact]
    public async Task Power_restart_over_ssh_needs_the_typed_verb_and_tracks_recovery()
    {
        // The shim is installed before the workspace so that every sudo call in this test is
        // logged to its file.
        using var sudo = ServicesSudoShim.Install();
        await using var t = new ServicesTestWorkspace();
        var ssh = t.AddSshHost();
        var tag = Guid.NewGuid().ToString("N");
        var seen = new Queue<bool>([true, false, true]);       // still up, then down, then back
        t.Power.RecoveryPoll = TimeSpan.FromMilliseconds(20);
        // The reachability check dequeues while more than one answer is left, then keeps returning
        // the last one: true, false, true, true and so on, so the host is seen going down and then
        // coming back.
        t.Power.IsReachable = (_, _) => Task.FromResult(seen.Count > 1 ? seen.Dequeue() : seen.Peek());

        t.Answer = _ => new(true, "reboot");
        // Typing "reboot" instead of the required phrase is refused, and nothing is written to the
        // power history.
        Assert.Equal(GateStatus.Refused, (await t.Power.ExecuteAsync([ssh], "restart", 0, 0, tag)).Status);
        Assert.Empty(t.Power.History());
        t.Answer = r => new(true, r.RequiredPhrase ?? "");
        var r = await t.Power.ExecuteAsync([ssh], "restart", 0, 0, tag);
        Assert.True(r.Executed && r.Value!.Ok, r.Message + r.Value?.StdErr);
        Assert.Equal((DangerLevel.Disruptive, "restart"), (t.Asked[^1].Danger, t.Asked[^1].RequiredPhrase));
        // The shutdown is sent without waiting ("+0") and carries the tag, which proves the
        // command came from this run.
        Assert.Contains($"-n shutdown -r +0 ZENLAVIA: {tag}", sudo.Calls);
        // The row turns Online just before the notice goes out, so the test waits for the notice.
        await ServicesTestWorkspace.Until(() => { lock (t.Notified) return t.Notified.Any(n => n.Title == "ssh1 is back online"); });
        Assert.Equal("Online", t.Power.History().Single().State);
        // An action the service does not know is rejected with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => t.Power.ExecuteAsync([ssh], "hibernate"));
    }

    [Theory]
    [InlineData(true, "Did not restart")]
    [InlineData(false, "Timed out")]
    public async Task Recovery_that_never_completes_becomes_an_exception(bool up, string state)
    {
        await using var t = new ServicesTestWorkspace();
        var h = new ManagedHost { Name = "pc", Address = "127.0.0.1" };
        var op = new PowerOperation { HostName = "pc", Action = "restart", State = "Pending" };
        t.Ws.Repo.Insert(op);
        // With a 10 ms poll and a 200 ms timeout, tracking gives up after about twenty checks.
        t.Power.RecoveryPoll = TimeSpan.FromMilliseconds(10);
        t.Power.RecoveryTimeout = TimeSpan.FromMilliseconds(200);
        t.Power.IsReachable = (_, _) => Task.FromResult(up);
        // The tracking is awaited directly here, so the state can be read as soon as it returns.
        await t.Power.TrackRecoveryAsync(h, op, 0);
        Assert.Equal(state, t.Ws.Repo.Get<PowerOperation>(op.Id)!.State);
        Assert.Contains(t.Notified, n => n.Severity == Severity.Warning && n.Body == state);
    }

    /// <summary>
    /// Schedules are created an hour ahead, so none is due until MakeDue moves its time.
    /// </summary>
    private static Schedule Sched(string name, string kind, string payload, Recurrence rec = Recurrence.None) =>
        new() { Name = name, Kind = kind, Payload = payload, Recurrence = rec, RunAtMs = Time.NowMs + 3_600_000 };

    /// <summary>
    /// The run time is written straight to the table, past the service, to make a stored schedule
    /// due and `late` overdue.
    /// </summary>
    private static void MakeDue(ServicesTestWorkspace t, Schedule s, TimeSpan late) =>
        t.Ws.Repo.Execute("UPDATE schedules SET run_at_ms=@due WHERE id=@id", new { due = Time.NowMs - (long)late.TotalMilliseconds, id = s.Id });

    [Fact]
    public async Task Scheduler_runs_due_command_and_power_schedules_as_the_approver_without_asking()
    {
        using var sudo = ServicesSudoShim.Install();
        await using var t = new ServicesTestWorkspace();
        var ssh = t.AddSshHost();
        var cmd = new SavedCommand { Name = "Echo", ScriptPs = "param([Parameter(Mandatory)][string]$Word) $Word", ScriptSh = "echo scheduled" };
        t.Commands.Save(cmd);
        var id = cmd.Id.ToString(CultureInfo.InvariantCulture);
        // The PowerShell script has a mandatory Word parameter, so creating the schedule without a
        // value for it throws.
        await Assert.ThrowsAsync<ArgumentException>(() => t.Scheduler.CreateAsync(Sched("x", "command", id), [ssh]));

        var c = (await t.Scheduler.CreateAsync(Sched("nightly", "command", id, Recurrence.Daily), [ssh], new Dictionary<string, string> { ["Word"] = "hi" })).Value!;
        var p = (await t.Scheduler.CreateAsync(Sched("abort", "power", "abort"), [ssh])).Value!;
        // A one-time restart within a day is handed to the machine at once, with its delay.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // One hour ahead is 3_600_000 ms, or 60 minutes, hence "+60" in the sudo call. The
        // schedule is switched off because the machine now holds the restart.
        var handed = await t.Scheduler.CreateAsync(Sched("restart " + tag, "power", "restart"), [ssh]);
        Assert.True(handed.Executed, handed.Message);
        Assert.False(t.Ws.Repo.Get<Schedule>(handed.Value!.Id)!.Enabled);
        Assert.Contains($"-n shutdown -r +60 ZENLAVIA: Scheduled maintenance: restart {tag}", sudo.Calls);

        MakeDue(t, c, TimeSpan.FromMinutes(1));
        MakeDue(t, p, TimeSpan.FromMinutes(1));
        // The count is taken before the run so the test can show that scheduled runs ask no
        // further confirmation.
        var asked = t.Asked.Count;
        await t.Scheduler.RunDueAsync();
        Assert.Equal(asked, t.Asked.Count);
        // The SSH host runs ScriptSh, so the output is "scheduled" and not the PowerShell word.
        var run = Assert.Single(t.Commands.History());
        Assert.Equal("scheduled", Assert.Single(t.Commands.Results(run.Id)).Output.Trim());
        Assert.Contains(t.Audit(), a => a.Technician == "scheduler (approved by tester)" && a.Action == "cmd.user");
        // The abort schedule is carried out as "shutdown -c" and recorded as a finished power
        // operation.
        Assert.Contains(t.Power.History(), o => o.Action == "abort" && o.State == "Done");
        Assert.Contains("-n shutdown -c", sudo.Calls);
        var cs = t.Ws.Repo.Get<Schedule>(c.Id)!;
        Assert.True(cs.Enabled && cs.LastRunMs is not null && cs.RunAtMs > Time.NowMs);   // recurring: on to the next day
        var ps = t.Ws.Repo.Get<Schedule>(p.Id)!;
        Assert.True(!ps.Enabled && ps.LastRunMs is not null);                            // one-time: done
        // Both the command schedule and the abort schedule send an Info notice ending in " ran".
        Assert.Equal(2, t.Notified.Count(n => n.Title.EndsWith(" ran") && n.Severity == Severity.Info));
        await t.Scheduler.RunDueAsync();
        Assert.Single(t.Commands.History());                   // nothing is due twice
    }

    [Fact]
    public async Task Scheduler_reports_missed_runs_and_switches_off_a_command_changed_since_approval()
    {
        // No sudo shim is needed here, because these schedules only run commands.
        await using var t = new ServicesTestWorkspace();
        var ssh = t.AddSshHost();
        var cmd = new SavedCommand { Name = "Echo", ScriptPs = "'x'", ScriptSh = "echo x" };
        t.Commands.Save(cmd);
        var s = (await t.Scheduler.CreateAsync(Sched("daily", "command", cmd.Id.ToString(CultureInfo.InvariantCulture), Recurrence.Daily), [ssh])).Value!;

        // An hour late counts as missed, while a minute late runs: the missed run is skipped,
        // reported, and the schedule moves to its next time without setting LastRunMs.
        MakeDue(t, s, TimeSpan.FromHours(1));
        await t.Scheduler.RunDueAsync();
        Assert.Empty(t.Commands.History());
        Assert.Contains(t.Notified, n => n.Title == "Schedule \"daily\" missed");
        var after = t.Ws.Repo.Get<Schedule>(s.Id)!;
        Assert.True(after.Enabled && after.LastRunMs is null && after.RunAtMs > Time.NowMs);

        // Saving a changed script changes the command's fingerprint, so it no longer matches the
        // one approved when the schedule was created.
        cmd.ScriptSh = "echo changed";
        t.Commands.Save(cmd);
        MakeDue(t, s, TimeSpan.FromMinutes(1));
        await t.Scheduler.RunDueAsync();
        Assert.Empty(t.Commands.History());
        Assert.False(t.Ws.Repo.Get<Schedule>(s.Id)!.Enabled);
        Assert.Contains(t.Audit(), a => a.Action == "schedule.run" && a.Result.StartsWith("Refused: The command \"Echo\" changed"));

        // Switching on again approves the changed command once, and resumes at the next occurrence.
        var on = await t.Scheduler.SetEnabledAsync(s, true);
        // Switching the schedule back on goes through the gate at the Change level and stores the
        // new fingerprint as ApprovedHash.
        Assert.True(on.Executed, on.Message);
        Assert.Equal(DangerLevel.Change, t.Asked[^1].Danger);
        Assert.Equal(SchedulerService.CommandFingerprint(cmd), t.Ws.Repo.Get<Schedule>(s.Id)!.ApprovedHash);
        Assert.True(t.Ws.Repo.Get<Schedule>(s.Id)!.RunAtMs > Time.NowMs);
        // Switching off also goes through the gate and is audited.
        Assert.True((await t.Scheduler.SetEnabledAsync(s, false)).Executed);
        Assert.Contains(t.Audit(), a => a.Action == "schedule.disable");

        var once = (await t.Scheduler.CreateAsync(Sched("once", "command", cmd.Id.ToString(CultureInfo.InvariantCulture)), [ssh])).Value!;
        MakeDue(t, once, TimeSpan.FromMinutes(1));
        // A one-time schedule whose run time has already passed has no next run, so the gate
        // refuses switching it on.
        Assert.Equal(GateStatus.Refused, (await t.Scheduler.SetEnabledAsync(once, true)).Status);
    }
}
