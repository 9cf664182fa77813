/*
 * Tests EventService: querying event logs on several hosts through ServicesReplayHost, and the
 * static helpers that search, group, compare, export and report the returned rows. Five hosts
 * cover two normal replies, a not-authorised marker, a failed connection and an SSH host, and
 * their statuses are checked in input order. The combined rows from the two Windows hosts then
 * feed every helper. A final call reads per-log critical and error counts for the dashboard.
 */
using System.Text.Json;
using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Services;

namespace Zenlavia.Tests.Services;

public sealed class EventServiceTests
{
    // Scripts.QueryEvents output through PsJson, as captured on two Windows hosts.
    private const string Win1 = """
        [{"Log":"System","RecordId":101,"Time":"2025-05-02T10:00:00.0000000Z","Id":7,"Level":2,"LevelName":"Error","Provider":"Disk","Message":"Bad block on Harddisk0, \"sector\" <b>"},
         {"Log":"System","RecordId":100,"Time":"2025-05-02T09:00:00.0000000Z","Id":7,"Level":2,"LevelName":"Error","Provider":"Disk","Message":"Bad block on Harddisk0"},
         {"Log":"System","RecordId":99,"Time":"2025-05-02T08:00:00.0000000Z","Id":7,"Level":2,"LevelName":"Error","Provider":"Disk","Message":"Bad block on Harddisk0"},
         {"Log":"System","RecordId":98,"Time":"2025-05-02T10:30:00.0000000Z","Id":7036,"Level":4,"LevelName":"Information","Provider":"Service Control Manager","Message":"Print Spooler running."}]
        """;
    /// <summary>
    /// This second host adds one more disk error, giving four across two hosts. It also adds an
    /// older Kernel-Power event with level 1 and no level name.
    /// </summary>
    private const string Win2 = """
        [{"Log":"System","RecordId":5,"Time":"2025-05-02T07:00:00.0000000Z","Id":7,"Level":2,"LevelName":"Error","Provider":"Disk","Message":"Bad block on Harddisk1"},
         {"Log":"System","RecordId":4,"Time":"2025-04-30T07:00:00.0000000Z","Id":41,"Level":1,"LevelName":null,"Provider":"Kernel-Power","Message":"Unclean reboot."}]
        """;

    [Fact]
    public async Task Query_reports_each_host_and_analysis_exports_and_report_cover_the_loaded_rows()
    {
        await using var t = new ServicesTestWorkspace();
        // A local helper that saves a host named n with an address of n + ".test" to the library.
        ManagedHost Host(string n, HostProtocol p = HostProtocol.Windows) { var h = new ManagedHost { Name = n, Address = n + ".test", Protocol = p }; t.Library.Save(h); return h; }
        var (w1, w2, denied, broken, ssh) = (Host("win1"), Host("win2"), Host("locked"), Host("down"), Host("lin", HostProtocol.Ssh));
        // The "locked" host returns only a _status marker. The "down" host returns a failed
        // result.
        var replay = new Dictionary<string, ServicesReplayHost>
        {
            ["win1"] = new(new() { ["events.query"] = ServicesReplayHost.Json(Win1),
                ["events.counts"] = ServicesReplayHost.Json("""[{"Log":"System","Critical":1,"Error":2},{"Log":"Application","Critical":0,"Error":5}]""") }),
            ["win2"] = new(new() { ["events.query"] = ServicesReplayHost.Json(Win2) }),
            ["locked"] = new(new() { ["events.query"] = ServicesReplayHost.Json("""[{"_status":"not_authorised"}]""") }),
            ["down"] = new(new() { ["events.query"] = RemoteResult.Fail("WinRM connection failed: timeout", TimeSpan.Zero) }),
        };
        // Hosts without a replay entry get null. The SSH host has none and is answered with the
        // message for Windows-only hosts.
        t.Ws.HostOverride = h => replay.GetValueOrDefault(h.Name)!;

        var results = await t.Events.QueryAsync([w1, w2, denied, broken, ssh], new EventFilter());
        Assert.Equal(["4 events", "2 events", EventService.NotAuthorised, "WinRM connection failed: timeout",
            "Event logs are available for Windows hosts."], results.Select(r => r.Status));
        Assert.Empty(t.Audit());                               // System log reads are not audited; Security ones are
        await t.Events.QueryAsync([w1], new EventFilter { LogName = "Security" });
        Assert.Contains(t.Audit(), a => a.Action == "events.query");
        // The replay returns the same four rows whatever the filter, so the status keeps the
        // host's count. The text "spooler" still leaves only event 7036, matched regardless of
        // case.
        var filtered = await t.Events.QueryAsync([w1], new EventFilter { Text = "spooler" });
        Assert.Equal(("4 events", 7036), (filtered[0].Status, Assert.Single(filtered[0].Events).Id));

        var all = results.SelectMany(r => r.Events).ToList();
        Assert.Equal(["win1", "win2"], all.Select(e => e.Host).Distinct());
        // Search ignores case: three Harddisk0 rows and one Harddisk1 row match.
        Assert.Equal(4, EventService.Search(all, "HARDDISK").Count);
        // "41" matches only the Kernel-Power event's id; no record id or message contains it.
        Assert.Single(EventService.Search(all, "41"));

        var top = EventService.Group(all)[0];
        // The top group joins the four Disk id-7 errors from both hosts. First and Last are the
        // earliest and latest of their times, and the sample is the text of record 101.
        Assert.Equal(("Disk", 7, 2, 4, 2), (top.Provider, top.EventId, top.Level, top.Count, top.Hosts));
        Assert.Equal((DateTimeOffset.Parse("2025-05-02T07:00Z"), DateTimeOffset.Parse("2025-05-02T10:00Z")), (top.First, top.Last));
        Assert.StartsWith("Bad block on Harddisk0, \"sector\"", top.SampleMessage);
        // Recurring: errors only, anchored on the newest error, so the old Kernel-Power crash and the info event drop out.
        Assert.Equal(["Disk"], EventService.Recurring(all, TimeSpan.FromHours(24), 3).Select(g => g.Provider));
        // Raising the threshold to five drops the Disk group, which holds only four errors.
        Assert.Empty(EventService.Recurring(all, TimeSpan.FromHours(24), 5));
        var cmp = EventService.Compare(all)[0];
        // Compare counts per host: three Disk errors on win1 and one on win2.
        Assert.Equal(("Error", 3, 1), (cmp.Level, cmp.CountByHost["win1"], cmp.CountByHost["win2"]));
        // Level 1 shows as Critical even though its LevelName is null.
        Assert.Equal("Critical", EventService.Compare(all).Single(c => c.EventId == 41).Level);

        var csv = Csv.Read(EventService.ExportCsv(all));
        Assert.Equal(["Host", "Log", "Time", "Level", "Id", "Provider", "RecordId", "Message"], csv[0]);
        // The header plus six rows make seven. The message cell keeps its comma, quotes and markup
        // through the CSV round trip.
        Assert.Equal(7, csv.Count);
        Assert.Equal("Bad block on Harddisk0, \"sector\" <b>", csv[1][7]);
        var json = JsonDocument.Parse(EventService.ExportJson(all)).RootElement;
        // The JSON array keeps row order, so the last of the six rows comes from win2.
        Assert.Equal((6, "win2"), (json.GetArrayLength(), json[5].GetProperty("Host").GetString()));

        // Both the title and the message markup are HTML-escaped in the report.
        var html = EventService.Report(all, "Weekly <review>");
        Assert.Contains("<title>Weekly &lt;review&gt;</title>", html);
        Assert.Contains("6 events from 2 hosts.", html);
        Assert.Contains("&lt;b&gt;", html);
        Assert.DoesNotContain("<b>", html);
        Assert.Contains("<tr><td>Critical</td><td>1</td></tr>", html);

        var dash = await t.Events.DashboardAsync([w1, broken, ssh]);
        // win1 yields one row per log. The failed host yields a single "unreachable" row with -1
        // counts, and the SSH host yields none.
        Assert.Equal([("win1", "System", 1, 2), ("win1", "Application", 0, 5), ("down", "unreachable", -1, -1)],
            dash.Select(c => (c.Host, c.Log, c.Critical, c.Error)));
    }
}
