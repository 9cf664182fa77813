namespace Zenlavia.Transfer;

/// <summary>
/// Lists the files and directories reachable under a root, as the
/// root-relative forward-slash paths the engine works in.
/// </summary>
internal static class TreeWalker
{
    /// <summary>No realistic tree comes close; this only guards a malicious or cyclic one.</summary>
    internal const int MaxDepth = 64;

    /// <summary>
    /// Every file and directory under <paramref name="root"/>, with its
    /// root-relative path, in ordinal name order. Works against any provider
    /// and yields the same shape from each. Part files are skipped.
    /// </summary>
    internal static async Task<List<(string RelativePath, FileEntry Entry)>> WalkAsync(
        IFileProvider provider, string root, CancellationToken ct)
    {
        var result = new List<(string, FileEntry)>();
        await WalkAsync(provider, root, "", 0, result, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Resolves a root-relative path back to its absolute name on the provider
    /// it was walked from. Empty segments are dropped; every other segment must
    /// pass <see cref="PathSafety.RequireSafeName"/> before it is handed to
    /// <see cref="IFileProvider.Combine"/>.
    /// </summary>
    internal static string Resolve(IFileProvider provider, string root,
                                   string relativePath)
    {
        var dir = root;
        // Leading, trailing or doubled slashes add no segments, so "/a//b" resolves the same as
        // "a/b".
        foreach (var segment in relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            dir = provider.Combine(dir, PathSafety.RequireSafeName(segment, relativePath));
        return dir;
    }

    private static async Task WalkAsync(IFileProvider provider, string dir, string prefix, int depth,
                                        List<(string, FileEntry)> result, CancellationToken ct)
    {
        // The root is depth 0, so a tree 65 levels deep still walks; the next level throws.
        if (depth > MaxDepth)
            throw new IOException($"Directory tree is deeper than {MaxDepth} levels at '{dir}'.");

        var entries = await provider.ListAsync(dir, ct).ConfigureAwait(false);
        // Ordinal ordering makes the result the same on every provider, whatever order its listing
        // comes back in.
        foreach (var e in entries.OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            if (e.Name is "." or "..") continue;
            // Only files are tested as part files, so a directory with a part-file name is still
            // walked.
            if (!e.IsDirectory && PartFiles.IsWorkingFile(e.Name)) continue;
            // An unsafe name throws and ends the whole walk rather than being skipped.
            PathSafety.RequireSafeName(e.Name, "in " + dir);

            // For example, "b" under prefix "a" becomes "a/b"; top-level entries have no leading
            // slash.
            var rel = prefix.Length == 0 ? e.Name : prefix + "/" + e.Name;
            result.Add((rel, e));
            if (e.IsDirectory)
                await WalkAsync(provider, e.FullPath, rel, depth + 1, result, ct).ConfigureAwait(false);
        }
    }
}
