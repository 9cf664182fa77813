/*
 * Drives TransferEngine through its job lifecycle: verified copies of files and folders to local
 * disk or the SFTP test server, and pause, resume and cancel under a throttled source. It also
 * covers restoring unfinished work from a shared store into a second engine, the chunked path for
 * large files, and refusals for self-copies, unsafe names and low disk space. Jobs come from
 * EnqueueAsync or EnqueueFolderAsync and are awaited with WaitForCompletionAsync, often bounded
 * with WaitAsync so a hang fails instead of blocking. PathSafety's name rule is checked on its own
 * at the end.
 */
using Zenlavia.Core;
using Zenlavia.Transfer;

namespace Zenlavia.Tests.Transfer;

public class TransferEngineTests
{
    /// <summary>
    /// One shared provider for this PC's file system; L wraps a path in an endpoint keyed "local",
    /// the key RestoreAsync later maps back to a provider.
    /// </summary>
    private static readonly LocalFileProvider Local = new();
    private static TransferEndpoint L(string path) => new("local", Local, path);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Queued_file_and_folder_copies_arrive_verified(bool toSftp)
    {
        using var t = new TransferTemp();
        // With toSftp the destination is the SSH test server; otherwise both ends are local and
        // client stays null.
        using var client = toSftp ? TransferSftp.Connect() : null;
        IFileProvider dst = client is null ? Local : new SftpFileProvider(client);
        var root = client is null ? t.P("out") : await TransferSftp.NewDirAsync((SftpFileProvider)dst);
        var file = t.Write("one.bin", 300_000);
        t.Write("tree/a.bin", 1000, 2);
        t.Write("tree/sub/b.bin", 70_000, 3);
        t.Write("tree/sub/c.bin.zenlavia-part", 10, 4); // a working file is not copied
        var completed = new List<TransferJob>();
        // VerifyAfterTransfer makes each job check its copy, which sets the Verified flag asserted
        // below.
        await using var engine = new TransferEngine(new InMemoryTransferStore(), new TransferEngineOptions { VerifyAfterTransfer = true });
        // Each add is locked so that completions raised at the same time cannot race on the list.
        engine.JobCompleted += (_, j) => { lock (completed) completed.Add(j); };
        var key = toSftp ? "sftp:1" : "local";

        var jobs = new List<TransferJob> { await engine.EnqueueAsync(L(file), new(key, dst, dst.Combine(root, "one.bin"))) };
        // One job per file in the tree, a.bin and sub/b.bin, with the working file skipped; with
        // one.bin that makes three jobs.
        jobs.AddRange(await engine.EnqueueFolderAsync(L(t.P("tree")), new(key, dst, dst.Combine(root, "tree"))));
        foreach (var j in jobs) await engine.WaitForCompletionAsync(j.Id).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(3, jobs.Count);
        Assert.All(jobs, j => Assert.True(j.State == TransferState.Completed && j.Verified, j.Error));
        Assert.Equal(3, completed.Count);
        Assert.Equal(TransferTemp.Hash(file), await dst.HashAsync(dst.Combine(root, "one.bin")));
        var sub = dst.Combine(dst.Combine(root, "tree"), "sub");
        Assert.Equal(TransferTemp.Hash(t.P("tree/sub/b.bin")), await dst.HashAsync(dst.Combine(sub, "b.bin")));
        // Only b.bin is in sub, so neither the .zenlavia-part source nor any working file of the
        // copy is there.
        Assert.Equal(["b.bin"], (await dst.ListAsync(sub)).Select(e => e.Name));
        // VerifyAsync can re-check a finished job later by its id.
        Assert.True(await engine.VerifyAsync(jobs[0].Id));
    }

    [Fact]
    public async Task Pause_resume_and_cancel_running_and_queued_jobs()
    {
        using var t = new TransferTemp();
        var slow = new TransferSlowLocal();
        // Three files of 2 << 20 = 2 MiB each; the slow provider hands them out 16 KiB per read,
        // so each copy takes at least 128 delayed reads.
        var src = Enumerable.Range(1, 3).Select(i => t.Write($"s{i}.bin", 2 << 20, i)).ToArray();
        var completed = new List<long>();
        // MaxParallel = 1 lets only a run at first, while b and c wait queued.
        await using var engine = new TransferEngine(new InMemoryTransferStore(), new TransferEngineOptions { MaxParallel = 1 });
        engine.JobCompleted += (_, j) => { lock (completed) completed.Add(j.Id); };
        var jobs = new List<TransferJob>();
        // Sources use the key "slow" with the throttled provider; destinations are plain local
        // copies.
        foreach (var s in src) jobs.Add(await engine.EnqueueAsync(new("slow", slow, s), L(s + ".copy")));
        var (a, b, c) = (jobs[0], jobs[1], jobs[2]);

        await TransferWait.UntilAsync(() => a.Transferred > 0);
        Assert.Equal(TransferState.Queued, c.State);
        // Cancelling a job that never started ends it as Cancelled.
        Assert.True(engine.Cancel(c.Id));
        Assert.Equal(TransferState.Cancelled, (await engine.WaitForCompletionAsync(c.Id)).State);

        // Pausing a running job keeps its part file for a later resume, as the next asserts show.
        Assert.True(engine.Pause(a.Id));
        await TransferWait.UntilAsync(() => a.State == TransferState.Paused);
        Assert.True(File.Exists(PartFiles.PartPath(src[0] + ".copy")));
        // With a paused, the single slot goes to b.
        await TransferWait.UntilAsync(() => b.Transferred > 0);
        Assert.True(engine.Cancel(b.Id));
        Assert.Equal(TransferState.Cancelled, (await engine.WaitForCompletionAsync(b.Id)).State);
        // Cancelling a running job deletes its part file, unlike pausing.
        Assert.False(File.Exists(PartFiles.PartPath(src[1] + ".copy")));

        Assert.True(engine.Resume(a.Id));
        Assert.Equal(TransferState.Completed, (await engine.WaitForCompletionAsync(a.Id).WaitAsync(TimeSpan.FromSeconds(30))).State);
        Assert.Equal(TransferTemp.Hash(src[0]), TransferTemp.Hash(src[0] + ".copy"));
        // All three jobs raised JobCompleted, including the two cancelled ones; sorting makes the
        // check independent of finish order.
        Assert.Equal(new[] { a.Id, b.Id, c.Id }, completed.Order());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_second_engine_on_the_same_store_resumes_what_the_first_left(bool chunked)
    {
        using var t = new TransferTemp();
        var slow = new TransferSlowLocal();
        var src = t.Write("big.bin", 2 << 20, 7);
        var dst = src + ".copy";
        var store = new InMemoryTransferStore();
        // With chunked, the 2 MiB file exceeds the 1 MiB threshold and splits into 8 chunks of 256
        // KiB on 2 workers; otherwise the threshold cannot be reached and the single-stream path
        // is used.
        var options = new TransferEngineOptions { ChunkThreshold = chunked ? 1 << 20 : long.MaxValue, ChunkSize = 256 << 10, ChunkWorkers = 2 };
        // A finished-with-error job is history, not work to resume.
        store.Add(new TransferRecord { SourceUri = "local|/nowhere", DestUri = "local|/nowhere2", State = TransferState.Failed });

        // No await using: the first engine is disposed by hand mid-copy to act as a shutdown.
        var first = new TransferEngine(store, options);
        var job = await first.EnqueueAsync(new("slow", slow, src), L(dst));
        await TransferWait.UntilAsync(() => job.Transferred > 0);
        await first.DisposeAsync();
        // Disposing a running engine leaves the job Paused, with a chunk map (chunked) or a part
        // file holding its progress.
        Assert.Equal(TransferState.Paused, job.State);
        Assert.True(File.Exists(chunked ? PartFiles.MapPath(dst) : PartFiles.PartPath(dst)));

        await using var second = new TransferEngine(store, options);
        // RestoreAsync rebuilds providers from the endpoint keys; the Failed record is not
        // restored, so exactly one job comes back, already carrying bytes done.
        var restored = Assert.Single(await second.RestoreAsync(key => key == "slow" ? slow : Local));
        Assert.True(restored.Transferred > 0);
        var done = await second.WaitForCompletionAsync(restored.Id).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(done.State == TransferState.Completed, done.Error);
        Assert.Equal(TransferTemp.Hash(src), TransferTemp.Hash(dst));
        // Only chunked copies record a hash with the "chunks-sha256:" prefix.
        Assert.Equal(chunked, done.Hash!.StartsWith("chunks-sha256:"));
        // Only the source and the finished copy remain, so the part file or chunk map was cleaned
        // up.
        Assert.Equal(["big.bin", "big.bin.copy"], Directory.GetFiles(t.Dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task A_big_file_takes_the_chunked_path_and_arrives_intact()
    {
        using var t = new TransferTemp();
        // (3 << 20) + 123 bytes is six full 512 KiB chunks plus a 123-byte tail, so a short last
        // chunk is exercised too.
        var src = t.Write("big.bin", (3 << 20) + 123, 9);
        await using var engine = new TransferEngine(new InMemoryTransferStore(),
            new TransferEngineOptions { ChunkThreshold = 1 << 20, ChunkSize = 512 << 10, ChunkWorkers = 3 });
        var job = await engine.EnqueueAsync(L(src), L(t.P("copy.bin")));
        var done = await engine.WaitForCompletionAsync(job.Id).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(done.State == TransferState.Completed && done.Verified, done.Error);
        Assert.StartsWith("chunks-sha256:", done.Hash);
        Assert.Equal(TransferTemp.Hash(src), TransferTemp.Hash(t.P("copy.bin")));
        // Only the source and copy.bin are left, with no working files.
        Assert.Equal(2, Directory.GetFiles(t.Dir).Length);
    }

    [Fact]
    public async Task Copies_onto_themselves_unsafe_names_and_a_full_disk_are_refused()
    {
        using var t = new TransferTemp();
        var file = t.Write("f/a.txt", 10);
        // A MinFreeAfter of long.MaxValue / 2 cannot be met by any disk, so a job that reaches the
        // space check fails.
        await using var engine = new TransferEngine(new InMemoryTransferStore(), new TransferEngineOptions { MinFreeAfter = long.MaxValue / 2 });

        // The doubled slash still names the same file, so copying it onto itself is refused at
        // enqueue.
        await Assert.ThrowsAsync<IOException>(() => engine.EnqueueAsync(L(file), L(t.Dir + "/f//a.txt")));
        // A folder may not be copied into its own subfolder.
        await Assert.ThrowsAsync<IOException>(() => engine.EnqueueFolderAsync(L(t.P("f")), L(t.P("f/sub"))));
        await engine.EnqueueFolderAsync(L(t.P("f")), L(t.P("f2")));  // a sibling with the same prefix is fine
        t.Write("bad/x\\y.txt", 10);
        // The tree written as x\y.txt makes the whole folder enqueue throw, and bad-copy is left
        // with nothing in it.
        await Assert.ThrowsAsync<IOException>(() => engine.EnqueueFolderAsync(L(t.P("bad")), L(t.P("bad-copy"))));
        Assert.Empty(Directory.GetFileSystemEntries(t.P("bad-copy")));

        // This enqueue succeeds; the space check only fails the job once it runs.
        var job = await engine.EnqueueAsync(L(file), L(t.P("b.txt")));
        var done = await engine.WaitForCompletionAsync(job.Id);
        Assert.Equal(TransferState.Failed, done.State);
        Assert.Contains("Not enough free space", done.Error);
    }

    [Theory]
    [InlineData("report.txt", true)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    [InlineData("a\\b", false)]
    [InlineData("C:x", false)]
    [InlineData("a\tb", false)]
    [InlineData("", false)]
    public void Only_plain_names_are_safe(string name, bool safe)
    {
        Assert.Equal(safe, PathSafety.IsSafeName(name));
        if (!safe) Assert.Throws<IOException>(() => PathSafety.RequireSafeName(name));
    }
}
