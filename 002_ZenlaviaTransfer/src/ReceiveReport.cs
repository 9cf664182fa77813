// src/Zenlavia.Transfer/ReceiveReport.cs

namespace Zenlavia.Transfer;

/// <summary>
/// Sums up what was saved on this side once every file was in place and checked.
/// </summary>
public static class ReceiveReport
{
    /// <summary>
    /// Success needs at least one file and every file verified, so an empty list reports failure as
    /// "0 of 0 file(s) verified".
    /// </summary>
    public static SendReport From(IReadOnlyList<SavedFile> saved, string destFolder)
    {
        var good = saved.Count(s => s.Verified);
        var bytes = saved.Where(s => s.Verified).Sum(s => s.Size);
        // Size counts verified bytes only, in MB from 1 MiB up, else KB: 1,572,864 bytes shows
        // "1.5 MB", 512 shows "0.5 KB".
        if (saved.Count > 0 && good == saved.Count)
            return new SendReport(true,
                $"Saved intact: {good} file(s), {(bytes >= 1024 * 1024 ? bytes / (1024d * 1024) : bytes / 1024d):0.#} {(bytes >= 1024 * 1024 ? "MB" : "KB")} in {destFolder}",
                new[] { "ZENLAVIA checked each saved copy against what it read from the drop drive (SHA-256), and against the host's own checksum where the fetch script supplied one.",
                        "The files carry the Mark of the Web, so Windows treats them as downloads. ZENLAVIA never opens them." });

        // At most eight failures are listed, as relative path and problem, while the headline
        // still counts every file.
        var problems = saved.Where(s => !s.Verified).Select(s => s.RelPath + ": " + s.Problem).Take(8).ToList();
        return new SendReport(false,
            $"Not everything was saved: {good} of {saved.Count} file(s) verified", problems);
    }
}
