/*
 * Exercises the drop route through the \\tsclient redirected drive without a host. Files are
 * staged into an out folder with a manifest, and the batch script the host runs is generated from
 * it. What the host writes back (result JSON and a copy log) is then parsed into a report and
 * progress. A second test covers the inbox side, where fetched files are saved only when the
 * host's checksums match, and a third covers fetch requests, their script and their report. Each
 * test builds its own temp tree with TransferTemp, so paths and hashes are real.
 */
using System.Text;
using Zenlavia.Transfer;

namespace Zenlavia.Tests.Transfer;

public class TransferDropTests
{
    /// <summary>
    /// Twelve-character transfer id shared by the manifest, the host's result files and the recv-
    /// folder names; tests swap it for another id to check that a foreign result is rejected.
    /// </summary>
    private const string Id = "0123456789ab";

    [Fact]
    public async Task Drop_is_staged_scripted_and_the_hosts_result_and_log_are_read_back()
    {
        using var t = new TransferTemp();
        // Seeds 1, 2 and 3 give the staged files distinct content, so a hash mix-up between them
        // would show.
        t.Write("pack/a.txt", 1000, 1);
        t.Write("pack/sub/b.txt", 2000, 2);
        // Neither of these ends up in m.Files: the name with a bar is listed as refused, while the
        // .zenlavia-part working file is skipped without being reported.
        t.Write("pack/bad|name.txt", 10);
        t.Write("pack/c.txt.zenlavia-part", 10);
        var top = t.Write("top.txt", 300, 3);
        var outDir = t.P("drop/out");

        // A target folder under C:\Windows is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => DropStaging.StageAsync(Id, [top], outDir, @"C:\Windows\x", false, default));
        // Mixes a folder, a single file and a missing path; the folder is walked recursively, the
        // missing path goes into Refused with a " (not found)" suffix, and the target's trailing
        // backslash is trimmed.
        var m = await DropStaging.StageAsync(Id, [t.P("pack"), top, t.P("nothere")], outDir, @"C:\ZENLAVIA-Incoming\", false, default);

        Assert.Equal(@"C:\ZENLAVIA-Incoming", m.TargetFolder);
        // Paths are relative to the chosen item's parent and use forward slashes, so
        // "pack/sub/b.txt" keeps its folders while top.txt sits at the top.
        Assert.Equal(["pack/a.txt", "pack/sub/b.txt", "top.txt"], m.Files.Select(f => f.Path).Order());
        Assert.Equal(["pack/bad|name.txt", t.P("nothere") + " (not found)"], m.Refused);
        // Staged copies land under outDir at their relative path, and each manifest hash equals
        // the hash of that copy.
        Assert.All(m.Files, f => Assert.Equal(TransferTemp.Hash(Path.Combine(outDir, f.Path)), f.Sha256));
        // The Overwrite flag is part of the manifest hash, so manifests differing only in it hash
        // differently.
        Assert.NotEqual(m.Hash(), (m with { Overwrite = true }).Hash());

        // The lowercase drive letter comes out as \\tsclient\Z; the script reads from the out
        // folder on that drive, writes started.txt into in\, and carries every expected file hash.
        var script = ReceiveScript.Generate(m, 'z');
        Assert.Contains("set \"SRC=\\\\tsclient\\Z\\out\"\r\n", script);
        Assert.Contains("\\\\tsclient\\Z\\in\\started.txt", script);
        Assert.All(m.Files, f => Assert.Contains(f.Sha256, script));

        // What the host leaves in in\ while and after it runs.
        var a = m.Files.Single(f => f.Path == "pack/a.txt");
        // Three entries cover three outcomes: a.txt is ok with a lowercase hash, which must still
        // match the uppercase one from TransferTemp.Hash. b.txt is reported as already existing.
        // top.txt is ok but carries 64 zeros, so it must become "hash differs".
        var result = $$"""{"id":"{{Id}}","files":[{"path":"pack/a.txt","status":"ok","sha256":"{{a.Sha256.ToLowerInvariant()}}"},{"path":"pack/sub/b.txt","status":"exists","sha256":""},{"path":"top.txt","status":"ok","sha256":"{{new string('0', 64)}}"}]}""" + "\r\n";
        // Only the first 60 characters, as while the host is still writing, so the JSON is not
        // complete yet.
        Assert.False(ResultParser.LooksComplete(Encoding.ASCII.GetBytes(result[..60])));
        Assert.True(ResultParser.LooksComplete(Encoding.ASCII.GetBytes(result)));
        // Key order does not matter, and an empty files array still counts as complete.
        Assert.True(ResultParser.LooksComplete(Encoding.ASCII.GetBytes($$"""{"files":[],"id":"{{Id}}"}""")));
        var parsed = ResultParser.Parse(Encoding.ASCII.GetBytes(result), m);
        // Ordinal order by path gives a.txt, sub/b.txt, top.txt.
        Assert.Equal(["ok", "exists", "hash differs"], parsed.Files.OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => f.Status));
        var report = SendReport.From(m, parsed);
        Assert.False(report.Intact);
        // Only a.txt both arrived and matched, hence "1 of 3" and Intact false.
        Assert.Contains("1 of 3", report.Headline);
        Assert.Contains(report.Details, d => d.StartsWith("pack/sub/b.txt: already on the host"));
        // The same result under a different id is refused outright with this message.
        Assert.Equal("The result file is not for this transfer.", ResultParser.Parse(Encoding.ASCII.GetBytes(result.Replace(Id, "ffffffffffff")), m).Problem);

        // Robocopy-style lines: a "New File" line with size and backslashed path starts each file,
        // and percentages split by \r follow. a.txt (1000 bytes) reaches 100% and b.txt (2000
        // bytes) stops at 30%, so BytesDone is 1000 + 600 = 1600, with 2 started and 1 done.
        var log = "\t    New File  \t\t    1000\tpack\\a.txt\r\n  50%\r 100%\r\n\t    New File  \t\t    2000\tpack\\sub\\b.txt\r\n  30%\r\n";
        var progress = HostProgress.Parse(log, m);
        Assert.Equal((2, 1, 1600L, "pack/sub/b.txt"), (progress.FilesStarted, progress.FilesDone, progress.BytesDone, progress.Current));
        // A log past the limit still counts the files finished before its tail.
        var longLog = log + string.Concat(Enumerable.Repeat("  30%\r\n", HostProgress.MaxLogBytes / 7)) + "\t    New File  \t\t    300\ttop.txt\r\n";
        progress = HostProgress.Parse(longLog, m);
        Assert.Equal((3, 2, 3000L, "top.txt"), (progress.FilesStarted, progress.FilesDone, progress.BytesDone, progress.Current));
    }

    [Fact]
    public async Task Inbox_hides_control_files_flags_risky_names_and_saves_only_what_the_hosts_hashes_confirm()
    {
        using var t = new TransferTemp();
        var inDir = t.P("in");
        // Each of these control or working names is written into in\ and must stay out of
        // scan.Items.
        foreach (var control in new[] { "started.txt", "result.json", "robocopy.log", $"recv-{Id}.json", "x.zenlavia-part" })
            t.Write("in/" + control, 5);
        // A fetched file sits under recv-{Id}\; its SaveRelPath drops that folder, so it saves as
        // plain r.txt.
        var r = t.Write($"in/recv-{Id}/r.txt", 100, 1);
        var tool = t.Write($"in/recv-{Id}/tool.exe", 100, 2);
        // A colon in the name is refused with "(name not allowed)".
        t.Write("in/bad:name.txt", 5);
        var request = new FetchRequest(Id, [@"C:\Reports\r.txt", @"C:\Tools\tool.exe"]);
        // The host's report gives r.txt its true hash but gives tool.exe 64 'a' characters, so
        // only r.txt can be verified when saving.
        var report = $$"""{"id":"{{Id}}","items":[{"name":"r.txt","kind":"file","status":"copied","sha256":"{{TransferTemp.Hash(r)}}"},{"name":"tool.exe","kind":"file","status":"copied","sha256":"{{new string('a', 64)}}"}]}""";
        var hostHashes = FetchResultParser.HostHashes(FetchResultParser.Parse(Encoding.ASCII.GetBytes(report), request));

        var scan = InboxScanner.Scan(inDir);
        Assert.Equal([$"recv-{Id}/r.txt", $"recv-{Id}/tool.exe"], scan.Items.Select(i => i.RelPath));
        Assert.Equal(["r.txt", "tool.exe"], scan.Items.Select(i => i.SaveRelPath));
        // The .exe is flagged risky, the .txt is not.
        Assert.Equal([false, true], scan.Items.Select(i => i.Risky));
        Assert.Equal(["bad:name.txt (name not allowed)"], scan.Refused);

        var rHash = TransferTemp.Hash(r);
        var saved = await InboxSaver.SaveAsync(scan.Items, inDir, t.P("saved"), true, hostHashes, null!, default);
        // Results come back in the order of scan.Items: r.txt first, tool.exe second.
        Assert.True(saved[0].Verified);
        Assert.Equal(rHash, TransferTemp.Hash(t.P("saved/r.txt")));
        Assert.Contains("does not match the checksum the host computed", saved[1].Problem);
        // The mismatched tool.exe is not written to saved, and the verified r.txt no longer sits
        // in the inbox after saving.
        Assert.False(File.Exists(t.P("saved/tool.exe")) || File.Exists(r));
        // The refused tool.exe stays in the inbox.
        Assert.True(File.Exists(tool));
        Assert.Contains("1 of 2", ReceiveReport.From(saved, t.P("saved")).Headline);
    }

    [Fact]
    public void Fetch_request_is_validated_scripted_and_its_report_parsed_defensively()
    {
        // A trailing backslash marks a folder, whose item name is its last segment, "Logs", as the
        // script assert below shows.
        var request = new FetchRequest(Id, [@"C:\Reports\r.txt", @"D:\Logs\"]);
        Assert.Null(request.Validate());
        var script = FetchScript.Generate(request, 'z');
        Assert.Contains($"set \"RES=\\\\tsclient\\Z\\in\\recv-{Id}.json\"", script);
        Assert.Contains("{\"name\":\"Logs\",", script);
        // robocopy's exit code is tested on the very next line, before a set can reset it.
        var lines = script.Split("\r\n");
        // "if errorlevel 8" is true for any exit code of 8 or more.
        Assert.Contains("if errorlevel 8", lines[Array.FindIndex(lines, l => l.Contains("robocopy")) + 1]);
        // An ampersand in a requested path is refused when the script is built, since cmd treats
        // it as a command separator.
        Assert.Throws<ArgumentException>(() => FetchScript.Generate(new FetchRequest(Id, [@"C:\a&b.txt"]), 'z'));
        // Two requested names that differ only in case count as a clash and fail validation.
        Assert.NotNull(new FetchRequest(Id, [@"C:\a\r.txt", @"C:\b\R.TXT"]).Validate());

        var hash = new string('A', 64);
        // The report adds R.TXT, which differs from the requested r.txt only in case, and
        // evil.txt, which was never requested; the Logs folder carries an invalid hash.
        var json = $$"""{"id":"{{Id}}","items":[{"name":"r.txt","kind":"file","status":"copied","sha256":"{{hash}}"},{"name":"R.TXT","kind":"file","status":"copied","sha256":"{{new string('B', 64)}}"},{"name":"evil.txt","kind":"file","status":"copied","sha256":"{{hash}}"},{"name":"Logs","kind":"folder","status":"folder","sha256":"not-a-hash"}]}""";
        var parsed = FetchResultParser.Parse(Encoding.ASCII.GetBytes(json), request);
        Assert.Null(parsed.Problem);
        // Only r.txt and Logs are kept; R.TXT and evil.txt are dropped without failing the parse,
        // since Problem stays null.
        Assert.Equal(["r.txt", "Logs"], parsed.Items.Select(i => i.Name));
        // An invalid hash becomes null rather than an error.
        Assert.Null(parsed.Items[1].HostSha256);
        // HostHashes keeps only items with a hash, so the folder adds nothing and one entry
        // remains.
        Assert.Equal(hash, Assert.Single(FetchResultParser.HostHashes(parsed)).Value);

        // Cut to 80 bytes, the JSON cannot be parsed: the problem says so and no items are
        // returned.
        var partial = FetchResultParser.Parse(Encoding.ASCII.GetBytes(json[..80]), request);
        Assert.Contains("could not be read", partial.Problem);
        Assert.Empty(partial.Items);
        Assert.Contains("not for this transfer", FetchResultParser.Parse(Encoding.ASCII.GetBytes(json.Replace(Id, "ffffffffffff")), request).Problem);
        // One byte over MaxBytes does not get the "could not be read" message that truncated JSON
        // gets.
        var tooBig = FetchResultParser.Parse(new byte[FetchResultParser.MaxBytes + 1], request);
        Assert.DoesNotContain("could not be read", tooBig.Problem);
    }
}
