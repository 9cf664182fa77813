/*
 * Checks the file tools that work across providers, pairing the SFTP test server with the local
 * disk. They compare a remote and a local file by content and as a line diff, search recursively
 * by name pattern and size, and sync by planning operations, applying them and then finding
 * nothing left to do. Each test works in its own fresh folder from TransferSftp.NewDirAsync.
 */
using Zenlavia.Transfer;

namespace Zenlavia.Tests.Transfer;

public class TransferFileToolsTests
{
    [Fact]
    public async Task Compare_and_text_diff_across_sftp_and_local()
    {
        using var t = new TransferTemp();
        using var client = TransferSftp.Connect();
        var sftp = new SftpFileProvider(client);
        var local = new LocalFileProvider();
        var dir = await TransferSftp.NewDirAsync(sftp);
        var remote = sftp.Combine(dir, "a.txt");
        await TransferSftp.WriteAsync(sftp, remote, "one\ntwo\nthree\n");
        File.WriteAllText(t.P("same.txt"), "one\ntwo\nthree\n");
        File.WriteAllText(t.P("diff.txt"), "one\n2\nthree\nfour\n");

        Assert.True((await FileComparer.CompareAsync(sftp, remote, local, t.P("same.txt"))).ContentEqual);
        var differ = await FileComparer.CompareAsync(sftp, remote, local, t.P("diff.txt"));
        // The texts are 14 and 17 bytes, so the sizes already differ, and LeftHash stays null
        // because no hash was needed to tell them apart.
        Assert.False(differ.SizeEqual || differ.ContentEqual);
        Assert.Null(differ.LeftHash);

        var diff = await FileComparer.TextDiffAsync(sftp, remote, local, t.P("diff.txt"));
        Assert.False(diff.IsRefused);
        // "two" became "2" and "four" was appended, giving one deleted line and two inserted
        // lines.
        Assert.Equal(["two"], diff.Model!.Lines.Where(l => l.Type == DiffPlex.DiffBuilder.Model.ChangeType.Deleted).Select(l => l.Text));
        Assert.Equal(["2", "four"], diff.Model.Lines.Where(l => l.Type == DiffPlex.DiffBuilder.Model.ChangeType.Inserted).Select(l => l.Text));

        // A file of exactly MaxTextDiffBytes is already refused, whichever side of the diff it is
        // on.
        t.Write("big.txt", (int)FileComparer.MaxTextDiffBytes);
        Assert.True((await FileComparer.TextDiffAsync(local, t.P("big.txt"), sftp, remote)).IsRefused);
        // Passing a folder where a file is expected throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => FileComparer.CompareAsync(sftp, dir, local, t.P("same.txt")));
    }

    [Fact]
    public async Task Search_matches_pattern_and_size_through_subfolders()
    {
        using var client = TransferSftp.Connect();
        var sftp = new SftpFileProvider(client);
        var dir = await TransferSftp.NewDirAsync(sftp);
        await sftp.CreateDirectoryAsync(sftp.Combine(dir, "sub/deeper"));
        await TransferSftp.WriteAsync(sftp, sftp.Combine(dir, "small.log"), "x");
        await TransferSftp.WriteAsync(sftp, sftp.Combine(dir, "sub/deeper/BIG.LOG"), new string('x', 500));
        await TransferSftp.WriteAsync(sftp, sftp.Combine(dir, "sub/big.log.bak"), new string('x', 500));

        var found = new List<FileEntry>();
        // The pattern matches case-insensitively (BIG.LOG two folders down); small.log fails
        // MinSize with 1 byte, and big.log.bak fails the pattern though its size fits.
        await foreach (var e in FileSearch.SearchAsync(sftp, dir, new FileSearchOptions { Pattern = "*.log", MinSize = 100, MaxSize = 1000 }))
            found.Add(e);

        Assert.Equal("BIG.LOG", Assert.Single(found).Name);
    }

    [Fact]
    public async Task Sync_plans_applies_and_then_plans_nothing()
    {
        using var client = TransferSftp.Connect();
        var sftp = new SftpFileProvider(client);
        var src = await TransferSftp.NewDirAsync(sftp);
        var dst = await TransferSftp.NewDirAsync(sftp);
        await TransferSftp.WriteAsync(sftp, sftp.Combine(src, "same.txt"), "same");
        await TransferSftp.WriteAsync(sftp, sftp.Combine(dst, "same.txt"), "same");
        await TransferSftp.WriteAsync(sftp, sftp.Combine(src, "changed.txt"), "new!");
        await TransferSftp.WriteAsync(sftp, sftp.Combine(dst, "changed.txt"), "old!");
        await sftp.CreateDirectoryAsync(sftp.Combine(src, "sub"));
        await TransferSftp.WriteAsync(sftp, sftp.Combine(src, "sub/n.txt"), "n");
        await sftp.CreateDirectoryAsync(sftp.Combine(dst, "gone"));
        await TransferSftp.WriteAsync(sftp, sftp.Combine(dst, "gone/x.txt"), "x");
        // Both changed.txt versions are 4 bytes, so only CompareByHash spots the update;
        // DeleteExtraneous turns the extra gone folder into a delete.
        var options = new SyncOptions { DeleteExtraneous = true, CompareByHash = true };

        var plan = await SyncPlanner.PlanAsync(sftp, src, sftp, dst, options);
        // Deletes come first, and a new folder is added before the file inside it; gone is one
        // delete, with no separate entry for gone/x.txt.
        Assert.Equal(["Delete gone", "Update changed.txt", "Add sub", "Add sub/n.txt"],
            plan.Select(o => $"{o.Kind} {o.RelativePath}"));
        await SyncPlanner.ApplyAsync(plan, sftp, src, sftp, dst, null, default);

        // Planning again after applying finds nothing to do.
        Assert.Empty(await SyncPlanner.PlanAsync(sftp, src, sftp, dst, options));
        Assert.Equal(await sftp.HashAsync(sftp.Combine(src, "changed.txt")), await sftp.HashAsync(sftp.Combine(dst, "changed.txt")));
        Assert.Equal(["changed.txt", "same.txt", "sub"], (await sftp.ListAsync(dst)).Select(e => e.Name).Order());
    }
}
