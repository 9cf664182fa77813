namespace Zenlavia.Transfer;

/// <summary>
/// What the sending side can say about progress.
///
/// <see cref="HostProgress"/> is different in kind: the host writes one line
/// per file as it starts it and a percentage line while it is writing, so that
/// view is parsed rather than estimated.
/// </summary>
public sealed record StageProgress(int FilesDone, long BytesDone, long BytesTotal, string? Current)
{
    public double Percent => BytesTotal > 0 ? Math.Min(100, BytesDone * 100.0 / BytesTotal) : 0;
}

/// <summary>
/// The result of a transfer, written for the operator rather than for whoever
/// has the terminal open.
/// </summary>
public sealed record SendReport(bool Intact, string Headline, IReadOnlyList<string> Details)
{
    public static SendReport From(DropManifest m, TransferResult result)
    {
        int verified = result.Files.Count(f => f.Verified);
        var total = m.Files.Sum(f => f.Size);

        if (result.AllVerified)
        {
            return new SendReport(true,
                $"Arrived intact: {verified} file(s), {Mb(total)} in {m.TargetFolder}",
                ["Every file's SHA-256 on the host matches the copy ZENLAVIA made from your original.",
                 "The host computed the checksums; ZENLAVIA cannot see the host's disk itself."]);
        }

        var details = new List<string>();
        if (result.Problem is not null)
            details.Add(result.Problem);
        foreach (var f in result.Files.Where(f => !f.Verified).Take(8))
            details.Add($"{f.Path}: {Describe(f.Status)}");
        // Only eight failures are listed by name; with 11 failures this adds "…and 3 more".
        int rest = result.Files.Count(f => !f.Verified) - 8;
        if (rest > 0)
            details.Add($"…and {rest} more.");
        // Missing files never reached the host, and the staged copy of a file that already exists
        // there is deleted by the script, so the note about leftovers only applies when some other
        // failure occurred.
        if (result.Files.Any(f => f.Status is not ("missing" or "exists") && !f.Verified))
            details.Add("Files that failed are left in the .zenlavia-incoming folder on the host.");

        return new SendReport(false,
            $"Not everything arrived: {verified} of {m.Files.Count} file(s) verified", details);
    }

    /// <summary>
    /// Below 1 MB the size is given in KB, so 512000 bytes reads as 500 KB and 2097152 bytes as 2
    /// MB.
    /// </summary>
    private static string Mb(long bytes) =>
        bytes < 1048576 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes / 1048576.0:0.#} MB";

    /// <summary>
    /// Unknown statuses are passed through unchanged so that new host codes still show something.
    /// </summary>
    private static string Describe(string status) => status switch
    {
        "missing" => "did not arrive",
        "exists" => "already on the host (left alone; tick 'Replace' to overwrite)",
        "hash differs" or "bad" or "notmoved" => "arrived damaged or could not be moved into place",
        "locked" => "the old file on the host is in use and could not be replaced",
        "isfolder" => "a folder with that name exists on the host",
        "nodir" => "the target subfolder could not be created",
        _ => status
    };
}
