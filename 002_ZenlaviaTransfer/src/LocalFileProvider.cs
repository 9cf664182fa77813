namespace Zenlavia.Transfer;

/// <summary>
/// <see cref="IFileProvider"/> over this PC's file system. It is also the one provider that takes
/// part in multi-lane transfer and answers free-space questions, and the base of
/// <see cref="SmbFileProvider"/> (a share is a path too).
/// </summary>
public class LocalFileProvider : IRangeFileProvider, IFreeSpaceProvider
{
    /// <param name="root">Logical root. Null means the system drive's root ("/" off Windows).</param>
    public LocalFileProvider(string? root = null)
    {
        Root = root ?? Path.GetPathRoot(OperatingSystem.IsWindows() ? Environment.SystemDirectory : "/") ?? "/";
    }

    /// <summary>Matches <see cref="TransferRoute.Local"/>; SMB names itself.</summary>
    public virtual string Name => "Local";
    public string Root { get; }
    public char Separator => Path.DirectorySeparatorChar;

    /// <summary>Read errors go to the caller: the search skips a folder it cannot read.</summary>
    public Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        IReadOnlyList<FileEntry> list = new DirectoryInfo(path).EnumerateFileSystemInfos().Select(ToEntry).ToList();
        return Task.FromResult(list);
    }

    public Task<FileEntry?> StatAsync(string path, CancellationToken ct = default)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        return Task.FromResult(info.Exists ? ToEntry(info) : null);
    }

    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default)
    {
        Stream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true);
        if (offset > 0) s.Seek(offset, SeekOrigin.Begin);
        return Task.FromResult(s);
    }

    public Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        var s = new FileStream(path, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.Read, 1 << 16, true);
        if (offset > 0)
        {
            // As over SFTP: a resume point past the end would leave a gap, and bytes past it may
            // come from an interrupted write.
            if (s.Length < offset)
            {
                s.Dispose();
                throw new IOException($"Cannot resume at offset {offset}: destination is shorter.");
            }
            s.SetLength(offset);
            s.Seek(offset, SeekOrigin.Begin);
        }
        return Task.FromResult<Stream>(s);
    }

    public Task RenameAsync(string path, string newName, CancellationToken ct = default)
        => MoveAsync(path, Combine(GetParent(path), newName), ct);

    public Task MoveAsync(string path, string newPath, CancellationToken ct = default)
    {
        if (Directory.Exists(path)) Directory.Move(path, newPath);
        else File.Move(path, newPath);
        return Task.CompletedTask;
    }

    public async Task CopyAsync(string path, string newPath, CancellationToken ct = default)
    {
        if (!Directory.Exists(path))
        {
            File.Copy(path, newPath);
            return;
        }
        Directory.CreateDirectory(newPath);
        foreach (var child in await ListAsync(path, ct).ConfigureAwait(false))
            await CopyAsync(child.FullPath, Combine(newPath, child.Name), ct).ConfigureAwait(false);
    }

    /// <summary>A path that is already gone counts as deleted.</summary>
    public Task DeleteAsync(string path, bool recursive, CancellationToken ct = default)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive);
        else if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    public Task CreateDirectoryAsync(string path, CancellationToken ct = default)
    {
        Directory.CreateDirectory(path);
        return Task.CompletedTask;
    }

    public async Task<string> HashAsync(string path, CancellationToken ct = default)
    {
        await using var stream = await OpenReadAsync(path, 0, ct).ConfigureAwait(false);
        return await StreamHasher.Sha256HexAsync(stream, ct).ConfigureAwait(false);
    }

    public string Combine(string dir, string name) => Path.Combine(dir, name);

    /// <summary>A root is its own parent, which is where the pane's "up" stops.</summary>
    public string GetParent(string path)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        return Path.GetDirectoryName(trimmed) ?? path;
    }

    public Task PreallocateAsync(string path, long size, CancellationToken ct = default)
    {
        using var s = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        s.SetLength(size);
        return Task.CompletedTask;
    }

    /// <summary>Shared for writing, so the other lanes can hold the same file open.</summary>
    public Task<Stream> OpenWriteRangeAsync(string path, long offset, CancellationToken ct = default)
    {
        Stream s = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1 << 16, true);
        s.Seek(offset, SeekOrigin.Begin);
        return Task.FromResult(s);
    }

    /// <summary>Null when the volume cannot be told (a UNC root, say): the check is then skipped.</summary>
    public long? FreeBytes(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception) { return null; }
    }

    private static FileEntry ToEntry(FileSystemInfo f)
    {
        var isDir = f is DirectoryInfo;
        return new FileEntry(f.Name, f.FullName, isDir, isDir ? 0 : ((FileInfo)f).Length, f.LastWriteTimeUtc);
    }
}
