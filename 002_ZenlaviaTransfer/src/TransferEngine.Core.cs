namespace Zenlavia.Transfer;

public sealed partial class TransferEngine
{
    /// <summary>
    /// One run of a job: works out where to start (a resumed plain copy continues its part file when
    /// the part's head still matches the source), checks free space for what is left, then copies.
    /// </summary>
    private async Task TransferCoreAsync(Entry entry, CancellationToken ct)
    {
        var src = entry.Source;
        var dst = entry.Destination;
        var stat = await src.Provider.StatAsync(src.Path, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException("Source file not found.", src.Path);
        var size = stat.Size;
        // The source's modified time ties a chunk map to the file it was made from.
        var sourceStamp = stat.ModifiedUtc.Ticks;
        var part = dst with { Path = PartFiles.PartPath(dst.Path) };
        // Only a provider that can write ranges takes the multi-lane path (CopyChunkedAsync casts).
        var chunked = size >= _options.ChunkThreshold && dst.Provider is IRangeFileProvider;

        long offset = 0;
        if (!chunked && entry.Resume
            && await dst.Provider.StatAsync(part.Path, ct).ConfigureAwait(false) is { IsDirectory: false } partStat
            && partStat.Size > 0 && partStat.Size <= size
            && await HeadMatchesAsync(src, part, Math.Min(partStat.Size, HeadCheckBytes), ct).ConfigureAwait(false))
        {
            offset = partStat.Size;
        }

        EnsureFreeSpace(dst, size - offset);
        await TransferFromAsync(entry, part, size, offset, chunked, sourceStamp, ct).ConfigureAwait(false);
    }
}
