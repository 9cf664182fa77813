using System.Collections.Concurrent;
using Zenlavia.Core;

namespace Zenlavia.Remote;

/// <summary>
/// Keeps one remote host connection per saved host instead of creating a new one for every call.
/// Hosts that have not been saved yet (id 0) are not cached.
///
/// <para>Because the connections stay open, they must be disposed. Dispose the cache on shutdown
/// so that they are closed.</para>
/// </summary>
public sealed class RemoteHostCache : IAsyncDisposable
{
    private readonly ConcurrentDictionary<long, IRemoteHost> _hosts = new();
    private IRemoteHostFactory _factory = default!;

    public RemoteHostCache(IRemoteHostFactory factory)
        => _factory = factory;

    /// <summary>
    /// Unsaved hosts (id 0) get a fresh connection on every call that the cache never tracks or
    /// disposes. Saved hosts share one, and GetOrAdd may run the factory twice under a race,
    /// keeping only one result.
    /// </summary>
    public IRemoteHost Get(ManagedHost host)
        => host.Id == 0 ? _factory.Create(host) : _hosts.GetOrAdd(host.Id, _ => _factory.Create(host));

    /// <summary>Called when a host is edited or deleted, so a changed address actually takes effect.</summary>
    public async Task InvalidateAsync(long hostId)
    {
        // Removing before disposing means a concurrent Get builds a fresh connection rather than
        // receiving the one being closed.
        if (_hosts.TryRemove(hostId, out var old))
            await old.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var host in _hosts.Values)
            await host.DisposeAsync().ConfigureAwait(false);

        _hosts.Clear();
    }
}
