/*
 * Tests file transfer, session recording and frame-folder cleanup through ServicesTestWorkspace.
 * The first test copies, renames, moves, syncs and deletes on this PC and over SFTP against the
 * SSH test server. It checks the danger level and typed word the gate asks for, and the refusals
 * for bad paths, declined answers and unpinned host keys. The second stores a transfer left
 * Running and checks that RestoreAsync completes it. The third builds recordings under different
 * retention and recording policies, then checks marker search, the activity CSV, retention
 * deletion and the checks made before capture. The last backdates a temp folder and sweeps it.
 */
using Zenlavia.Core;
using Zenlavia.Recording;
using Zenlavia.Services;
using Zenlavia.Tests.Support;
using Zenlavia.Transfer;

namespace Zenlavia.Tests.Services;

public sealed class FileAndRecordingTests
{
    [Fact]
    public async Task Files_copy_move_rename_delete_and_sync_locally_and_over_sftp_through_the_gate()
    {
        await using var t = new ServicesTestWorkspace();
        var pc = ServicesTestWorkspace.ThisPc();
        var ssh = t.AddSshHost();
        var src = Directory.CreateDirectory(Path.Combine(t.Dir, "src")).FullName;
        var dst = Directory.CreateDirectory(Path.Combine(t.Dir, "dst")).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "bravo");

        // The copy is queued as a transfer job, so its result is awaited from the engine rather
        // than from CopyAsync.
        var job = await t.Files.CopyAsync(pc, Path.Combine(src, "a.txt"), pc, Path.Combine(dst, "a.txt"));
        Assert.Equal(TransferState.Completed, (await t.Files.Engine.WaitForCompletionAsync(job.Id)).State);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(dst, "a.txt")));
        Assert.Equal(DangerLevel.Change, t.Asked[^1].Danger);
        // The completion notification arrives asynchronously, so the test polls for it instead of
        // checking at once.
        await ServicesTestWorkspace.Until(() => t.Notified.Any(n => n.Title == "Transfer complete"));
        Assert.Equal(TransferState.Completed, Assert.Single(t.Files.History()).State);
        // Copying a file onto itself throws, and so does copying a folder into its own subfolder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => t.Files.CopyAsync(pc, Path.Combine(src, "a.txt"), pc, Path.Combine(src, "a.txt")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => t.Files.CopyAsync(pc, src, pc, Path.Combine(src, "sub", "copy"), isFolder: true));
        t.Answer = _ => ConfirmationResponse.Declined;
        // When the gate is declined, CopyAsync throws and no destination file appears.
        await Assert.ThrowsAsync<InvalidOperationException>(() => t.Files.CopyAsync(pc, Path.Combine(src, "a.txt"), pc, Path.Combine(dst, "z.txt")));
        Assert.False(File.Exists(Path.Combine(dst, "z.txt")));
        // From here on, every request is confirmed with exactly the word it asks for.
        t.Answer = r => new(true, r.RequiredPhrase ?? "");

        Assert.True((await t.Files.RenameAsync(pc, Path.Combine(dst, "a.txt"), "renamed.txt")).Executed);
        // A new name that climbs out of its folder is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => t.Files.RenameAsync(pc, Path.Combine(dst, "renamed.txt"), "../x.txt"));
        Assert.True((await t.Files.MoveAsync(pc, Path.Combine(dst, "renamed.txt"), Path.Combine(src, "moved.txt"))).Executed);
        // The move takes renamed.txt from dst back into src, which now holds a.txt and moved.txt.
        Assert.Equal(["a.txt", "moved.txt"], Directory.GetFiles(src).Select(Path.GetFileName).Order());

        // Over SFTP: copy a folder up, mirror with a deletion (disruptive, typed verb), then delete the folder.
        var remote = $"/home/{SshTestServer.User}/zl-{Guid.NewGuid():N}";
        var sftp = t.Files.Get(ssh);
        await sftp.CreateDirectoryAsync(remote);
        // stale exists only on the remote side, which gives a sync with DeleteExtraneous something
        // to remove.
        await sftp.CreateDirectoryAsync(remote + "/stale");
        var jobs = await t.Files.CopyAsync(pc, Path.Combine(src, "sub"), ssh, remote + "/sub", isFolder: true);
        await t.Files.Engine.WaitForCompletionAsync(jobs.Id);
        // The file holds "bravo", which is five bytes.
        Assert.Equal(5, (await sftp.StatAsync(remote + "/sub/b.txt"))!.Size);
        var plan = await SyncPlanner.PlanAsync(t.Files.Get(pc), src, sftp, remote, new SyncOptions { DeleteExtraneous = true });
        // Applying a plan that includes deletions asks at Disruptive level with the word "sync".
        var applied = await t.Files.ApplySyncAsync(plan, pc, src, ssh, remote);
        Assert.True(applied.Executed, applied.Message);
        Assert.Equal((DangerLevel.Disruptive, "sync"), (t.Asked[^1].Danger, t.Asked[^1].RequiredPhrase));
        // Planning again yields nothing, so the remote side now mirrors src and stale is gone.
        Assert.Empty(await SyncPlanner.PlanAsync(t.Files.Get(pc), src, sftp, remote, new SyncOptions { DeleteExtraneous = true }));
        // moved.txt exists remotely only because the sync copied it there.
        Assert.True((await t.Files.RenameAsync(ssh, remote + "/moved.txt", "m.txt")).Executed);
        var folder = (await sftp.StatAsync(remote))!;
        Assert.True((await t.Files.DeleteAsync(ssh, folder)).Executed);
        Assert.Equal((DangerLevel.Disruptive, "delete"), (t.Asked[^1].Danger, t.Asked[^1].RequiredPhrase));
        // The folder is gone even though it still held files when deleted.
        Assert.Null(await sftp.StatAsync(remote));

        // A host whose key was never checked is refused until the connection test pins it.
        var unpinned = new ManagedHost { Name = "lh", Address = "localhost", SshPort = SshTestServer.Port, Protocol = HostProtocol.Ssh, CredentialId = ssh.CredentialId };
        t.Library.Save(unpinned);
        Assert.Contains("Test the SSH connection", Assert.Throws<InvalidOperationException>(() => t.Files.Get(unpinned)).Message);
    }

    [Fact]
    public async Task Restore_finishes_a_transfer_the_last_session_left_running()
    {
        await using var t = new ServicesTestWorkspace();
        var src = Path.Combine(t.Dir, "big.bin");
        File.WriteAllText(src, "payload");
        var dst = Path.Combine(t.Dir, "copy.bin");
        // The record looks like a copy that a previous session left Running. Its URIs are
        // LocalKey, a pipe, then the path.
        var id = t.Ws.Repo.Insert(new TransferRecord
        {
            SourceUri = FileService.LocalKey + "|" + src, DestUri = FileService.LocalKey + "|" + dst, Size = 7, State = TransferState.Running
        });

        await t.Files.RestoreAsync();

        Assert.Equal(TransferState.Completed, (await t.Files.Engine.WaitForCompletionAsync(id)).State);
        Assert.Equal("payload", File.ReadAllText(dst));
        Assert.Equal(TransferState.Completed, t.Ws.Repo.Get<TransferRecord>(id)!.State);
    }

    [Fact]
    public async Task Recording_library_markers_retention_and_activity_report()
    {
        await using var t = new ServicesTestWorkspace();
        var keep30 = t.Ws.Repo.Insert(new Customer { Name = "A", RetentionDays = 30 });
        var forever = t.Ws.Repo.Insert(new Customer { Name = "B", RetentionDays = 0 });
        var off = new Customer { Name = "C", RecordingPolicy = RecordingPolicy.Off };
        t.Ws.Repo.Insert(off);
        // Rec writes a placeholder file and a 90 s recording that started daysOld days ago, at
        // 86,400,000 ms per day. Only pc2 gets a note containing a comma and quotes.
        RecordingRecord Rec(string host, long? cust, int daysOld)
        {
            var path = Path.Combine(t.Ws.Paths.Recordings, host + ".mp4");
            File.WriteAllText(path, "mp4");
            var r = new RecordingRecord { HostName = host, CustomerId = cust, Path = path, StartMs = Time.NowMs - daysOld * 86_400_000L,
                EndMs = Time.NowMs - daysOld * 86_400_000L + 90_000, DurationMs = 90_000, TechnicianId = t.Id, Notes = host == "pc2" ? "printer, \"jam\"" : "" };
            t.Ws.Repo.Insert(r);
            return r;
        }
        var old = Rec("pc1", keep30, 31);
        var young = Rec("pc2", keep30, 29);
        var ancient = Rec("pc3", forever, 900);
        var nobody = Rec("pc4", null, 100);

        // The note sits at 1.5 s. The start marker at offset 0 is inserted after it, yet is listed
        // first.
        t.Recordings.AddNote(young, 1500, "cleared the spooler");
        t.Ws.Repo.Insert(new RecordingMarker { RecordingId = young.Id, OffsetMs = 0, Kind = "start", Text = "Recording started" });
        Assert.Equal(["start", "note"], t.Recordings.Markers(young.Id).Select(m => m.Kind));
        // pc2 is found through its marker's text, matched regardless of case.
        Assert.Equal([young.Id], t.Recordings.Library("SPOOLER").Select(r => r.Id));   // found by a marker's text
        // Newest first: pc2 at 29 days comes before pc1 at 31.
        Assert.Equal([young.Id, old.Id], t.Recordings.Library(customerId: keep30).Select(r => r.Id));

        var csv = Csv.Read(t.Recordings.ActivityReportCsv(keep30));
        Assert.Equal(["Host", "Started", "Ended", "DurationSeconds", "Technician", "Markers", "Notes"], csv[0]);
        // Row 1 is pc2, and its Started and Ended cells are skipped. The 90,000 ms duration shows
        // as 90 seconds, there are two markers, and the note survives CSV quoting.
        Assert.Equal(["pc2", "90", $"{t.Id}", "2", "printer, \"jam\""], [csv[1][0], .. csv[1][3..]]);

        // pc1 at 31 days exceeds A's 30, and pc4, with no customer, exceeds the 90 given here at
        // 100 days. pc3 stays because B's 0 keeps recordings forever, and pc2 is under 30. Both
        // removals are audited and their files deleted.
        Assert.Equal(2, t.Recordings.ApplyRetention(90));
        Assert.Equal([young.Id, ancient.Id], t.Recordings.Library().Select(r => r.Id));
        Assert.False(File.Exists(old.Path) || File.Exists(nobody.Path));
        Assert.True(File.Exists(young.Path));
        Assert.Equal(2, t.Audit().Count(a => a.Action == "rec.retention"));

        // Capture needs Windows, but the policy and consent checks come first and are audited.
        var host = new ManagedHost { Name = "c-pc", Address = "10.0.0.1", CustomerId = off.Id };
        // StartAsync refuses for a customer whose recording policy is Off, even with consent
        // acknowledged.
        await Assert.ThrowsAsync<RecordingNotAllowedException>(() => t.Recordings.StartAsync(host, null, null!, consentAcknowledged: true));
        // Without consent, CheckAllowed returns the refusal text instead of throwing.
        Assert.Equal("Recording needs the consent acknowledgement first.", t.Recordings.CheckAllowed(null, false));
        Assert.Contains(t.Audit(), a => a.Action == "rec.start" && a.Result == "Refused: Recording is switched off for C.");
    }

    [Fact]
    public void Sweep_removes_only_stale_frame_folders()
    {
        // Both folders use the zenlavia-rec- prefix in the temp folder, so the sweep considers
        // them.
        var stale = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenlavia-rec-" + Guid.NewGuid().ToString("N")));
        var fresh = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenlavia-rec-" + Guid.NewGuid().ToString("N")));
        File.WriteAllText(Path.Combine(stale.FullName, "f0000000.jpg"), "x");
        // Backdating by two hours puts this folder past the one-hour limit. The count is checked
        // as at least one because other leftover folders may be swept too.
        Directory.SetLastWriteTimeUtc(stale.FullName, DateTime.UtcNow.AddHours(-2));
        Assert.True(SessionRecorder.SweepOrphans(TimeSpan.FromHours(1)) >= 1);
        Assert.False(Directory.Exists(stale.FullName));
        Assert.True(Directory.Exists(fresh.FullName));
        // The fresh folder survives the sweep, so the test removes it itself.
        fresh.Delete();
    }
}
