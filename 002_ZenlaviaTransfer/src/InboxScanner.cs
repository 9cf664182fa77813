namespace Zenlavia.Transfer;

using System.Text.RegularExpressions;

/// <summary>
/// Lists what is sitting in the drop folder, for the Receive tab.
/// Read-only, and everything it finds goes through <see cref="ReceiveNames"/> before it is
/// shown: a name that could not be a file name here is listed as refused, never offered
/// for saving.
/// </summary>
public static class InboxScanner
{
    /// <summary>
    /// How many entries the tab will offer at once. Past this the scan stops and the
    /// refused list says there were more files than the limit.
    /// </summary>
    public const int MaxFiles = 500;

    /// <summary>
    /// The largest single file (4 GB) the tab will offer or save. Larger files are listed
    /// as refused; the saver checks the same limit again while it copies.
    /// </summary>
    public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// How deep the drop folder is walked. A folder below this depth is listed as refused
    /// rather than enumerated.
    /// </summary>
    public const int MaxDepth = 8;

    /// <summary>
    /// Whether a name at the top level is part of the protocol rather than data:
    /// result.json, robocopy.log, zenlavia-ping.txt, started.txt, and recv- files ending in .json or .log.
    /// Matched case-insensitively.
    /// </summary>
    public static bool IsControlFile(string topLevelName) =>
        topLevelName.Equals("result.json", StringComparison.OrdinalIgnoreCase)
        || topLevelName.Equals("robocopy.log", StringComparison.OrdinalIgnoreCase)
        || topLevelName.Equals("zenlavia-ping.txt", StringComparison.OrdinalIgnoreCase)
        || topLevelName.Equals("started.txt", StringComparison.OrdinalIgnoreCase)
        || (topLevelName.StartsWith("recv-", StringComparison.OrdinalIgnoreCase)
            && (topLevelName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                || topLevelName.EndsWith(".log", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Scans a local drop folder. Anything unsafe to recreate is listed in
    /// <see cref="InboxScan.Refused"/> instead of being offered, so it can be seen but
    /// never saved.
    /// </summary>
    public static InboxScan Scan(string inDir)
    {
        var items = new List<InboxItem>();
        var refused = new List<string>();

        // Recursive walk; prefix is the forward-slash relative path of dir within the drop folder
        // ("" at the top), and depth 0 is the drop folder itself.
        void Walk(string dir, string prefix, int depth)
        {
            IReadOnlyList<System.IO.FileSystemInfo> entries;
            try
            {
                // Materialised up front so an enumeration failure surfaces here, where it is
                // caught, rather than midway through the loop.
                entries = new System.IO.DirectoryInfo(dir).EnumerateFileSystemInfos().ToList();
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // a level the user cannot read is skipped, not the whole scan
                return;
            }

            foreach (var fse in entries)
            {
                // Checked before each entry, so at most MaxFiles items are offered; the marker is
                // added once even when several levels hit the limit.
                if (items.Count >= MaxFiles)
                {
                    if (!refused.Contains("(more files than the limit)")) refused.Add("(more files than the limit)");
                    return;
                }
                // Protocol files are skipped only at the top level; a file with the same name
                // inside a subfolder is treated as data.
                if (depth == 0 && IsControlFile(fse.Name)) continue;
                // Part files of a transfer still in progress are hidden silently rather than
                // listed as refused.
                if (PartFiles.IsWorkingFile(fse.Name)) continue;
                // Links are refused before the name or type checks, so a linked folder is never
                // walked into and a linked file is never read.
                if ((fse.Attributes & System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    refused.Add(prefix + fse.Name + " (link)");
                    continue;
                }
                // Applies to folder names as well, so a refused folder hides its whole subtree.
                if (!ReceiveNames.IsSafeLocalName(fse.Name))
                {
                    refused.Add(prefix + fse.Name + " (name not allowed)");
                    continue;
                }
                if (fse is System.IO.DirectoryInfo dir2)
                {
                    // With MaxDepth 8, folders down to depth 8 are walked; a folder that would be
                    // depth 9 is refused.
                    if (depth + 1 > MaxDepth) refused.Add(prefix + dir2.Name + "/ (too deep)");
                    else Walk(dir2.FullName, prefix + dir2.Name + "/", depth + 1);
                    continue;
                }
                var fi = (System.IO.FileInfo)fse;
                if (fi.Length > MaxFileBytes)
                {
                    // the saver re-checks the size it reads, but saying so here is kinder
                    // than a failure row after a partial copy
                    refused.Add(prefix + fi.Name + " (larger than 4 GB)");
                    continue;
                }
                var rel = prefix + fi.Name;
                // The offered save path drops a leading fetch folder, e.g.
                // "recv-0123456789ab/a/b.txt" is saved as "a/b.txt".
                var saveAs = Save(rel);
                items.Add(new InboxItem(rel, saveAs, fi.FullName, fi.Length, fi.LastWriteTimeUtc, ReceiveNames.IsRisky(fi.Name)));
            }
        }

        // A missing drop folder gives an empty scan rather than an error.
        if (!System.IO.Directory.Exists(inDir)) return new InboxScan(items, refused);
        Walk(inDir, "", 0);
        // Group by folder so a tree reads as a tree rather than in filesystem order.
        return new InboxScan(
            items.OrderBy(i => i.RelPath, StringComparer.OrdinalIgnoreCase).ToList(),
            refused);
    }

    /// <summary>
    /// A top-level folder name shaped as a fetch folder: recv- followed by twelve hex digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FetchFolder =
        new(@"^recv-[0-9a-f]{12}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// The relative path a scanned file is offered to be saved as: the same path without a
    /// top-level fetch folder. Only the first level can be a fetch folder; any other path
    /// is kept as it is.
    /// </summary>
    public static string Save(string rel)
    {
        // Only a top-level segment can be stripped; a path with no slash, or one starting with
        // "/", is returned unchanged.
        var slash = rel.IndexOf('/');
        if (slash <= 0 || !FetchFolder.IsMatch(rel.Substring(0, slash))) return rel;
        return rel.Substring(slash + 1);
    }
}

/// <summary>
/// One row of a save: where the file went and its checksum, or why it was not saved.
/// </summary>
public sealed record SavedFile(string RelPath, string? SavedAs, long Size, string? Sha256, bool Verified, string? Problem);
