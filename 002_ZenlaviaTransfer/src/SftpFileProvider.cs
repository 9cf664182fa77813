using System.Buffers;
using System.Security.Cryptography;
using Renci.SshNet;

namespace Zenlavia.Transfer;

/// <summary>
/// <see cref="IFileProvider"/> over an already connected SSH.NET SFTP client.
/// </summary>
public sealed class SftpFileProvider : IFileProvider
{
    private readonly SftpClient _client;

    /// <param name="client">A connected SFTP client. The caller owns it.</param>
    /// <param name="root">Logical root. Defaults to the server's working directory.</param>
    public SftpFileProvider(SftpClient client, string? root = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // A null or empty root falls back to the working directory the client reports at
        // construction time.
        Root = string.IsNullOrEmpty(root) ? client.WorkingDirectory : root;
    }

    public string Name => "SFTP";
    public string Root { get; }
    public char Separator => '/';

    public async Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        var result = new List<FileEntry>();
        await foreach (var f in _client.ListDirectoryAsync(path, ct).ConfigureAwait(false))
        {
            if (f.Name is "." or "..") continue; // SFTP reports these; they are not entries.
            result.Add(ToEntry(f));
        }
        return result;
    }

    public async Task<FileEntry?> StatAsync(string path, CancellationToken ct = default)
    {
        if (!await _client.ExistsAsync(path, ct).ConfigureAwait(false)) return null;
        return ToEntry(await _client.GetAsync(path, ct).ConfigureAwait(false));
    }

    public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default)
    {
        // The seek happens after opening, so an offset past the end is not rejected here.
        var stream = await _client.OpenAsync(path, FileMode.Open, FileAccess.Read, ct).ConfigureAwait(false);
        if (offset > 0) stream.Seek(offset, SeekOrigin.Begin);
        return stream;
    }

    public async Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // An offset of zero creates or truncates the file. A resume opens the existing file so
        // that its bytes up to the offset are kept.
        var stream = await _client.OpenAsync(path,
                offset == 0 ? FileMode.Create : FileMode.Open,
                FileAccess.Write, ct)
            .ConfigureAwait(false);
        if (offset > 0)
        {
            // Truncate to the resume point, but fail if the destination is shorter than that point:
            // resuming there would leave a gap in the file.
            if (stream.Length < offset)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                throw new IOException($"Cannot resume at offset {offset}: destination is shorter.");
            }
            // Bytes past the resume point are dropped, because they may come from a write that was
            // interrupted.
            stream.SetLength(offset);
            stream.Seek(offset, SeekOrigin.Begin);
        }
        return stream;
    }

    /// <summary>
    /// The new name goes into the same parent directory, for example "/a/b.txt" renamed to "c.txt"
    /// becomes "/a/c.txt". A relative name with no separator has no parent (GetParent gives the
    /// name itself), so it becomes the new name alone.
    /// </summary>
    public Task RenameAsync(string path, string newName, CancellationToken ct = default)
        => MoveAsync(path, path.TrimEnd(Separator).Contains(Separator) ? Combine(GetParent(path), newName) : newName, ct);

    public Task MoveAsync(string path, string newPath, CancellationToken ct = default)
        => _client.RenameFileAsync(path, newPath, ct);

    /// <summary>Atomic where the server supports the POSIX rename, which overwrites the target in place.</summary>
    public async Task ReplaceAsync(string tempPath, string finalPath, CancellationToken ct = default)
    {
        try
        {
            // This is the last point where cancellation is honoured. Once the rename starts it
            // runs to the end.
            ct.ThrowIfCancellationRequested();
            // The POSIX rename has no async form, so it runs on the thread pool without the token.
            await Task.Run(() => _client.RenameFile(tempPath, finalPath, true),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            // Fallback to generic backup-and-swap (slower, but works for any server).
            await PartFiles.ReplaceBySwapAsync(this, tempPath, finalPath, ct).ConfigureAwait(false);
        }
    }

    public async Task CopyAsync(string path, string newPath, CancellationToken ct = default)
    {
        var info = await StatAsync(path, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException("Path not found.", path);

        // Files are copied in one stream. Directories are created first and then copied child by
        // child, depth first.
        if (!info.IsDirectory)
        {
            await using var input = await OpenReadAsync(path, 0, ct).ConfigureAwait(false);
            await using var output = await OpenWriteAsync(newPath, 0, ct).ConfigureAwait(false);
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
            return;
        }

        await CreateDirectoryAsync(newPath, ct).ConfigureAwait(false);
        foreach (var child in await ListAsync(path, ct).ConfigureAwait(false))
        {
            await CopyAsync(child.FullPath, Combine(newPath, child.Name), ct).ConfigureAwait(false);
        }
    }

    public async Task DeleteAsync(string path, bool recursive, CancellationToken ct = default)
    {
        var info = await StatAsync(path, ct).ConfigureAwait(false);
        // A path that is already gone is treated as deleted, so repeat calls do not throw.
        if (info is null) return;

        if (!info.IsDirectory)
        {
            await _client.DeleteFileAsync(path, ct).ConfigureAwait(false);
            return;
        }

        // Without recursive, a directory that is not empty is left for the server to refuse.
        if (recursive)
        {
            foreach (var child in await ListAsync(path, ct).ConfigureAwait(false))
            {
                await DeleteAsync(child.FullPath, recursive: true, ct).ConfigureAwait(false);
            }
        }
        await _client.DeleteDirectoryAsync(path, ct).ConfigureAwait(false);
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken ct = default)
    {
        // Parents are created from the top down, stopping at the first one that already exists.
        if (await _client.ExistsAsync(path, ct).ConfigureAwait(false)) return;

        var parent = GetParent(path);
        // Stops at the root, where GetParent of "/" returns "/", and at relative names that have
        // no parent.
        if (parent != path && parent.Length > 0)
            await CreateDirectoryAsync(parent, ct).ConfigureAwait(false);

        await _client.CreateDirectoryAsync(path, ct).ConfigureAwait(false);
    }

    public async Task<string> HashAsync(string path, CancellationToken ct = default)
    {
        await using var stream = await OpenReadAsync(path, 0, ct).ConfigureAwait(false);
        return await StreamHasher.Sha256HexAsync(stream, ct).ConfigureAwait(false);
    }

    public string Combine(string dir, string name)
        => dir.TrimEnd(Separator) + Separator + name.TrimStart(Separator);

    public string GetParent(string path)
    {
        // A lone "/" is kept as it is, so trimming cannot make it empty.
        var trimmed = path.Length > 1 ? path.TrimEnd(Separator) : path;
        var i = trimmed.LastIndexOf(Separator);
        // Examples: "/a/b/" gives "/a", "/a" gives "/", and "a" gives "a", which has no separator.
        return i < 0 ? trimmed : i == 0 ? Separator.ToString() : trimmed[..i];
    }

    /// <summary>
    /// Directories report a size of zero whatever length the server gives them.
    /// </summary>
    private static FileEntry ToEntry(Renci.SshNet.Sftp.ISftpFile f) => new(
        Name: f.Name,
        FullPath: f.FullName,
        IsDirectory: f.IsDirectory,
        Size: f.IsDirectory ? 0 : f.Length,
        ModifiedUtc: f.LastWriteTimeUtc);
}
