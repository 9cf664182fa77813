/*
 * Tests the command centre and the Windows host-admin service inside a ServicesTestWorkspace. The
 * workspace's Asked list records each confirmation request, and its Answer delegate decides the
 * reply. The first test follows a command through preset seeding, the save rules, a run on two
 * hosts, stored results, exports and a declined run. The second test feeds canned Windows JSON
 * through a ServicesReplayHost and checks parsing, ordering, the CSV report, the unaudited read
 * path and the gate on service and process changes. Later steps replace Answer, so every assertion
 * after a replacement sees the new reply.
 */
using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Services;

namespace Zenlavia.Tests.Services;

public sealed class CommandAndAdminTests
{
    [Fact]
    public async Task Command_centre_seeds_presets_guards_edits_and_runs_on_this_pc_and_ssh()
    {
        // The workspace is disposed asynchronously when the method ends, so every host, file and
        // store it creates lives only for this test.
        await using var t = new ServicesTestWorkspace();
        t.Commands.SeedPresets();
        // Seeding a second time must not duplicate anything: the library count still equals the
        // preset count afterwards.
        t.Commands.SeedPresets();
        Assert.Equal(Scripts.Presets.Count, t.Commands.Library().Count);
        // The search text differs in case from the preset's name and still matches exactly one
        // entry.
        var uptime = Assert.Single(t.Commands.Library("SYSTEM UPTIME"));
        // Presets are read-only: both saving and deleting one throw instead of changing the
        // library.
        Assert.Throws<InvalidOperationException>(() => t.Commands.Save(uptime));
        Assert.Throws<InvalidOperationException>(() => t.Commands.Delete(uptime));
        // The script "param(" leaves a bracket open and does not parse, so the save is rejected
        // with ArgumentException.
        Assert.Throws<ArgumentException>(() => t.Commands.Save(new SavedCommand { Name = "bad", ScriptPs = "param(" }));

        var hello = new SavedCommand { Name = "Hello", ScriptPs = "param([string]$Name = 'pc') \"hello $Name\"", ScriptSh = "echo hello-ssh",
            Danger = DangerLevel.Read };
        t.Commands.Save(hello);
        Assert.Equal(DangerLevel.Change, hello.Danger);         // a user command is never below Change
        var ssh = t.AddSshHost();

        // One command runs on this PC and the SSH host. The PowerShell text runs locally with Name
        // bound to "world", and the SSH host gets the ScriptSh text.
        var (outcome, run) = await t.Commands.RunAsync(hello, [ServicesTestWorkspace.ThisPc(), ssh],
            new Dictionary<string, object?> { ["Name"] = "world" });
        Assert.True(outcome.Executed, outcome.Message);
        // A user script on two hosts is disruptive, and the typed word is the verb.
        Assert.Equal((DangerLevel.Disruptive, "run"), (t.Asked[^1].Danger, t.Asked[^1].RequiredPhrase));
        var results = t.Commands.Results(run!.Id);
        // Ordering by HostName == "ssh1" sorts false first, so this PC's row leads and the SSH row
        // follows. A failed row would show its Error instead of its Output.
        Assert.Equal(["hello world", "hello-ssh"], results.OrderBy(r => r.HostName == "ssh1").Select(r => r.Ok ? r.Output.Trim() : r.Error));
        var stored = t.Ws.Repo.Get<CommandRun>(run.Id)!;
        // The stored run keeps its own totals: two successes and no failures.
        Assert.Equal((2, 0), (stored.SuccessCount, stored.FailCount));

        var asked = t.Asked.Count;
        var (_, presetRun) = await t.Commands.RunAsync(uptime, [ssh], new Dictionary<string, object?>());
        Assert.Equal(asked, t.Asked.Count);                    // a genuine read-only preset asks nothing
        Assert.Contains("load average", t.Commands.Results(presetRun!.Id).Single().Output);
        // History lists runs newest first, so the preset run comes before the earlier user run.
        Assert.Equal([presetRun.Id, run.Id], t.Commands.History().Select(r => r.Id));

        Assert.StartsWith("Host,Ok,DurationMs,Output,Error", CommandCentreService.Export(stored, results, "csv"));
        // The format name is matched without regard to case, because "JSON" is accepted. An
        // unknown format such as "xml" throws.
        Assert.Contains("\"CommandName\": \"Hello\"", CommandCentreService.Export(stored, results, "JSON"));
        Assert.Contains("===== ssh1 [OK]", CommandCentreService.Export(stored, results, "txt"));
        Assert.Throws<ArgumentException>(() => CommandCentreService.Export(stored, results, "xml"));

        t.Answer = _ => ConfirmationResponse.Declined;
        // When the user declines, the outcome reports Declined and no run record comes back.
        var (declined, none) = await t.Commands.RunAsync(hello, [ssh], new Dictionary<string, object?>());
        Assert.Equal((GateStatus.Declined, null), (declined.Status, none));
        // Deleting a user command succeeds, unlike deleting a preset, and the search then finds
        // nothing.
        t.Commands.Delete(hello);
        Assert.Empty(t.Commands.Library("hello"));
    }

    // Output as Scripts.cs emits it through PsJson, captured on a Windows host.
    private const string SysInfo = """
        [{"ComputerName":"WIN1","Domain":"corp.test","OsName":"Microsoft Windows 11 Pro","OsBuild":"22631","InstallDate":"2024-01-02T03:04:05.0000000Z",
          "LastBoot":"2025-05-01T08:00:00.0000000Z","UptimeSeconds":90061,"TotalMemoryBytes":17179869184,"FreeMemoryBytes":8589934592,
          "Processors":[{"Name":"Intel(R) Core(TM) i7","Cores":8,"LogicalProcessors":16,"MaxClockMHz":2900,"LoadPercent":null}],
          "MemoryModules":[{"Slot":"DIMM1","CapacityBytes":17179869184,"SpeedMHz":3200,"Manufacturer":"Samsung"}],"Disks":[],
          "Volumes":[{"Drive":"C:","Label":"OS","FileSystem":"NTFS","SizeBytes":511000000000,"FreeBytes":123000000000}],
          "Adapters":[{"Description":"Intel Ethernet","Mac":"AA:BB:CC:DD:EE:FF","IpAddresses":["10.0.0.5","fe80::1"],"Gateways":["10.0.0.1"],"DnsServers":[],"Dhcp":true}]}]
        """;
    /// <summary>
    /// The two services arrive as wuauserv then Spooler, and the test expects them back as Spooler
    /// then wuauserv. Spooler's dependency list keeps its original casing.
    /// </summary>
    private const string Services = """
        [{"Name":"wuauserv","DisplayName":"Windows Update","State":"Stopped","StartMode":"Manual","ProcessId":0,"DependsOn":["rpcss"],"Dependents":[]},
         {"Name":"Spooler","DisplayName":"print Spooler","State":"Running","StartMode":"Auto","ProcessId":2412,"DependsOn":["RPCSS","http"],"Dependents":["Fax"]}]
        """;
    /// <summary>
    /// The second process has null start time, path, company and parent, so nullable fields must
    /// parse.
    /// </summary>
    private const string Processes = """
        [{"Id":4120,"Name":"explorer","CpuPercent":1.5,"WorkingSetBytes":104857600,"PrivateBytes":52428800,"Threads":60,"Handles":2500,
          "StartTime":"2025-05-01T08:01:00.0000000Z","Path":"C:\\Windows\\explorer.exe","Company":"Microsoft Corporation","SessionId":1,"ParentId":900},
         {"Id":5000,"Name":"backup","CpuPercent":12.0,"WorkingSetBytes":20971520,"PrivateBytes":10485760,"Threads":8,"Handles":200,
          "StartTime":null,"Path":null,"Company":null,"SessionId":0,"ParentId":null}]
        """;

    [Fact]
    public async Task Host_admin_reads_windows_json_and_guards_changes()
    {
        await using var t = new ServicesTestWorkspace();
        var win = new ManagedHost { Name = "win1", Address = "10.9.9.9", Protocol = HostProtocol.Windows };
        t.Library.Save(win);
        // Each key is a script id that the admin service runs. power.sessions answers with a
        // failed result so error reporting can be checked.
        var replay = new ServicesReplayHost(new()
        {
            ["sys.info"] = ServicesReplayHost.Json(SysInfo), ["sys.apps"] = ServicesReplayHost.Json("""[{"Name":"7-Zip 23.01","Version":"23.01","Publisher":null,"InstallDate":"20240102"}]"""),
            ["svc.list"] = ServicesReplayHost.Json(Services), ["proc.list"] = ServicesReplayHost.Json(Processes),
            ["power.sessions"] = RemoteResult.Fail("quser: Access is denied.\nmore", TimeSpan.Zero),
            ["svc.stop"] = ServicesReplayHost.Json("""[{"Name":"Spooler","Status":"Stopped"}]"""),
            ["proc.stop"] = ServicesReplayHost.Json("""[{"Id":5000,"Stopped":true}]"""),
        });
        // Windows hosts resolve to the replay, so each admin call receives the canned result for
        // its script id. Hosts of any other protocol get null.
        t.Ws.HostOverride = h => h.Protocol == HostProtocol.Windows ? replay : null!;

        var info = await t.Admin.GetSystemInfoAsync(win);
        // UptimeSeconds 90061 becomes a TimeSpan of 1 day, 1 hour, 1 minute and 1 second.
        Assert.Equal(("WIN1", TimeSpan.FromSeconds(90061), 8), (info.ComputerName, info.Uptime, info.Processors[0].Cores));
        Assert.Equal(["10.0.0.5", "fe80::1"], info.Adapters[0].IpAddresses);
        Assert.Equal(123000000000, info.Volumes[0].FreeBytes);
        Assert.Equal("7-Zip 23.01", Assert.Single(await t.Admin.GetInstalledAppsAsync(win)).Name);
        var services = await t.Admin.ListServicesAsync(win);
        Assert.Equal(["Spooler", "wuauserv"], services.Select(s => s.Name));
        Assert.Equal([true, false], services.Select(s => s.IsRunning));
        Assert.Equal(["RPCSS", "http"], services[0].DependsOn);
        var procs = await t.Admin.ListProcessesAsync(win);
        // Processes come back as 5000 then 4120, the reverse of their input order.
        Assert.Equal([5000, 4120], procs.Select(p => p.Id));
        // WorkingSetMb is bytes divided by 1,048,576: 104,857,600 / 1,048,576 = 100. PrivateBytes
        // of 52,428,800 gives the 50 seen in the CSV.
        Assert.Equal(100, procs[1].WorkingSetMb);
        var csv = Csv.Read(HostAdminService.ProcessReportCsv(win, procs));
        Assert.Equal(["Host", "Id", "Name", "CpuPercent", "WorkingSetMB", "PrivateMB", "Threads", "Handles", "StartTime", "Path", "Company"], csv[0]);
        // Row 0 is the header and row 1 the backup process, so explorer sits in row 2. Only its
        // first eight columns are checked.
        Assert.Equal(["win1", "4120", "explorer", "1.5", "100", "50", "60", "2500"], csv[2][..8]);
        // A failed remote result surfaces as a RemoteOperationException whose message begins with
        // the host's error text.
        var denied = await Assert.ThrowsAsync<RemoteOperationException>(() => t.Admin.ListSessionsAsync(win));
        Assert.StartsWith("quser: Access is denied.", denied.Message);
        // Reads are quiet: nothing in the audit.
        Assert.Empty(t.Audit());

        // Stopping a service asks at Disruptive level with the typed word "stop". The service name
        // reaches the run as its Name parameter.
        var stop = await t.Admin.ControlServiceAsync(win, "Spooler", "Stop");
        Assert.True(stop.Executed);
        Assert.Equal((DangerLevel.Disruptive, "stop"), (t.Asked[^1].Danger, t.Asked[^1].RequiredPhrase));
        Assert.Equal("Spooler", replay.Runs[^1].Parameters!["Name"]);
        // Confirming with the wrong phrase counts as Refused, not as consent.
        t.Answer = r => new(true, "wrong");
        Assert.Equal(GateStatus.Refused, (await t.Admin.StopProcessAsync(win, 5000, "backup")).Status);
        Assert.Equal("end", t.Asked[^1].RequiredPhrase);
        // A refused change never reaches the host: no proc.stop run was recorded.
        Assert.DoesNotContain(replay.Runs, r => r.ScriptId == "proc.stop");
        Assert.Contains(t.Audit(), a => a.Action == "svc.stop" && a.Result == "OK");
        await Assert.ThrowsAsync<ArgumentException>(() => t.Admin.ControlServiceAsync(win, "Spooler", "restart"));

        var ssh = new ManagedHost { Name = "lin", Address = "127.0.0.1", Protocol = HostProtocol.Ssh };
        // Listing processes on an SSH host is refused with a message naming Windows hosts.
        var notWin = await Assert.ThrowsAsync<RemoteOperationException>(() => t.Admin.ListProcessesAsync(ssh));
        Assert.Contains("available for Windows hosts", notWin.Message);
    }
}
