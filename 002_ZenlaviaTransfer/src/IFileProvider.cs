/*
 * Declares the file-system abstraction that searching and transfers call: listing, stat, offset
 * streams, rename, move, copy, delete, hashing and path building. FileEntry is what listings
 * return. ReplaceAsync carries a default body that hands off to PartFiles, so an implementer may
 * inherit it.
 */
namespace Zenlavia.Transfer;

/// <summary>
/// FileSearch matches patterns against Name rather than FullPath. It uses IsDirectory to choose
/// descent over filtering and compares Size to the bounds.
/// </summary>
public sealed record FileEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime ModifiedUtc);
public interface IFileProvider
{
    string Name { get; }
    string Root { get; }
    char Separator { get; }
    /// <summary>
    /// FileSearch skips a path whose listing throws UnauthorizedAccessException or IOException; any
    /// other exception ends the search.
    /// </summary>
    Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken ct = default);
    Task<FileEntry?> StatAsync(string path, CancellationToken ct = default);
    Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default);
    Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken ct = default);
    Task RenameAsync(string path, string newName, CancellationToken ct = default);
    Task MoveAsync(string path, string newPath, CancellationToken ct = default);
    Task CopyAsync(string path, string newPath, CancellationToken ct = default);
    Task DeleteAsync(string path, bool recursive, CancellationToken ct = default);
    Task CreateDirectoryAsync(string path, CancellationToken ct = default);
    Task<string> HashAsync(string path, CancellationToken ct = default);
    string Combine(string dir, string name);
    string GetParent(string path);
    /// <summary>Put <paramref name="tempPath"/> in the place of <paramref name="finalPath"/>.</summary>
    Task ReplaceAsync(string tempPath, string finalPath, CancellationToken ct = default) => PartFiles.ReplaceBySwapAsync(this, tempPath, finalPath, ct);
}
