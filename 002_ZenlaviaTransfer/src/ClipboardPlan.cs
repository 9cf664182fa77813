namespace Zenlavia.Transfer;

/// <summary>
/// A copy to the Windows clipboard is a different transfer from a drop, and the
/// differences are important enough that <see cref="DropManifest"/> would be the
/// wrong type to hang it on.
/// </summary>
/// <param name="Paths">The files and folders that go on the clipboard.</param>
/// <param name="Missing">Things that were chosen but no longer exist.</param>
/// <param name="TotalBytes">The size of every file, including those inside chosen folders.</param>
/// <param name="FileCount">The number of files, including those inside chosen folders.</param>
/// <param name="Warning">
/// Set when the selection is large enough that the operator should be using
/// the drop drive instead. Null when it is small enough to be unremarkable.
/// </param>
public sealed record ClipboardPlan(
    IReadOnlyList<string> Paths,
    IReadOnlyList<string> Missing,
    long TotalBytes,
    int FileCount,
    string? Warning)
{
    /// <summary>
    /// Missing paths do not stop a copy; only an empty keep list does.
    /// </summary>
    public bool CanCopy => Paths.Count > 0;

    /// <summary>
    /// The clipboard copy is slow compared with a drop, which makes it the right
    /// tool for a handful of small files and the wrong one for anything else, so
    /// anything over these limits comes back with a warning for the caller to show.
    /// </summary>
    public const long SoftLimitBytes = 200L * 1024 * 1024;
    public const int SoftLimitFiles = 200;

    public static ClipboardPlan Create(IEnumerable<string> chosen)
    {
        var keep = new List<string>();
        var missing = new List<string>();
        long total = 0;
        int count = 0;

        // Duplicates are dropped case-insensitively before anything is counted, so a path chosen
        // twice is neither listed nor sized twice.
        foreach (var path in chosen.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(path))
            {
                keep.Add(path);
                total += new FileInfo(path).Length;
                count++;
            }
            else if (Directory.Exists(path))
            {
                // A folder goes on as a folder; only its files are counted.
                keep.Add(path);
                // If enumeration throws partway, the files already counted stay in the totals, so
                // a partly unreadable folder is undercounted rather than dropped.
                try
                {
                    // Every file at any depth adds to the total, so one chosen folder can push the
                    // plan past either soft limit by itself.
                    foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        total += f.Length;
                        count++;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A partially unreadable folder still has to be copyable.
                }
            }
            else
            {
                // A chosen path that is neither a file nor a folder any more is reported rather
                // than failing the whole plan.
                missing.Add(path);
            }
        }

        string? warning = null;
        // Either limit alone is enough to warn: 201 files of 1 KB warn just as a single 300 MB
        // file does.
        if (total > SoftLimitBytes || count > SoftLimitFiles)
        {
            // Dividing by 1048576.0 gives megabytes with one decimal, so 314572800 bytes reads as
            // 300 MB.
            warning = $"That is {count} file(s) and {total / 1048576.0:0.#} MB. " +
                      "The clipboard route is slow for this much and can stall the remote session; use the drop drive instead.";
        }

        return new ClipboardPlan(keep, missing, total, count, warning);
    }
}
