using Zenlavia.Core;

namespace Zenlavia.Remote;

/// <summary>
/// Runs one script on many hosts at once, with a cap on how many run simultaneously.
///
/// <para>Without the cap, every host would get its own connection at the same moment. Eight at a
/// time by default keeps it fast while limiting the load.</para>
/// </summary>
public sealed class MultiHostRunner
{
    private Func<ManagedHost, IRemoteHost> _resolve = default!;

    public MultiHostRunner(Func<ManagedHost, IRemoteHost> resolve)
    {
        _resolve = resolve;
        MaxParallel = 8;
    }
    public int MaxParallel { get; init; }

    /// <summary>Fires once per host as it starts and again when it ends, so a UI can show live progress.</summary>
    public event Action<ManagedHost, string>? HostStatusChanged;

    public async Task<MultiRunResult> RunAsync(
        IReadOnlyList<ManagedHost> hosts,
        RemoteScript script,
        IReadOnlyDictionary<string, object?> parameters,
        CancellationToken ct = default)
    {
        // MaxParallel must be at least 1; zero would leave every host waiting until cancellation.
        using var gate = new SemaphoreSlim(MaxParallel);

        var tasks = hosts.Select(async host =>
        {
            // WaitAsync only observes the token while it is actually waiting, so cancellation is
            // checked again once a slot is acquired: a queued host must not start after Stop.
            try
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The slot was never taken here, so nothing is released.
                HostStatusChanged?.Invoke(host, "Failed");
                return new HostRunResult(host, RemoteResult.Fail("Cancelled before it ran", TimeSpan.Zero));
            }

            if (ct.IsCancellationRequested)
            {
                // The slot was acquired, so it must be given back even though the host does not
                // run.
                gate.Release();
                HostStatusChanged?.Invoke(host, "Failed");
                return new HostRunResult(host, RemoteResult.Fail("Cancelled before it ran", TimeSpan.Zero));
            }

            try
            {
                HostStatusChanged?.Invoke(host, "Running");

                RemoteResult result;
                try
                {
                    // Exceptions from resolving the connection are caught here too, so a host that
                    // cannot connect is reported as Failed instead of faulting WhenAll.
                    result = await _resolve(host).RunAsync(script, parameters, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    result = RemoteResult.Fail("Cancelled", TimeSpan.Zero);
                }
                catch (Exception ex)
                {
                    // One unreachable host must not abort the whole batch.
                    result = RemoteResult.Fail(Redactor.Redact(ex.Message), TimeSpan.Zero);
                }

                HostStatusChanged?.Invoke(host, result.Ok
                    ? "Succeeded"
                    : "Failed");

                return new HostRunResult(host, result);
            }
            finally
            {
                gate.Release();
            }
        });

        // Results keep the order of the input hosts, not the order they finished.
        var finished = await Task.WhenAll(tasks).ConfigureAwait(false);
        return new MultiRunResult(finished);
    }
}
