/*
 * Declares the contract for running scripts on one managed host: a factory creates a connection
 * for each ManagedHost, and the connection is disposed asynchronously.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenlavia.Core;

public interface IRemoteHost : IAsyncDisposable
{
    string Name { get; }
    HostProtocol Protocol { get; }
    /// <summary>
    /// Parameters are optional named values passed alongside the script.
    /// </summary>
    Task<RemoteResult> RunAsync(RemoteScript script, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default);
    Task<ConnectionTestResult> TestAsync(CancellationToken ct = default);
}

public interface IRemoteHostFactory { IRemoteHost Create(ManagedHost host); }
