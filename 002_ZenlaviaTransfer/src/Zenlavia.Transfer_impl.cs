/*
 * Compares a source tree with a destination tree, builds a list of delete, add and update
 * operations, and applies that list through IFileProvider. PlanAsync walks both trees and matches
 * entries by relative path. It puts every delete before every create. ApplyAsync runs the
 * operations in list order, creating directories, deleting recursively or copying files. Each copy
 * streams into a part file while hashing, checks the destination's hash of that part, and only
 * then replaces the target. The endpoint, engine option and job types below carry the settings and
 * live progress of a transfer.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zenlavia.Core;
using DiffPlex;
using DiffPlex.DiffBuilder;
using Renci.SshNet;

namespace Zenlavia.Transfer;

/// <summary>
/// Computes the difference between a source tree and a destination tree.
/// </summary>
public static class SyncPlanner
{

    public static async Task<IReadOnlyList<SyncOperation>> PlanAsync(IFileProvider src, string srcDir, IFileProvider dst, string dstDir, SyncOptions? options = null, CancellationToken ct = default)
    {
        options ??= new SyncOptions();
        // Paths compare case-sensitively only when both sides use '/'; with '/' against '\\',
        // "A/b" and "a/B" count as the same entry.
        StringComparer comparer = src.Separator == '/' && dst.Separator == '/' ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        List<(string RelativePath, FileEntry Item)> sourceItems = await TreeWalker.WalkAsync(src, srcDir, ct).ConfigureAwait(false);
        List<(string RelativePath, FileEntry Item)> destItems = await TreeWalker.WalkAsync(dst, dstDir, ct).ConfigureAwait(false);
        // ToDictionary throws if two destination paths are equal under the chosen comparer, for
        // example two names that differ only in case under the case-insensitive comparer.
        Dictionary<string, FileEntry> destination = destItems.ToDictionary(i => i.RelativePath, i => i.Item, comparer);

        List<SyncOperation> creates = [];
        List<SyncOperation> deletes = [];
        // Used only by the extraneous pass below to find destination entries that have no source
        // counterpart.
        HashSet<string> sourcePaths = new(sourceItems.Select(i => i.RelativePath), comparer);

        foreach ((string relative, FileEntry entry) in sourceItems)
        {
            ct.ThrowIfCancellationRequested();
            if (!destination.TryGetValue(relative, out FileEntry? dest))
            {
                creates.Add(new SyncOperation(SyncKind.Add, relative, entry.IsDirectory, entry.Size));
            }
            else if (dest.IsDirectory != entry.IsDirectory)
            {
                // Replacing a file with a directory (or the reverse) is a delete plus an add.
                deletes.Add(new SyncOperation(SyncKind.Delete, relative, dest.IsDirectory, dest.Size));
                creates.Add(new SyncOperation(SyncKind.Add, relative, entry.IsDirectory, entry.Size));
            }
            else if (!entry.IsDirectory && await DiffersAsync(src, entry, dst, dest, options, ct).ConfigureAwait(false))
            {
                // Only files can be updated; a directory present on both sides produces no
                // operation.
                creates.Add(new SyncOperation(SyncKind.Update, relative, false, entry.Size));
            }
        }

        if (options.DeleteExtraneous)
        {
            // Remove only the topmost missing directory and everything beneath it, never children
            List<string> removedTree = [];
            foreach (KeyValuePair<string, FileEntry> extraneous in destination.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                (string relative, FileEntry dest) = extraneous;
                // Appending '/' keeps a sibling such as "ab" from being treated as inside a
                // removed "a", while "a/x" is skipped.
                if (sourcePaths.Contains(relative) || removedTree.Any(d => relative.StartsWith(d + '/', StringComparison.Ordinal)))
                {
                    continue;
                }

                // Ordinal ordering puts a directory before its contents, so its children are skipped above.
                if (dest.IsDirectory)
                {
                    // Remembered so later entries beneath this directory are covered by its single
                    // recursive delete.
                    removedTree.Add(relative);
                }

                deletes.Add(new SyncOperation(SyncKind.Delete, relative, dest.IsDirectory, dest.Size));
            }
        }

        // Reversing the list puts later-sorted paths first, and the concatenation runs all deletes
        // before any add, so a path whose type changed is cleared before its replacement is
        // created.
        deletes.Reverse();
        return [.. deletes, .. creates];
    }

    public static async Task ApplyAsync(IReadOnlyList<SyncOperation> plan, IFileProvider src, string srcDir, IFileProvider dst, string dstDir, IProgress<SyncOperation>? progress = null, CancellationToken ct = default)
    {
        // Creates the destination root first, so operations on paths beneath it have a parent to
        // work in.
        await dst.CreateDirectoryAsync(dstDir, ct).ConfigureAwait(false);
        foreach (SyncOperation op in plan)
        {
            ct.ThrowIfCancellationRequested();
            // Every operation resolves its destination path; the source path is resolved only when
            // a file is copied.
            string to = TreeWalker.Resolve(dst, dstDir, op.RelativePath);
            if ((op.Kind == SyncKind.Add || op.Kind == SyncKind.Update) && op.IsDirectory)
            {
                await dst.CreateDirectoryAsync(to, ct).ConfigureAwait(false);
            }
            else if (op.Kind == SyncKind.Delete)
            {
                await dst.DeleteAsync(to, recursive: true, ct).ConfigureAwait(false);
            }
            else
            {
                // Both Add and Update of a file take this path, so an update rewrites the whole
                // file.
                await CopyFileAsync(src, TreeWalker.Resolve(src, srcDir, op.RelativePath), dst, to, ct).ConfigureAwait(false);
            }
            // Reported only after the operation succeeds; a failure throws before this point.
            progress?.Report(op);
        }
    }

    private static async Task<bool> DiffersAsync(IFileProvider src, FileEntry source, IFileProvider dst, FileEntry dest, SyncOptions options, CancellationToken ct)
    {
        // A size mismatch decides at once, without hashing or reading timestamps.
        if (source.Size != dest.Size)
        {
            return true;
        }
        if (options.CompareByHash)
        {
            // Both sides are hashed concurrently; the hex digests are compared ignoring case.
            string[] hashes = await Task.WhenAll(src.HashAsync(source.FullPath, ct), dst.HashAsync(dest.FullPath, ct)).ConfigureAwait(false);
            return !string.Equals(hashes[0], hashes[1], StringComparison.OrdinalIgnoreCase);
        }
        // Only a source newer than the destination beyond the tolerance counts as different.
        return source.ModifiedUtc - dest.ModifiedUtc > ModifiedTolerance;
    }

    private static async Task CopyFileAsync(IFileProvider src, string from, IFileProvider dst, string to, CancellationToken ct)
    {
        // All writes go to this part path, so the real target is untouched until verification
        // passes.
        var part = PartFiles.PartPath(to);
        try
        {
            string readHash;
            await using (Stream input = await src.OpenReadAsync(from, 0, ct).ConfigureAwait(false))
            await using (Stream output = await dst.OpenWriteAsync(part, 0, ct).ConfigureAwait(false))
            {
                using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Rent may return a larger array, so each read is limited to the 1 MiB slice.
                byte[] buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
                try
                {
                    int read;
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, 1024 * 1024), ct).ConfigureAwait(false)) > 0)
                    {
                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                    await output.FlushAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }

                // The hash covers exactly the bytes read from the source, in order.
                readHash = Convert.ToHexString(sha.GetHashAndReset());
            }

            // Hashed after both streams are disposed, so the hash covers the flushed part file as
            // it now sits on the destination.
            var destHash = await dst.HashAsync(part, ct).ConfigureAwait(false);
            if (!string.Equals(destHash, readHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Integrity check failed for {to}: the written copy does not match the source. The destination was not changed.");
            }

            // The last point where cancellation is honoured; the replace itself gets
            // CancellationToken.None so it is not interrupted midway.
            ct.ThrowIfCancellationRequested();
            await dst.ReplaceAsync(part, to, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // On any failure, including cancellation, the part file is removed, cleanup errors are
            // ignored, and the original exception is rethrown.
            try
            {
                await dst.DeleteAsync(part, recursive: false, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// A source 3 seconds newer is copied; one 2 seconds newer, or older, is not.
    /// </summary>
    private static readonly TimeSpan ModifiedTolerance = TimeSpan.FromSeconds(2);
}

/// <summary>
/// One side of a transfer: a provider plus a path on it.
/// </summary>
public readonly record struct TransferEndpoint(string ProviderKey, IFileProvider Provider, string Path)
{
    /// <summary>
    /// Joins the provider key and path with '|', for example "remote|/data/a.txt".
    /// </summary>
    public string Uri => ProviderKey + '|' + Path;
}

public sealed class TransferEngineOptions
{
    /// <summary>
    /// Default settings: three parallel transfers and a 1 MiB buffer.
    /// </summary>
    public int MaxParallel { get; init; } = 3;
    public int BufferSize { get; init; } = 1024 * 1024;
    public bool VerifyAfterTransfer { get; init; }

    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Defaults of a 64 MiB threshold, 8 MiB chunks and 8 chunk workers.
    /// </summary>
    public long ChunkThreshold { get; init; } = 64L * 1024 * 1024;

    public int ChunkSize { get; init; } = 8 * 1024 * 1024;

    public int ChunkWorkers { get; init; } = 8;

    /// <summary>
    /// Defaults to 256 MiB.
    /// </summary>
    public long MinFreeAfter { get; init; } = 256L * 1024 * 1024;
}

/// <summary>
/// Exposes a TransferRecord: most properties read straight from the record, while speed and ETA are
/// held on the job itself.
/// </summary>
public sealed class TransferJob
{
    private long _transferred;

    internal TransferJob(TransferRecord record) => Record = record;

    internal TransferRecord Record { get; }

    public long Id => Record.Id;

    public string SourceUri => Record.SourceUri;

    public string DestUri => Record.DestUri;

    public long Size => Record.Size;

    /// <summary>
    /// Volatile.Read gives readers on other threads the latest value written by SetTransferred.
    /// </summary>
    public long Transferred => Volatile.Read(ref _transferred);

    internal void SetTransferred(long value)
    {
        Volatile.Write(ref _transferred, value);
        // Kept in step with the field so the record carries the same progress value.
        Record.Transferred = value;
    }

    public TransferState State => Record.State;

    public double SpeedBytesPerSecond { get; internal set; }

    public TimeSpan? Eta { get; internal set; }

    public bool Verified => Record.Verified;

    public string? Hash => Record.Hash;

    public string Error => Record.Error;
}
