namespace Zenlavia.Transfer;

/// <summary>
/// Names of the working files a copy leaves beside its destination. They derive from the
/// destination path alone, so a restart or a cancel can find them again without any stored state.
/// </summary>
public static class PartFiles
{
    private const string PartSuffix = ".zenlavia-part";
    private const string MapSuffix = ".zenlavia-map";
    private const string SwapSuffix = ".zenlavia-swap";

    /// <summary>The side file the bytes are written to until the copy is complete.</summary>
    public static string PartPath(string path) => path + PartSuffix;

    /// <summary>The chunk map of a multi-lane copy, kept for resume.</summary>
    public static string MapPath(string path) => path + MapSuffix;

    /// <summary>Part, map and swap-backup names: walkers, staging and the inbox skip them silently.</summary>
    public static bool IsWorkingFile(string name) =>
        name.EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(MapSuffix, StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(SwapSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backup-and-swap for stores without an atomic replace: the old file is moved aside, the new
    /// one moved in, and the old one put back if that fails.
    /// </summary>
    public static async Task ReplaceBySwapAsync(IFileProvider p, string temp, string final, CancellationToken ct)
    {
        if (await p.StatAsync(final, ct).ConfigureAwait(false) is null)
        {
            await p.MoveAsync(temp, final, ct).ConfigureAwait(false);
            return;
        }
        var backup = final + SwapSuffix;
        await p.DeleteAsync(backup, false, ct).ConfigureAwait(false);
        await p.MoveAsync(final, backup, ct).ConfigureAwait(false);
        try
        {
            // Past this point the swap runs to the end or back, never half.
            await p.MoveAsync(temp, final, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            await p.MoveAsync(backup, final, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        try { await p.DeleteAsync(backup, false, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { /* a leftover backup is a working file, hidden everywhere */ }
    }
}
