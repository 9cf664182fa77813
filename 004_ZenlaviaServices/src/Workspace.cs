using Zenlavia.Core;
using Zenlavia.Data;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>
/// Thrown when a guarded operation did not happen - declined, blocked, or it failed on the remote machine.
/// </summary>
/// <remarks>
/// A <see cref="GateOutcome{T}"/> says why an action did not run, and <see cref="RemoteResult"/> says why a command failed.
/// Without this, every ViewModel would have to remember both checks. Catching <see cref="RemoteOperationException"/> once
/// in the command closest to the user covers every operation.
/// </remarks>
public sealed class RemoteOperationException : Exception
{
    public RemoteOperationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Everything the UI shares: one database, one vault, one gate.
/// </summary>
public sealed class Workspace : IAsyncDisposable
{
    public Workspace(AppPaths paths, IConfirmationService confirm, ICurrentTechnician technician, INotifier notifier)
    {
        Paths = paths;
        // The log directory is set before the database opens, so errors raised during setup are
        // written to the log.
        AppLog.Directory = paths.Logs;
        Db = new Database(paths);
        Repo = new Repository(Db);
        Vault = new Vault(Repo, paths);
        Audit = new AuditLog(Repo);
        Policy = new CustomerPolicy(Repo);
        HostKeys = new HostKeyStore(Repo);
        Confirm = confirm;
        Technician = technician;
        Notifier = notifier;
        // The gate and the host factory share the same confirmation service, so prompts for
        // actions and for host keys come from one place.
        Gate = new ActionGate(Audit, confirm, Policy, technician);
        Factory = new RemoteHostFactory(Vault, HostKeys, confirm);
        Hosts = new RemoteHostCache(Factory);
    }

    public AppPaths Paths { get; }
    public Database Db { get; }
    public Repository Repo { get; }
    public Vault Vault { get; }
    public AuditLog Audit { get; }
    public CustomerPolicy Policy { get; }
    public HostKeyStore HostKeys { get; }
    public IConfirmationService Confirm { get; }
    public ICurrentTechnician Technician { get; }
    public INotifier Notifier { get; }
    public IActionGate Gate { get; }
    public IRemoteHostFactory Factory { get; }
    public RemoteHostCache Hosts { get; }

    /// <summary>For tests: substitute a host without real credentials.</summary>
    public Func<ManagedHost, IRemoteHost>? HostOverride { get; set; }

    /// <summary>
    /// A test override that returns null falls through to the real cache.
    /// </summary>
    public IRemoteHost Remote(ManagedHost h) => HostOverride?.Invoke(h) ?? Hosts.Get(h);

    /// <summary>
    /// Id 0 marks a host that is not stored in the database and is passed as null.
    /// </summary>
    public static ActionTarget Target(ManagedHost h) => new(h.Id == 0 ? null : (long?)h.Id, h.ToString(), h.CustomerId);

    /// <summary>
    /// Read-only action, run through the gate.
    /// </summary>
    /// <exception cref="RemoteOperationException">The action was blocked, declined, or failed remotely.</exception>
    public async Task<RemoteResult> ReadAsync(ManagedHost host, RemoteScript script,
        IReadOnlyDictionary<string, object?>? p = null, bool audited = false, CancellationToken ct = default)
    {
        // The last argument is true unless audited is set, so reads are not audited by default.
        var r = await Gate.RunAsync(
            new ActionRequest(script.Id, script.Title, DangerLevel.Read, new[] { Target(host) }, p, "", false, false, !audited),
            c => Remote(host).RunAsync(script, p, c), ct).ConfigureAwait(false);
        // An action that never ran and a command that failed need different wording; checking only one of the two
        // would report "ok" while nothing happened.
        if (!r.Executed || r.Value == null)
            throw new RemoteOperationException(r.Message);
        if (!r.Value.Ok)
            throw new RemoteOperationException(string.IsNullOrWhiteSpace(r.Value.StdErr) ? "The command failed." : r.Value.StdErr);
        return r.Value;
    }

    /// <summary>
    /// A change on one or more hosts, guarded and audited.
    /// </summary>
    /// <remarks>
    /// The guard is here, once, so that guarding cannot be forgotten when an operation is added. The script is adapted to
    /// each host's protocol (see <see cref="PosixScripts"/>) as it runs, and the first host that fails ends the run.
    /// </remarks>
    public async Task<GateOutcome<RemoteResult>> ChangeAsync(IReadOnlyList<ManagedHost> hosts, RemoteScript script,
        Dictionary<string, object?> p, string verb, string? title = null, CancellationToken ct = default)
    {
        var req = new ActionRequest(script.Id, title ?? script.Title, script.Danger,
            hosts.Select(Target).ToList(), p, verb, false, false, false);

        return await Gate.RunAsync(req, async c =>
        {
            RemoteResult? last = null;
            foreach (var host in hosts)
            {
                // The script is adapted per host, so a mixed batch of Windows and POSIX hosts runs
                // in one call.
                last = await Remote(host).RunAsync(PosixScripts.For(script, host.Protocol), p, c).ConfigureAwait(false);
                // Hosts after the first failure are not touched; the failing result is returned in
                // place of the last success.
                if (!last.Ok)
                    return last;
            }
            // An empty host list leaves last null, and the null-forgiving operator hides this from
            // the gate.
            return last!;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the host cache is disposed; the database and vault are not disposed here.
    /// </summary>
    public async ValueTask DisposeAsync() => await Hosts.DisposeAsync().ConfigureAwait(false);
}
