using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Zenlavia.Transfer;

/// <summary>
/// Which chunks of a multi-lane copy are in the part file, with each chunk's SHA-256. Persisted
/// beside the part file so a restart resumes from it; it is tied to the source's size, the chunk
/// size and the source's modified time, and a change in any of them starts the copy over.
/// </summary>
internal sealed class ChunkMap
{
    private const uint Magic = 0x5A434D31; // "ZCM1"
    private const int HeaderBytes = 4 + 8 + 4 + 8;
    private const int EntryBytes = 1 + 32;
    private readonly bool[] _done;
    private readonly byte[][] _hashes;

    public ChunkMap(long size, int chunkSize, long sourceStamp)
    {
        Size = size;
        ChunkSize = chunkSize;
        SourceStamp = sourceStamp;
        Count = (int)((size + chunkSize - 1) / chunkSize);
        _done = new bool[Count];
        _hashes = new byte[Count][];
    }

    public long Size { get; }
    public int ChunkSize { get; }
    public long SourceStamp { get; }
    public int Count { get; }

    public long Offset(int i) => (long)i * ChunkSize;
    public int Length(int i) => (int)Math.Min(ChunkSize, Size - Offset(i));
    public bool IsDone(int i) => _done[i];
    public byte[]? HashOf(int i) => _hashes[i];

    public void MarkDone(int i, byte[] hash)
    {
        _hashes[i] = hash;
        _done[i] = true;
    }

    public long DoneBytes()
    {
        long n = 0;
        for (var i = 0; i < Count; i++) if (_done[i]) n += Length(i);
        return n;
    }

    /// <summary>Hex SHA-256 over the chunks' SHA-256s in order: one value for the whole file.</summary>
    public string CompositeHash()
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var hash in _hashes) h.AppendData(hash ?? new byte[32]);
        return Convert.ToHexString(h.GetHashAndReset());
    }

    public byte[] ToBytes()
    {
        var data = new byte[HeaderBytes + Count * EntryBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(data, Magic);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(4), Size);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12), ChunkSize);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(16), SourceStamp);
        for (var i = 0; i < Count; i++)
        {
            var at = HeaderBytes + i * EntryBytes;
            if (!_done[i]) continue;
            data[at] = 1;
            _hashes[i].CopyTo(data, at + 1);
        }
        return data;
    }

    /// <summary>Null when the data is damaged or the source identity changed: recopy from zero.</summary>
    public static ChunkMap? TryLoad(byte[] data, long size, int chunkSize, long sourceStamp)
    {
        if (data.Length < HeaderBytes || BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic) return null;
        if (BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(4)) != size
            || BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12)) != chunkSize
            || BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(16)) != sourceStamp) return null;
        var map = new ChunkMap(size, chunkSize, sourceStamp);
        if (data.Length != HeaderBytes + map.Count * EntryBytes) return null;
        for (var i = 0; i < map.Count; i++)
        {
            var at = HeaderBytes + i * EntryBytes;
            if (data[at] == 1) map.MarkDone(i, data.AsSpan(at + 1, 32).ToArray());
            else if (data[at] != 0) return null;
        }
        return map;
    }
}

/// <summary>Copies and checks the chunks of a <see cref="ChunkMap"/> on several lanes at once.</summary>
internal static class ChunkedCopier
{
    private const int BufferSize = 1 << 20;

    /// <summary>
    /// Copies every chunk not yet done. The map is marked, reported and persisted one lane at a
    /// time, so the stored map never claims a chunk that is not fully written.
    /// </summary>
    public static async Task CopyAsync(IFileProvider src, string srcPath, IRangeFileProvider dest, string partPath, ChunkMap map,
        int workers, Action<long> progress, Func<byte[], Task> persistMap, CancellationToken ct)
    {
        if (await dest.StatAsync(partPath, ct).ConfigureAwait(false) is null)
            await dest.PreallocateAsync(partPath, map.Size, ct).ConfigureAwait(false);
        var commit = new SemaphoreSlim(1, 1);
        await RunLanesAsync(map, workers, i => !map.IsDone(i), async (i, token) =>
        {
            byte[] hash;
            await using (var input = await src.OpenReadAsync(srcPath, map.Offset(i), token).ConfigureAwait(false))
            await using (var output = await dest.OpenWriteRangeAsync(partPath, map.Offset(i), token).ConfigureAwait(false))
            {
                hash = await PumpAsync(input, output, map.Length(i), token).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false);
            }
            await commit.WaitAsync(token).ConfigureAwait(false);
            try
            {
                map.MarkDone(i, hash);
                progress(map.Length(i));
                await persistMap(map.ToBytes()).ConfigureAwait(false);
            }
            finally { commit.Release(); }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Re-reads every chunk from the part file; returns those whose hash differs from the map.</summary>
    public static async Task<IReadOnlyList<int>> VerifyAsync(IRangeFileProvider dest, string partPath, ChunkMap map, int workers, CancellationToken ct)
    {
        var bad = new List<int>();
        await RunLanesAsync(map, workers, _ => true, async (i, token) =>
        {
            await using var input = await dest.OpenReadAsync(partPath, map.Offset(i), token).ConfigureAwait(false);
            var hash = await PumpAsync(input, null, map.Length(i), token).ConfigureAwait(false);
            if (map.HashOf(i) is not { } expected || !hash.AsSpan().SequenceEqual(expected))
                lock (bad) bad.Add(i);
        }, ct).ConfigureAwait(false);
        bad.Sort();
        return bad;
    }

    /// <summary>Up to <paramref name="workers"/> lanes take the next chunk in turn; the first failure stops the rest.</summary>
    private static async Task RunLanesAsync(ChunkMap map, int workers, Func<int, bool> wanted, Func<int, CancellationToken, Task> work, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var next = -1;
        async Task Lane()
        {
            int i;
            while ((i = Interlocked.Increment(ref next)) < map.Count)
            {
                cts.Token.ThrowIfCancellationRequested();
                if (!wanted(i)) continue;
                try { await work(i, cts.Token).ConfigureAwait(false); }
                catch { cts.Cancel(); throw; }
            }
        }
        var lanes = Enumerable.Range(0, Math.Clamp(workers, 1, Math.Max(1, map.Count))).Select(_ => Task.Run(Lane)).ToList();
        // A faulted lane outranks the lanes it cancelled: WhenAll reports the fault.
        await Task.WhenAll(lanes).ConfigureAwait(false);
    }

    /// <summary>Reads exactly <paramref name="length"/> bytes, hashing them and writing them on when there is an output.</summary>
    private static async Task<byte[]> PumpAsync(Stream input, Stream? output, int length, CancellationToken ct)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            var left = length;
            while (left > 0)
            {
                var n = await input.ReadAsync(buffer.AsMemory(0, Math.Min(BufferSize, left)), ct).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException("The source ended before the chunk did.");
                h.AppendData(buffer, 0, n);
                if (output is not null) await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                left -= n;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        return h.GetHashAndReset();
    }
}
