using System.Buffers;
using System.Security.Cryptography;

namespace Zenlavia.Transfer;

internal static class StreamHasher
{
    // Rented from the shared pool, so hashing a file does not allocate a fresh 1 MiB buffer
    // on the large-object heap each time.
    private const int BufferSize = 1 << 20;

    internal static async Task<string> Sha256HexAsync(Stream stream, CancellationToken ct)
    {
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            // The rented array may be larger than asked for, so reads are capped at BufferSize.
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer.AsMemory(0, BufferSize), ct)
                                    .ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            // Convert gives upper-case hex. ResultParser compares hashes ignoring case.
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        finally
        {
            hash.Dispose();
        }
    }
}
