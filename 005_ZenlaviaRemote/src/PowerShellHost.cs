using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Zenlavia.Core;

namespace Zenlavia.Remote;

/// <summary>
/// Runs <see cref="RemoteScript"/> objects in-process on a runspace, either locally or over
/// WinRM. No process is spawned.
/// </summary>
public sealed class PowerShellHost : IRemoteHost, IAsyncDisposable
{
    /// <summary>
    /// Set only once opening succeeds, so the unlocked fast path never hands out a pool that is
    /// still opening.
    /// </summary>
    private readonly string _address;
    private readonly bool _https;
    private readonly Func<SecretHandle?>? _credential;
    private RunspacePool? _pool;
    private readonly SemaphoreSlim _poolLock = new(1, 1);

    private PowerShellHost(string name, string address, bool https,
                           Func<SecretHandle?>? credential, HostProtocol protocol)
    {
        Name = name;
        _address = address;
        _https = https;
        _credential = credential;
        Protocol = protocol;
    }

    public static PowerShellHost Local(string name = "This PC")
        => new(name, "localhost", https: false, null, HostProtocol.LocalMachine);

    /// <param name="credential">Fetched per connection so it is never stored here.</param>
    public static PowerShellHost WinRm(string name, string address, bool https,
                                       Func<SecretHandle?> credential)
        => new(name, address, https, credential, HostProtocol.Windows);

    public string Name { get; }
    public HostProtocol Protocol { get; }
    public bool IsLocal => Protocol == HostProtocol.LocalMachine;

    private static InitialSessionState CreateSessionState()
    {
        var state = InitialSessionState.CreateDefault();

        // Removes the execution policy as an obstacle for scripts that are already trusted
        // inside this process. Only Windows has execution policies; elsewhere setting one throws.
        if (OperatingSystem.IsWindows())
            state.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;

        // A module that is missing on one machine must not stop every later command from
        // importing, so failures are reported per command instead of aborting the pool.
        state.ThrowOnRunspaceOpenError = false;

        return state;
    }

    private async Task<RunspacePool> GetPoolAsync(CancellationToken ct)
    {
        // Unlocked fast path. The state is checked again at 68 under the lock, because another
        // caller may have opened the pool in between.
        if (_pool?.RunspacePoolStateInfo?.State == RunspacePoolState.Opened)
            return _pool;

        await _poolLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_pool?.RunspacePoolStateInfo?.State == RunspacePoolState.Opened)
                return _pool;

            // A pool that exists but is not Opened, for example after a dropped WinRM connection,
            // is disposed and replaced here, so the next call reconnects.
            _pool?.Dispose();

            RunspacePool pool;
            if (IsLocal)
            {
                pool = RunspaceFactory.CreateRunspacePool(CreateSessionState());
                // At most four scripts run at once on this machine.
                pool.SetMaxRunspaces(4);
            }
            else
            {
                // A host with no credential id yields null here, and then no PSCredential is
                // passed.
                using var secret = _credential?.Invoke();
                // Ports 5985 and 5986 are the standard WinRM HTTP and HTTPS ports. OpenTimeout is
                // in milliseconds, so connecting is bounded at 15 s.
                var connection = new WSManConnectionInfo(
                    useSsl: _https,
                    computerName: _address,
                    port: _https ? 5986 : 5985,
                    appName: "/wsman",
                    shellUri: "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                    credential: secret is null ? null : new PSCredential(secret.QualifiedUser, secret.ToSecureString()))
                {
                    // Negotiate uses Kerberos on a domain and falls back to NTLM elsewhere. Basic
                    // over HTTP would send the password unencrypted, so it is never offered.
                    AuthenticationMechanism = AuthenticationMechanism.Negotiate,
                    OpenTimeout = 15_000,
                    OperationTimeout = 0,
                    // Certificates are verified. A self-signed listener has to be trusted
                    // explicitly rather than bypassed.
                    SkipCACheck = false,
                    SkipCNCheck = false,
                    SkipRevocationCheck = false
                };

                pool = RunspaceFactory.CreateRunspacePool(1, 4, connection);
            }

            // If ct fires, WaitAsync throws before _pool is assigned, so a cancelled open is never
            // handed out. Nothing else holds such a pool, or one that failed or timed out, so it is
            // disposed here once its open has settled, as a pool closed mid-open can still add a
            // runspace; else each retry would leave its runspaces and connection behind.
            var open = Task.CompletedTask;
            try
            {
                open = Task.Factory.FromAsync(pool.BeginOpen, pool.EndOpen, null);
                await open.WaitAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                _ = open.ContinueWith(_ => pool.Dispose(), TaskScheduler.Default);
                throw;
            }
            _pool = pool;
            return pool;
        }
        finally
        {
            // Released in finally so that a failed or cancelled open does not block every later
            // caller.
            _poolLock.Release();
        }
    }

    public async Task<RemoteResult> RunAsync(
        RemoteScript script,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken ct = default)
    {
        // Started before the pool is fetched, so Duration includes connection time.
        var timer = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var pool = await GetPoolAsync(ct).ConfigureAwait(false);
            using var ps = PowerShell.Create();

            ps.RunspacePool = pool;
            // useLocalScope keeps variables the script sets from leaking into later scripts that
            // reuse the same pooled runspace.
            ps.AddScript(script.PowerShell, useLocalScope: true);

            // Values travel as typed objects, not as text woven into the command.
            if (parameters is not null)
                foreach (var (name, value) in parameters)
                    ps.AddParameter(name, value);

            // Added after the parameters because AddParameter binds to the most recently added
            // command. Added earlier, the parameters would go to Out-String. A width of 220 keeps
            // wide tables from being cut at a narrower default.
            if (script.Output == ScriptOutput.Text)
                ps.AddCommand("Out-String").AddParameter("Width", 220);

            using var registration = ct.Register(() =>
            {
                try { ps.BeginStop(null, null); }
                catch { /* already finished */ }
            });

            // Bounded. A runspace can otherwise sit in a blocking call (for example waiting for
            // console input) forever, which would hang RunAsync.
            var effectiveTimeout = script.Timeout ?? TimeSpan.FromMinutes(5);

            var output = await Task.Factory
                .FromAsync(ps.BeginInvoke(), ps.EndInvoke)
                .WaitAsync(effectiveTimeout, ct)
                .ConfigureAwait(false);

            var errors = new System.Text.StringBuilder();
            foreach (var error in ps.Streams.Error)
                errors.AppendLine(Redactor.Redact(error.ToString()));

            // Both conditions are required. HadErrors with no error records is not treated as a
            // failure.
            bool failed = ps.HadErrors && errors.Length > 0;

            if (script.Output == ScriptOutput.Text)
            {
                // Out-String emits string chunks. TrimEnd drops the trailing newline it appends.
                var text = string.Concat(output.Select(o => o?.BaseObject as string ?? o?.ToString()));
                return new RemoteResult(!failed, Json: "", StdOut: text.TrimEnd(),
                                        StdErr: errors.ToString().Trim(), Duration: timer.Elapsed);
            }

            // In JSON mode Json holds a JSON array and StdOut is empty. Text mode is the reverse.
            return new RemoteResult(!failed, Json: PsJson.Serialize(output), StdOut: "",
                                    StdErr: errors.ToString().Trim(), Duration: timer.Elapsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TimeoutException)
        {
            // A command that never finished must not look like one that succeeded, and its
            // output (if any) is not trustworthy.
            return RemoteResult.Fail("The command timed out.", timer.Elapsed);
        }
        catch (Exception ex)
        {
            // Everything else, including a pool that fails to open, becomes a Fail result with a
            // readable message instead of an exception.
            return RemoteResult.Fail(Explain(ex), timer.Elapsed);
        }
    }

    /// <summary>
    /// Checks the connection and reports who the session runs as, using the target's own
    /// <c>$env:ComputerName</c> so the reported host is the one actually reached rather than the
    /// address that was configured.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(CancellationToken ct = default)
    {
        var result = await RunAsync(new RemoteScript(
            Id: "conn.test",
            Title: "Connection test",
            Danger: DangerLevel.Read,
            PowerShell: "[pscustomobject]@{ Computer = $env:COMPUTERNAME; Version = $PSVersionTable.PSVersion.ToString(); User = [Environment]::UserName }",
            Output: ScriptOutput.Json), ct: ct).ConfigureAwait(false);

        if (!result.Ok)
            return new ConnectionTestResult(false, result.StdErr);

        // The test script emits one object, so the first array element carries Computer, Version
        // and User.
        var root = result.Root();
        var first = root[0];

        bool ok = true;
        string message = $"Connected to {first.GetProperty("Computer").GetString()} " +
                         $"(PowerShell {first.GetProperty("Version").GetString()}) as " +
                         $"{first.GetProperty("User").GetString()}.";
        return new ConnectionTestResult(ok, message);
    }

    /// <summary>
    /// Turns an exception from WinRM or JSON handling into something a person can act on. The
    /// transport's own messages are accurate but point at internal terms that mean nothing to an
    /// operator.
    /// </summary>
    public static string Explain(Exception ex)
    {
        // The transport usually wraps the real cause, so the inner message is used. It is redacted
        // before matching, so no returned text contains what the redactor removes.
        var message = Redactor.Redact((ex.InnerException ?? ex).Message);

        bool Has(string s) => message.Contains(s, StringComparison.OrdinalIgnoreCase);

        // The first match wins, so the specific causes are checked before the generic reachability
        // phrases.
        if (ex is System.Management.Automation.Remoting.PSRemotingTransportException)
        {
            if (Has("Access is denied"))
                return "Access denied. The account needs administrator rights on the target, or membership of Remote Management Users.";

            if (Has("TrustedHosts") || Has("Kerberos"))
                return "Kerberos could not be used. For IP addresses or non-domain hosts use HTTPS, or add the host to TrustedHosts on this PC.";

            if (Has("certificate"))
                return "The target's certificate is not trusted. Install a trusted certificate on the target; ZENLAVIA does not skip certificate checks.";

            if (Has("cannot complete the operation") || Has("cannot connect")
                || Has("WinRM client cannot process") || Has("not running"))
                return "WinRM is not reachable. Check the address, that WinRM is running on the target (Enable-PSRemoting) and that port 5985/5986 is open.";

            return "WinRM connection failed: " + message;
        }

        if (ex is RemoteException)
            return "The target reported an error: " + message;

        // Other exceptions pass through with only redaction applied.
        return message;
    }

    public ValueTask DisposeAsync()
    {
        _pool?.Dispose();
        _pool = null;
        // After this the host cannot be used again, because GetPoolAsync would wait on a disposed
        // lock.
        _poolLock.Dispose();
        return ValueTask.CompletedTask;
    }
}
