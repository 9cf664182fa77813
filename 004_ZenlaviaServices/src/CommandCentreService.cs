using System.Text.Json;
using Zenlavia.Core;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// The command centre: preset/user library CRUD, silent parallel execution across a multi-selection
/// of hosts, and immutable logged runs.
public sealed class CommandCentreService
{
    private readonly Workspace hc;

    public CommandCentreService(Workspace ws) { hc = ws; MaxParallel = 8; }

    public int MaxParallel { get; set; }

    /// Ensures the shipped presets exist in the database (by name).
    public void SeedPresets()
    {
        // Presets are matched by name alone, so a renamed preset is inserted again and existing
        // presets are never updated with new content.
        var existing = hc.Repo.Where<SavedCommand>("WHERE built_in = 1")
                         .Select(c => c.Name).ToHashSet();
        foreach (var p in Scripts.Presets.Where(p => !existing.Contains(p.Name)))
            hc.Repo.Insert(new SavedCommand
            {
                Name = p.Name,
                Collection = p.Collection,
                Description = p.Description,
                ScriptPs = p.ScriptPs,
                ScriptSh = p.ScriptSh,
                Danger = p.Danger,
                BuiltIn = true,
            });
    }

    /// Search <paramref name="search"/> matches name, collection, description or script — the
    /// library search box. Presets and user commands are stored identically; the flag only guards edit/delete.
    public List<SavedCommand> Library(string? search = null, long? customerId = null)
    {
        var all = hc.Repo.Where<SavedCommand>(
            "WHERE customer_id IS NULL OR customer_id=@customerId ORDER BY collection, name", new { customerId });
        if (string.IsNullOrWhiteSpace(search)) return all;
        // Search covers ScriptPs but not ScriptSh, so text found only in the shell script does not
        // match.
        return all.Where(c =>
            c.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            c.Collection.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            c.Description.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            c.ScriptPs.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public long Save(SavedCommand c)
    {
        // Only saved built-ins are blocked; a built-in with Id 0 is a new row and can still be
        // inserted.
        if (c.BuiltIn && c.Id != 0)
            throw new InvalidOperationException("Built-in commands are read-only. Duplicate it to edit.");
        // Fail at save time, not deep inside a pwsh invocation at run time.
        ScriptParameters.Parse(c.ScriptPs, out var error);
        if (error is not null) throw new ArgumentException("PowerShell syntax error: " + error);
        // Raising the level here means a stored user command never sits below Change.
        if (c.Danger < DangerLevel.Change) c.Danger = DangerLevel.Change;  // every command logs at least Change
        return hc.Repo.Save(c);
    }

    public void Delete(SavedCommand c)
    {
        // The check uses the passed object's flag, not the stored row.
        if (c.BuiltIn) throw new InvalidOperationException("Built-in commands cannot be deleted.");
        hc.Repo.Delete<SavedCommand>(c.Id);
    }

    /// Progress: each host's current state, raised as it changes.
    public event Action<ManagedHost, string>? HostStatusChanged;

    /// Runs <paramref name="command"/> on every host in <paramref name="hosts"/>.
    /// The run is recorded before it starts; the per-host results are logged once the runner finishes.
    /// On completion the finished run is returned too, so the caller stamps it with feedback.
    public async Task<(GateOutcome<MultiRunResult> Outcome, CommandRun? Run)> RunAsync(
        SavedCommand command, IReadOnlyList<ManagedHost> hosts,
        IReadOnlyDictionary<string, object?> parameters, CancellationToken ct = default,
        IActionGate? gate = null)   // null → the workspace's default gate.
    {
        // An empty selection is rejected before the gate is consulted, so no run row or approval
        // request is ever created for zero hosts.
        if (hosts.Count == 0) throw new ArgumentException("Select at least one host.");
        var script = Scripts.FromCommand(command);
        var runner = new MultiHostRunner(hc.Remote) { MaxParallel = MaxParallel };
        runner.HostStatusChanged += (h, s) => HostStatusChanged?.Invoke(h, s);

        CommandRun? run = null;

        var preset = Scripts.IsGenuinePreset(command);
        var request = new ActionRequest(
            preset ? "cmd.builtin" : "cmd.user",
            hosts.Count == 1 ? $"Run \"{command.Name}\" on {hosts[0]}" : $"Run \"{command.Name}\" on {hosts.Count} hosts",
            // The preset's own registered level; a user command is at least Change.
            preset ? command.Danger : command.Danger < DangerLevel.Change ? DangerLevel.Change : command.Danger,
            hosts.Select(Workspace.Target).ToList(), parameters, "run",
            IsUserScript: !preset,    // presets ask for nothing; user commands can
            PublicRange: false,
            Quiet: false);

        // The run row is inserted only inside the gate callback, so a run the gate refuses or
        // cancels leaves no history entry and the returned Run stays null.
        var outcome = await (gate ?? hc.Gate).RunAsync(request, async c =>
        {
            // Record the run before it starts.
            run = new CommandRun
            {
                CommandName = command.Name,
                Script = command.ScriptPs,
                Parameters = Redactor.FormatParameters(parameters),
                Danger = DangerPolicy.Effective(request),
                TechnicianId = hc.Technician.Id,
                TargetCount = hosts.Count,
            };
            // Inserting first assigns run.Id, which every CommandResult below needs as its RunId;
            // moving this after the runner would orphan the result rows.
            hc.Repo.Insert(run);

            // If the runner throws or is cancelled, the run row remains with no results, counts or
            // EndMs, because the update below is never reached.
            var result = await runner.RunAsync(hosts, script, parameters, c).ConfigureAwait(false);

            // One log row per host result.
            foreach (var r in result.Results)
                hc.Repo.Insert(new CommandResult
                {
                    RunId = run.Id,
                    HostId = r.Host.Id == 0 ? (long?)null : r.Host.Id,
                    HostName = r.Host.ToString(),
                    Ok = r.Result.Ok,
                    Output = r.Result.DisplayText,
                    Error = r.Result.StdErr,
                    DurationMs = (long)r.Result.Duration.TotalMilliseconds,
                });

            // Counts and end time are written once, after every host has finished, so a run in
            // progress shows zero successes and failures.
            run.SuccessCount = result.Succeeded;
            run.FailCount = result.Failed;
            run.EndMs = Time.NowMs;
            hc.Repo.Update(run);
            return result;
        }, ct).ConfigureAwait(false);

        return (outcome, run);
    }

    public List<CommandRun> History(int limit = 200) =>
        hc.Repo.Where<CommandRun>("ORDER BY id DESC LIMIT @limit", new { limit });

    public List<CommandResult> Results(long runId) =>
        hc.Repo.Where<CommandResult>("WHERE run_id=@runId ORDER BY host_name", new { runId });

    /// Exports a run's results. Formats: csv | json | txt.
    public static string Export(CommandRun run, IReadOnlyList<CommandResult> results, string format) =>
        format.ToLowerInvariant() switch
        {
            "csv" => Csv.Write(new[] { "Host", "Ok", "DurationMs", "Output", "Error" },
                results.Select(r => new object?[] { r.HostName, r.Ok, r.DurationMs, r.Output, r.Error })),
            "json" => JsonSerializer.Serialize(new
            {
                run.CommandName,
                Started = Time.FromMs(run.StartMs),
                Ended = Time.FromMs(run.EndMs),
                run.TargetCount,
                run.SuccessCount,
                run.FailCount,
                Results = results.Select(r => new { r.HostName, r.Ok, r.DurationMs, r.Output, r.Error }),
            }, new JsonSerializerOptions { WriteIndented = true }),
            "txt" => string.Join(Environment.NewLine,
                new[] { $"{run.CommandName} — {Time.FromMs(run.StartMs):u} — {run.SuccessCount} ok, {run.FailCount} failed", "" }
                .Concat(results.SelectMany(r => new[]
                {
                    $"===== {r.HostName} [{(r.Ok ? "OK" : "FAILED")}] {r.DurationMs} ms",
                    r.Output, r.Error, "",
                }))),
            _ => throw new ArgumentException("Format must be csv, json or txt."),
        };
}
