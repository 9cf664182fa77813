using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using DiffPlex.Model;

namespace Zenlavia.Transfer;

/// <summary>
/// Compares and diffs two files, each reached through its own <see cref="IFileProvider"/>.
///
/// Comparison is size + modified time and computes a hash only when the sizes match,
/// since unequal sizes already prove the contents differ. Modified times are compared
/// within a small tolerance.
/// </summary>
public static class FileComparer
{
    /// <summary>Hard refusal threshold for in-memory diffing.</summary>
    public const long MaxTextDiffBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Clock and file-system timestamp resolution differ between locations. For example, 12:00:01
    /// and 12:00:03 are 2 s apart, which still counts as equal, while a 2.1 s gap does not.
    /// </summary>
    private static readonly TimeSpan ModifiedTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Compares one file on each side. Throws if either path is not a file.</summary>
    public static async Task<CompareResult> CompareAsync(
        IFileProvider left, string leftPath, IFileProvider right, string rightPath,
        CancellationToken ct = default)
    {
        // Both stats run before any hashing, so a missing file or directory throws here and no
        // hash work is started.
        var leftEntry = await StatFileAsync(left, leftPath, ct).ConfigureAwait(false);
        var rightEntry = await StatFileAsync(right, rightPath, ct).ConfigureAwait(false);

        var sizeEqual = leftEntry.Size == rightEntry.Size;
        // Duration() makes the gap non-negative, so the tolerance check does not depend on which
        // side is newer.
        var delta = (leftEntry.ModifiedUtc - rightEntry.ModifiedUtc).Duration();
        var modifiedEqual = delta <= ModifiedTolerance;

        // When sizes differ these stay null and hashEqual stays false, so ContentEqual is false
        // without reading either file.
        string? leftHash = null;
        string? rightHash = null;
        var hashEqual = false;
        if (sizeEqual)
        {
            // Hash both sides concurrently.
            var hashes = await Task.WhenAll(
                left.HashAsync(leftPath, ct), right.HashAsync(rightPath, ct)).ConfigureAwait(false);
            (leftHash, rightHash) = (hashes[0], hashes[1]);
            // Hashes that differ only in letter case count as equal.
            hashEqual = string.Equals(leftHash, rightHash, StringComparison.OrdinalIgnoreCase);
        }

        return new CompareResult(
            leftEntry.Size, rightEntry.Size, leftEntry.ModifiedUtc, rightEntry.ModifiedUtc,
            sizeEqual, modifiedEqual, hashEqual, leftHash, rightHash);
    }

    /// <summary>
    /// Diffs two text files. Either side ≥ 5 MB refuses with a clear message rather than
    /// reading the files into memory.
    /// </summary>
    public static async Task<TextDiffResult> TextDiffAsync(
        IFileProvider left, string leftPath, IFileProvider right, string rightPath,
        CancellationToken ct = default)
    {
        var leftEntry = await StatFileAsync(left, leftPath, ct).ConfigureAwait(false);
        var rightEntry = await StatFileAsync(right, rightPath, ct).ConfigureAwait(false);

        // The limit is inclusive: a file of exactly 5,242,880 bytes is refused.
        if (leftEntry.Size >= MaxTextDiffBytes || rightEntry.Size >= MaxTextDiffBytes)
        {
            // 5,242,880 / 1,048,576 = 5, so the message reads "5 MB".
            return new TextDiffResult(null,
                $"Text diff refused: files must be smaller than {MaxTextDiffBytes / (1024 * 1024)} MB " +
                $"(sizes are {leftEntry.Size:N0} and {rightEntry.Size:N0} bytes). Use a hash comparison instead.");
        }

        var oldText = await ReadTextAsync(left, leftPath, ct).ConfigureAwait(false);
        var newText = await ReadTextAsync(right, rightPath, ct).ConfigureAwait(false);

        // Whitespace-only differences do not appear as changed lines.
        var model = InlineDiffBuilder.Diff(oldText, newText, ignoreWhiteSpace: true);
        return new TextDiffResult(model, null);
    }

    private static async Task<FileEntry> StatFileAsync(IFileProvider provider, string path, CancellationToken ct)
    {
        var entry = await provider.StatAsync(path, ct).ConfigureAwait(false);
        // A null entry and a directory are reported alike as a missing file.
        if (entry is null || entry.IsDirectory)
            throw new FileNotFoundException("File not found.", path);
        return entry;
    }

    private static async Task<string> ReadTextAsync(IFileProvider provider, string path, CancellationToken ct)
    {
        // Offset 0 reads the whole file from its start.
        await using var stream = await provider.OpenReadAsync(path, 0, ct).ConfigureAwait(false);
        // A byte order mark overrides the UTF-8 default.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>
/// The result of <see cref="FileComparer.TextDiffAsync"/>. Refusal is a first-class outcome:
/// <see cref="IsRefused"/> is true and <see cref="RefusalMessage"/> says why, with no diff model.
/// </summary>
public sealed record TextDiffResult(DiffPaneModel? Model, string? RefusalMessage)
{
    /// <summary>True when the diff was refused (files too large) rather than computed.</summary>
    public bool IsRefused => Model is null;
}
