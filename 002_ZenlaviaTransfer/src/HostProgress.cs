using System.Text.RegularExpressions;

namespace Zenlavia.Transfer;

/// <summary>
/// What the host's own copy says about its progress, parsed from robocopy's log:
/// one line per file as it starts it and a percentage line while that file is
/// being written. It is a report the host produced about itself rather than a
/// measurement made from outside.
/// </summary>
public sealed record HostProgress(
    int FilesStarted,
    int FilesDone,
    long BytesDone,
    long BytesTotal,
    string? Current,
    double CurrentPercent)
{
    /// <summary>Only the last this many characters of the log are read in full; before them only file lines count.</summary>
    public const int MaxLogBytes = 4 * 1024 * 1024;

    public double Percent => BytesTotal > 0 ? Math.Min(100, BytesDone * 100.0 / BytesTotal) : 0;

    private static readonly Regex FileLine = new(
        @"^\s*(?:New File|Newer|Older|Changed|Modified|Same)\s+(\d+)\s+(.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex PercentLine = new(
        @"^\s*(\d{1,3}(?:\.\d+)?)%\s*$",
        RegexOptions.Compiled);

    /// <param name="log">Everything the incoming log has said. May be empty.</param>
    /// <param name="m">The manifest, which carries the size of each file.</param>
    public static HostProgress Parse(string log, DropManifest m)
    {
        long total = m.Files.Sum(f => f.Size);
        // Keeping the tail preserves the newest file and percentage lines. The file lines before it
        // are kept too, because every file they name has finished and still counts as done; the cut
        // goes back to the start of its line so no file line is split.
        if (log.Length > MaxLogBytes)
        {
            int cut = log.LastIndexOf('\n', log.Length - MaxLogBytes) + 1;
            log = string.Join('\n', log[..cut].Split('\n', '\r').Where(l => FileLine.IsMatch(l))) + "\n" + log[cut..];
        }

        // The same path can appear more than once; only the first entry is kept.
        var sizes = m.Files
            .GroupBy(f => f.Path.Replace('/', '\\'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var started = new List<ManifestFile>();
        double currentPct = 0;

        foreach (var raw in log.Split('\n'))
        {
            // robocopy rewrites its percentage in place with carriage returns,
            // so each piece between them is read as a line of its own.
            foreach (var piece in raw.Split('\r'))
            {
                var line = FileLine.Match(piece);
                if (line.Success)
                {
                    // robocopy prints the name relative to the source root it was
                    // given, which need not be the manifest's own root, so a
                    // manifest path matches when it ends the shown name on a
                    // path boundary.
                    string shown = line.Groups[2].Value.Replace('/', '\\');
                    // The boundary check stops "b.txt" from matching "ab.txt": the character just
                    // before the match has to be a backslash, or the names have to be equal.
                    var entry = sizes.FirstOrDefault(kv => shown.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase)
                        && (shown.Length == kv.Key.Length || shown[^(kv.Key.Length + 1)] == '\\'));
                    // A file named again by robocopy is not started a second time, and its
                    // percentage is not reset.
                    if (entry.Value is not null && !started.Contains(entry.Value))
                    {
                        started.Add(entry.Value);
                        currentPct = 0;
                    }
                    // A file line is never also read as a percentage line.
                    continue;
                }

                // A percentage on a line of its own is how far the current file
                // has got.
                var pct = PercentLine.Match(piece);
                // Values outside 0 to 100 are ignored, so a stray "250%" leaves the last good
                // percentage in place.
                if (pct.Success
                    && double.TryParse(pct.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p)
                    && p >= 0 && p <= 100)
                    currentPct = p;
            }
        }

        // An empty log, or one with no recognised file, reports nothing done and keeps the
        // manifest total.
        if (started.Count == 0)
            return new HostProgress(0, 0, 0, total, null, 0);

        var current = started[^1];
        // Finished files count in full; the file still being written counts for
        // the share its last percentage line reported.
        bool currentDone = currentPct >= 100;
        // Files are taken as finished in the order they started; every file but the last is
        // counted as complete.
        int done = started.Count - (currentDone ? 0 : 1);
        // Example: finished files of 10 MB and 5 MB, with a 20 MB file now at 25%, give 15 MB plus
        // 5 MB, which is 20 MB.
        long doneBytes = started.Take(done).Sum(f => f.Size)
            + (currentDone ? 0 : (long)(current.Size * currentPct / 100));

        // Capping at the total keeps the bar from going past 100% when log sizes disagree with the
        // manifest.
        return new HostProgress(started.Count, done,
            Math.Min(doneBytes, total), total, current.Path, currentPct);
    }

    /// <summary>
    /// What is shown next to the bar.
    /// </summary>
    public static string Describe(HostProgress p, double? mbPerSecond)
    {
        if (p.FilesStarted == 0)
            return "The host script has started; waiting for the first file.";

        string rate = mbPerSecond is double r ? $", {r:0.#} MB/s" : "";
        double totalMb = p.BytesTotal / 1048576.0;
        return $"Host is copying: {p.Percent:0}% of {totalMb:0.#} MB{rate}. {p.FilesDone} file(s) done; now {p.Current} ({p.CurrentPercent:0}%).";
    }

    public static double? Rate(long bytesBefore, long bytesNow, TimeSpan elapsed)
    {
        // No rate is given for no elapsed time or for no forward progress, which also avoids
        // dividing by zero.
        if (elapsed <= TimeSpan.Zero || bytesNow <= bytesBefore) return null;
        return (bytesNow - bytesBefore) / 1048576.0 / elapsed.TotalSeconds;
    }
}
