using Zenlavia.Core;
using Zenlavia.Discovery;
using Zenlavia.Remote;
using Zenlavia.Transfer;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace Zenlavia.Services;
/// <summary>
/// File transfers and remote file operations, with one transfer history for the whole application.
/// Providers are created lazily and cached per share.
///
/// Every operation that changes something first asks the workspace's <see cref="IActionGate" />.
/// Browsing what is already there stays free; copying, deleting, renaming, moving and
/// synchronising require a confirmation through the gate.
/// </summary>
public sealed class FileService : IAsyncDisposable
{
    public const string LocalKey = "local";
    private readonly Workspace _ws;
    private readonly ConcurrentDictionary<string, IFileProvider> _providers = new();
    public FileService(Workspace ws)
    {
        _ws = ws;
        // Registered up front so Create and Resolve find the local provider without building a new
        // one.
        _providers[LocalKey] = new LocalFileProvider();
        Engine = new TransferEngine(new DbTransferStore(ws), new TransferEngineOptions { MaxParallel = 3, VerifyAfterTransfer = true });
        // The file name is taken from the last '|'-separated segment of the source URI.
        Engine.JobCompleted += (_, job) => ws.Notifier.Notify(new()
        {
            Severity = job.State == TransferState.Completed ? Severity.Info : Severity.Warning,
            Title = job.State == TransferState.Completed ? "Transfer complete" : $"Transfer {job.State.ToString().ToLowerInvariant()}",
            Body = Path.GetFileName(job.SourceUri.Split('|').Last()) + (job.Verified ? " (verified)" : "") + (job.Error.Length > 0 ? ": " + job.Error : "")
        });
    }
    public TransferEngine Engine { get; }
    public static string KeyFor(ManagedHost h, string share = "C$") => h.Protocol switch
    {
        HostProtocol.Ssh => $"sftp:{h.Id}",
        HostProtocol.LocalMachine => LocalKey,
        _ => $"smb:{h.Id}:{share}"
    };
    /// <summary>Resume transfers that were active when the application last closed. Call once at start-up.</summary>
    public Task RestoreAsync() => Task.Run(() => Engine.RestoreAsync(Resolve));
    /// <summary>
    /// GetOrAdd may run Create more than once under contention; only one result is kept, and a
    /// provider made here that is not the one kept is disposed, so its connection does not leak.
    /// </summary>
    public IFileProvider Get(ManagedHost h, string share = "C$")
    {
        IFileProvider? made = null;
        var kept = _providers.GetOrAdd(KeyFor(h, share), _ => made = Create(h, share));
        if (made is not null && !ReferenceEquals(made, kept)) (made as IDisposable)?.Dispose();
        return kept;
    }
    /// <summary>Resolve a provider from its persisted key. Fails if the host or its credential is gone.</summary>
    public IFileProvider Resolve(string key)
    {
        if (_providers.TryGetValue(key, out var p)) return p;
        // Keys look like "sftp:{id}" or "smb:{id}:{share}"; parts[1] is the host id and parts[2]
        // the share, with "C$" when there is none.
        var parts = key.Split(':');
        // A "local" key is already registered in the constructor, so it returns above and never
        // reaches this parse.
        var host = _ws.Repo.Get<ManagedHost>(long.Parse(parts[1], CultureInfo.InvariantCulture))
            ?? throw new InvalidOperationException("The host for this transfer no longer exists.");
        return Get(host, parts.Length > 2 ? parts[2] : "C$");
    }
    private IFileProvider Create(ManagedHost h, string share) => h.Protocol switch
    {
        HostProtocol.LocalMachine => _providers[LocalKey],
        HostProtocol.Ssh => SshProvider(h),
        _ => SmbProvider(h, share)
    };
    private IFileProvider SshProvider(ManagedHost h)
    {
        using SecretHandle? secret = h.CredentialId is { } id ? _ws.Vault.Fetch(id) : null;
        if (secret is null) throw new InvalidOperationException($"Set a credential for {h} to browse its files.");
        AuthenticationMethod auth = secret.Kind != CredentialKind.SshPrivateKey
            ? new PasswordAuthenticationMethod(secret.UserName, secret.RevealForApi())
            : new PrivateKeyAuthenticationMethod(secret.UserName, new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(secret.RevealForApi()))));
        var client = new SftpClient(new ConnectionInfo(h.Address, h.SshPort, secret.UserName, auth) { Timeout = TimeSpan.FromSeconds(15) });
        var pinned = _ws.HostKeys.Get(h.Address, h.SshPort);
        client.HostKeyReceived += (_, e) =>
        {
            // Fingerprint format is "SHA256:" plus unpadded Base64 of the key hash, so it must be
            // compared against a pin stored in exactly that form.
            var fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(e.HostKey)).TrimEnd('=');
            // Without a pinned key nothing is trusted, so the first connection always fails until
            // a pin exists.
            e.CanTrust = pinned is not null && pinned == fingerprint;
        };
        // Connect runs before the provider is cached, so a failed connect throws out of GetOrAdd
        // and nothing is stored for the key.
        try { client.Connect(); }
        catch (SshConnectionException) when (pinned is null)
        {
            client.Dispose();    // No pinned key yet: make the user confirm the Test dialog first.
            throw new InvalidOperationException($"Test the SSH connection to {h} first, so its host key can be checked and pinned.");
        }
        catch (SshConnectionException)
        {
            client.Dispose();
            throw new InvalidOperationException($"WARNING: the host key of {h} has changed. Connection refused.");
        }
        catch
        {
            client.Dispose();    // Failed sign-in, socket error or timeout: the client is released too.
            throw;
        }
        return new SftpFileProvider(client);
    }
    private IFileProvider SmbProvider(ManagedHost h, string share)
    {
        var unc = $@"\\{h.Address}\{share}";
        // With no credential, or one the vault no longer returns, the share is opened without
        // explicit credentials.
        if (h.CredentialId is { } id && _ws.Vault.Fetch(id) is { } secret)
            using (secret) return new SmbFileProvider(unc, secret.QualifiedUser, secret.Secret);
        return new SmbFileProvider(unc);
    }
    /// <summary>
    /// Copy a file, or a folder and its contents, between any two providers after confirmation.
    /// Copying a file onto itself or a folder into itself is refused.
    /// </summary>
    public async Task<TransferJob> CopyAsync(ManagedHost srcHost, string srcShare, string srcPath, ManagedHost dstHost, string dstShare, string dstPath, bool isFolder = false)
    {
        var src = new TransferEndpoint(KeyFor(srcHost, srcShare), Get(srcHost, srcShare), srcPath);
        var dst = new TransferEndpoint(KeyFor(dstHost, dstShare), Get(dstHost, dstShare), dstPath);
        // Self-copy checks only apply when both ends use the same provider key; different keys are
        // treated as different locations.
        if (src.ProviderKey == dst.ProviderKey)
        {
            if (!isFolder && PathSafety.SameLocation(src.Provider, srcPath, dstPath))
                throw new InvalidOperationException("The source and the destination are the same file. Nothing was copied.");
            // Arguments are in (candidate, container) order: this asks whether the destination
            // lies inside the source folder.
            if (isFolder && PathSafety.IsSameOrInside(src.Provider, dstPath, srcPath))
                throw new InvalidOperationException("A folder cannot be copied into itself or into one of its own subfolders. Nothing was copied.");
        }
        // The stat happens before confirmation, so the overwrite warning reflects the destination
        // as it was when asked.
        var overwrites = await dst.Provider.StatAsync(dstPath).ConfigureAwait(false) is not null;
        var request = new ActionRequest("file.copy",
            overwrites ? $"Overwrite {dstPath} on {dstHost} with {srcPath} from {srcHost}" : $"Copy {srcPath} from {srcHost} to {dstPath} on {dstHost}",
            DangerLevel.Change, [Workspace.Target(dstHost)],
            new Dictionary<string, object>
            {
                ["Source"] = $"{srcHost}:{srcPath}",
                ["Destination"] = $"{dstHost}:{dstPath}",
                ["Overwrite"] = overwrites
            });
        var outcome = await _ws.Gate.RunAsync(request, async ct =>
        {
            if (!isFolder) return await Engine.EnqueueAsync(src, dst, ct).ConfigureAwait(false);
            var jobs = await Engine.EnqueueFolderAsync(src, dst, ct).ConfigureAwait(false);
            // Only the first queued job is returned to represent the folder; an empty folder is
            // reported as an error inside the gate.
            return jobs.FirstOrDefault() ?? throw new InvalidOperationException("The folder is empty.");
        }).ConfigureAwait(false);
        // Any outcome that did not execute is turned into an exception, with a fixed message for
        // cancellation.
        if (!outcome.Executed)
            throw new InvalidOperationException(outcome.Status == GateStatus.Cancelled ? "Copy cancelled." : outcome.Message);
        return outcome.Value!;
    }
    public Task<TransferJob> CopyAsync(ManagedHost srcHost, string srcPath, ManagedHost dstHost, string dstPath, bool isFolder = false)
        => CopyAsync(srcHost, "C$", srcPath, dstHost, "C$", dstPath, isFolder);
    /// <summary>Delete a file, or a folder and everything in it, after the operator confirms.</summary>
    public Task<GateOutcome<bool>> DeleteAsync(ManagedHost h, FileEntry entry, string share = "C$")
    {
        var request = new ActionRequest("file.delete",
            $"Delete {(entry.IsDirectory ? "folder" : "file")} {entry.FullPath} on {h}",
            entry.IsDirectory ? DangerLevel.Disruptive : DangerLevel.Change, [Workspace.Target(h)],
            new Dictionary<string, object> { ["Path"] = entry.FullPath }, Verb: "delete");
        return _ws.Gate.RunAsync(request, async ct => { await Get(h, share).DeleteAsync(entry.FullPath, entry.IsDirectory, ct).ConfigureAwait(false); return true; });
    }
    /// <summary>Rename within the same folder; the name must stay local.</summary>
    public Task<GateOutcome<bool>> RenameAsync(ManagedHost h, string path, string newName, string share = "C$")
    {
        // Checked before the gate so an invalid name is rejected without asking the operator.
        if (!PathSafety.IsSafeName(newName)) throw new ArgumentException("Enter a name without folders, drive letters or ':'.");
        return RenameCoreAsync(h, path, newName, share);
    }
    private Task<GateOutcome<bool>> RenameCoreAsync(ManagedHost h, string path, string newName, string share)
    {
        var request = new ActionRequest("file.rename", $"Rename {path} to {newName} on {h}", DangerLevel.Change,
            [Workspace.Target(h)], new Dictionary<string, object> { ["From"] = path, ["To"] = newName });
        return _ws.Gate.RunAsync(request, async ct => { await Get(h, share).RenameAsync(path, newName, ct).ConfigureAwait(false); return true; });
    }
    /// <summary>Move a file or folder to an arbitrary destination path after confirmation.</summary>
    public Task<GateOutcome<bool>> MoveAsync(ManagedHost h, string path, string newPath, string share = "C$")
    {
        var request = new ActionRequest("file.move", $"Move {path} to {newPath} on {h}", DangerLevel.Change,
            [Workspace.Target(h)], new Dictionary<string, object> { ["From"] = path, ["To"] = newPath });
        return _ws.Gate.RunAsync(request, async ct => { await Get(h, share).MoveAsync(path, newPath, ct).ConfigureAwait(false); return true; });
    }
    /// <summary>Run a mirror plan after the operator approves it, including any deletions on the destination.</summary>
    public Task<GateOutcome<int>> ApplySyncAsync(IReadOnlyList<SyncOperation> plan, ManagedHost src, string srcDir, ManagedHost dst, string dstDir, string srcShare = "C$", string dstShare = "C$")
    {
        // Deletions raise the confirmation to blocking; a plan with none only needs review.
        var deletes = plan.Count(p => p.Kind == SyncKind.Delete);
        var request = new ActionRequest("file.sync", $"Mirror {srcDir} on {src} to {dstDir} on {dst}: {plan.Count} changes, {deletes} deletions",
            deletes > 0 ? DangerLevel.Disruptive : DangerLevel.Change, [Workspace.Target(dst)],
            new Dictionary<string, object> { ["Source"] = srcDir, ["Destination"] = dstDir, ["Operations"] = plan.Count, ["Deletes"] = deletes }, Verb: "sync");
        return _ws.Gate.RunAsync(request, async ct =>
        {
            // Passes null for the fifth argument of ApplyAsync.
            await Zenlavia.Transfer.SyncPlanner.ApplyAsync(plan, Get(src, srcShare), srcDir, Get(dst, dstShare), dstDir, null, ct).ConfigureAwait(false);
            // Returns the planned operation count, not a count of operations that actually ran.
            return plan.Count;
        });
    }
    public System.Collections.Generic.List<TransferRecord> History(int limit = 300)
        => _ws.Repo.Where<TransferRecord>("ORDER BY id DESC LIMIT @limit", new { limit });
    public async ValueTask DisposeAsync()
    {
        // The engine is stopped before providers are disposed so running transfers don't use
        // closed connections.
        await Engine.DisposeAsync().ConfigureAwait(false);
        // The local provider shares the same dictionary, so it is disposed here too if it is
        // disposable.
        foreach (var p in _providers.Values) (p as IDisposable)?.Dispose();
    }
}
/// <summary>
/// What a finished scan found and changed, also used as its audit summary.
/// </summary>
public sealed record ScanSummary(ScanRecord Scan, int Added, int Updated, int Offline, IReadOnlyList<Device> Hits) : IAuditSummary
{
    public string AuditSummary
        => $"{Hits.Count} found, {Added} new, {Updated} known, {Offline} offline";
}
