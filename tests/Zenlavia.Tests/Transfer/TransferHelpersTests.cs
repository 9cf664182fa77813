/*
 * Checks helpers worked out on this side with no host: clipboard copy planning, key-event lists
 * for typing text, route and drop-advice choices, and parsing of subst drive listings.
 */
using Zenlavia.Transfer;

namespace Zenlavia.Tests.Transfer;

public class TransferHelpersTests
{
    [Fact]
    public void Clipboard_plan_sizes_folders_reports_what_is_gone_and_warns_when_too_big()
    {
        using var t = new TransferTemp();
        var a = t.Write("a.txt", 100);
        t.Write("dir/b.txt", 200);
        t.Write("dir/sub/c.txt", 300);
        var plan = ClipboardPlan.Create([a, t.P("dir"), a, t.P("gone.txt")]);
        // The duplicate a.txt is dropped and the missing path is listed apart.
        Assert.Equal([a, t.P("dir")], plan.Paths);
        Assert.Equal([t.P("gone.txt")], plan.Missing);
        // 100 + 200 + 300 = 600 bytes in 3 files, with dir sized through its subfolder.
        Assert.Equal((600L, 3, (string?)null), (plan.TotalBytes, plan.FileCount, plan.Warning));
        // Writes SoftLimitFiles + 1 files, one past the limit, so a warning is due.
        for (var i = 0; i <= ClipboardPlan.SoftLimitFiles; i++) t.Write($"many/{i}.txt", 1);
        Assert.NotNull(ClipboardPlan.Create([t.P("many")]).Warning);
    }

    [Fact]
    public void Typing_route_names_drop_advice_and_subst_listings_are_worked_out_here()
    {
        // Shift is pressed before and released after the pair for "A"; with true the list ends
        // with an Enter press and release.
        Assert.Equal([new KeyStroke(HostKeys.Shift, false), new(0x1E, false), new(0x1E, true), new(HostKeys.Shift, true),
            new(0x02, false), new(0x02, true), new(HostKeys.Enter, false), new(HostKeys.Enter, true)], HostKeys.For("A1", true));
        Assert.Throws<ArgumentException>(() => HostKeys.For("é", false));
        Assert.Equal(TransferRoute.Sftp, TransferRoute.Of("rdpdrop|x", "sftp:1|/home/x"));
        Assert.Equal(TransferRoute.Local, TransferRoute.Of("local|/a", ""));
        Assert.True(SendAdvice.Drop(mounted: false, sendSetting: false, localDrives: false) is { State: DropState.SwitchedOff, CanEnable: true });

        // Taken letters match case-insensitively, so with Z and Y in use the pick is X.
        Assert.Equal('X', SubstDrive.PickFreeLetter(['z', 'Y']));
        // Only the "Z:\: => path" line yields a mapping; the other line is ignored.
        Assert.Equal([('Z', @"C:\Drop\s1")], SubstDrive.Parse("Z:\\: => C:\\Drop\\s1\r\nThe list:\r\n"));
        var drop = Path.Combine(Path.GetTempPath(), "Drop");
        // Y maps to a sibling whose name merely begins with the drop folder's name, so only Z
        // counts as under it.
        Assert.Equal(['Z'], SubstDrive.LettersUnder([('Z', Path.Combine(drop, "s1")), ('Y', drop + "box")], drop));
    }
}
