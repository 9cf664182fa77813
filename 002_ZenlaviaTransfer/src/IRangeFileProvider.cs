namespace Zenlavia.Transfer;

/// <summary>
/// The write surface multi-lane transfer needs: preallocation and writes at
/// an offset. A provider implements this to take part in multi-lane transfer.
/// </summary>
public interface IRangeFileProvider : IFileProvider
{
    /// <summary>
    /// Creates (or truncates) <paramref name="path"/> and sizes it to
    /// <paramref name="size"/>, so the whole file is laid down before the
    /// ranges that fill it arrive.
    /// </summary>
    Task PreallocateAsync(string path, long size, CancellationToken ct = default);

    /// <summary>
    /// Opens a stream positioned at <paramref name="offset"/> for writing. It
    /// does not truncate — the file already exists and must keep the other
    /// lanes' ranges.
    /// </summary>
    Task<Stream> OpenWriteRangeAsync(string path, long offset, CancellationToken ct = default);
}
