/*
 * Shared fixtures for the transfer tests: a disposable temp folder with seeded file content and
 * SHA-256 hashing, and an SFTP connection that trusts only the test server's pinned key. There is
 * also a local provider whose reads are throttled so copies last long enough to interrupt, plus a
 * polling wait. TransferTemp.Hash gives uppercase hex, the form the tests compare engine and
 * manifest hashes against.
 */
using System.Security.Cryptography;
using Renci.SshNet;
using Zenlavia.Tests.Support;
using Zenlavia.Transfer;

namespace Zenlavia.Tests.Transfer;

/// <summary>A temp folder per test, with small helpers to lay files down and hash them.</summary>
internal sealed class TransferTemp : IDisposable
{
    /// <summary>
    /// Created when the instance is built, one per instance, so tests never share files.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("zl-transfer-").FullName;
    public string P(string rel) => Path.Combine(Dir, rel);

    /// <summary>
    /// The same seed always yields the same bytes; parent folders are created first so nested
    /// relative paths work.
    /// </summary>
    public string Write(string rel, int size, int seed = 1)
    {
        var path = P(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Reads the whole file into memory; Convert.ToHexString gives uppercase hex.
    /// </summary>
    public static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// Cleanup is best effort: an IOException, such as from a file still open, is swallowed so it
    /// cannot fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}

internal static class TransferSftp
{
    /// <summary>Connects to the test server, trusting only its pinned host key, as FileService does.</summary>
    public static SftpClient Connect()
    {
        var client = new SftpClient(new ConnectionInfo(SshTestServer.Host, SshTestServer.Port, SshTestServer.User,
            new PasswordAuthenticationMethod(SshTestServer.User, SshTestServer.Password)));
        // Builds the OpenSSH-style fingerprint, "SHA256:" plus unpadded base64 of the key's hash,
        // and trusts the key only if it equals the pinned one; any other key makes Connect fail.
        client.HostKeyReceived += (_, e) =>
            e.CanTrust = "SHA256:" + Convert.ToBase64String(SHA256.HashData(e.HostKey)).TrimEnd('=') == SshTestServer.HostKeyFingerprint;
        client.Connect();
        return client;
    }

    /// <summary>A fresh folder in the test user's home.</summary>
    public static async Task<string> NewDirAsync(SftpFileProvider sftp)
    {
        // Eight hex characters from a new GUID keep folders from separate runs apart.
        var dir = sftp.Combine(sftp.Root, "t-" + Guid.NewGuid().ToString("N")[..8]);
        await sftp.CreateDirectoryAsync(dir);
        return dir;
    }

    public static async Task WriteAsync(IFileProvider p, string path, string text)
    {
        // Offset 0 writes the file from its start.
        await using var s = await p.OpenWriteAsync(path, 0);
        await s.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text));
    }
}

/// <summary>
/// This PC's file system with reads held back (16 KiB at a time, a pause before each), so a copy
/// runs long enough to be paused, cancelled or cut off by a shutdown.
/// </summary>
internal sealed class TransferSlowLocal : LocalFileProvider, IFileProvider
{
    /// <summary>
    /// Because the class lists IFileProvider again, calls through that interface map to this new
    /// method rather than the base one, so the engine receives the throttled stream.
    /// </summary>
    public new async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct = default)
        => new SlowStream(await base.OpenReadAsync(path, offset, ct));

    private sealed class SlowStream(Stream inner) : Stream
    {
        /// <summary>
        /// Each async read waits 5 ms and returns at most 16 KiB, whatever buffer size the caller
        /// offers.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            await Task.Delay(5, ct);
            return await inner.ReadAsync(buffer[..Math.Min(buffer.Length, 16 * 1024)], ct);
        }
        /// <summary>
        /// The synchronous path caps the count but does not delay.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, Math.Min(count, 16 * 1024));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        /// <summary>
        /// Setting Position is not supported, like Seek, since the wrapper only reads forward.
        /// </summary>
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper disposes the stream it wraps.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); }
    }
}

internal static class TransferWait
{
    /// <summary>
    /// Polls every 5 ms until the condition holds, throwing TimeoutException once the deadline (20
    /// seconds by default) has passed.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached.");
            await Task.Delay(5);
        }
    }
}
