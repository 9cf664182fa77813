/*
 * Wraps a Workspace to read state from one Windows host and to request service or process changes.
 * Read methods reject SSH hosts, run a named script through ReadAsync and map the returned JSON to
 * typed records, sorting services and processes for display. Change methods pass a one-host target
 * list, script parameters, a lower-case verb and a readable description to ChangeAsync and return
 * its outcome unchanged. The static CSV helper turns an already fetched process list into one
 * report row per process.
 */
using Zenlavia.Core;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>Remote administration of a host: services, processes, logged-in users/RDP sessions.
/// Read operations run immediately; service/process changes go through the action gate.
/// OS actions (restart/shutdown/log off) live in <see cref="PowerService"/>.</summary>
public sealed class HostAdminService
{
    /// <summary>
    /// Set once by the constructor; every remote call in this class goes through it.
    /// </summary>
    Workspace ha;
    public HostAdminService(Workspace ws) { ha = ws; }

    /// <summary>
    /// Throws before any remote call when the host uses SSH, so callers get one plain message
    /// rather than a script failure; every other protocol passes.
    /// </summary>
    static void RequireWindows(ManagedHost h, string what)
    {
        if (h.Protocol == HostProtocol.Ssh)
            throw new RemoteOperationException(what + " is available for Windows hosts. For Linux/Unix hosts use the Command Centre.");
    }

    public async Task<SystemInfo> GetSystemInfoAsync(ManagedHost h, CancellationToken ct = default)
    {
        RequireWindows(h, "System information");
        var r = await ha.ReadAsync(h, Scripts.SystemInfo, ct: ct).ConfigureAwait(false);
        return RemoteJson.First<SystemInfo>(r.Json) ?? throw new RemoteOperationException("No data returned.");
    }

    public async Task<List<InstalledApp>> GetInstalledAppsAsync(ManagedHost h, CancellationToken ct = default)
    {
        RequireWindows(h, "Application inventory");
        var r = await ha.ReadAsync(h, Scripts.InstalledApps, ct: ct).ConfigureAwait(false);
        return RemoteJson.List<InstalledApp>(r.Json);
    }

    public async Task<List<ServiceInfo>> ListServicesAsync(ManagedHost h, CancellationToken ct = default)
    {
        RequireWindows(h, "Service management");
        var r = await ha.ReadAsync(h, Scripts.ListServices, ct: ct).ConfigureAwait(false);
        // Sorted by display name ignoring case, so names starting with lower-case letters fall
        // into normal alphabetical order.
        return RemoteJson.List<ServiceInfo>(r.Json).OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<GateOutcome<RemoteResult>> ControlServiceAsync(ManagedHost h, string serviceName, string action,
                                                                CancellationToken ct = default)
    {
        RequireWindows(h, "Service management");
        // Only these three exact, case-sensitive strings pass; "start" is rejected here.
        if (action is not ("Start" or "Stop" or "Restart")) throw new ArgumentException("Unknown action", nameof(action));
        var script = Scripts.ServiceControlFor(action);
        // The verb is the action in lower case, e.g. "Restart" becomes "restart", while the
        // description keeps the original casing.
        return await ha.ChangeAsync([h], script, new() { ["Name"] = serviceName, ["Action"] = action },
            action.ToLowerInvariant(), $"{action} service {serviceName} on {h}", ct).ConfigureAwait(false);
    }

    public async Task<List<ProcessInfo>> ListProcessesAsync(ManagedHost h, CancellationToken ct = default)
    {
        RequireWindows(h, "Process management");
        var r = await ha.ReadAsync(h, Scripts.ListProcesses, ct: ct).ConfigureAwait(false);
        // Heaviest CPU users first; ties, such as several idle processes at 0 percent, are ordered
        // by largest working set.
        return RemoteJson.List<ProcessInfo>(r.Json).OrderByDescending(p => p.CpuPercent).ThenByDescending(p => p.WorkingSetBytes).ToList();
    }

    /// <summary>
    /// The process is identified by id alone; the name only appears in the description.
    /// </summary>
    public Task<GateOutcome<RemoteResult>> StopProcessAsync(ManagedHost h, int pid, string name, CancellationToken ct = default) =>
        ha.ChangeAsync([h], Scripts.StopProcess, new() { ["Id"] = pid },
            "end", $"End process {name} ({pid}) on {h}", ct);

    public async Task<List<UserSession>> ListSessionsAsync(ManagedHost h, CancellationToken ct = default)
    {
        RequireWindows(h, "Session list");
        var r = await ha.ReadAsync(h, Scripts.ListSessions, ct: ct).ConfigureAwait(false);
        return RemoteJson.List<UserSession>(r.Json);
    }

    /// <summary>CSV of a computer's process snapshot.</summary>
    public static string ProcessReportCsv(ManagedHost h, IEnumerable<ProcessInfo> processes) =>
        Csv.Write(new[] { "Host", "Id", "Name", "CpuPercent", "WorkingSetMB", "PrivateMB", "Threads",
                          "Handles", "StartTime", "Path", "Company" },
            processes.Select(p => new object?[] { h.ToString(), p.Id, p.Name, p.CpuPercent, p.WorkingSetMb,
                                                  Math.Round(p.PrivateBytes / 1048576.0, 1), p.Threads,
                                                  p.Handles, p.StartTime, p.Path, p.Company }));
}
