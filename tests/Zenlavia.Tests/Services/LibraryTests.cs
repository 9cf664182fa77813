/*
 * Tests for the connection library and the dashboard, each run against a fresh
 * ServicesTestWorkspace, whose confirmation gate answers as told and records each request. The
 * first test saves hosts, searches them by phrase, by words and by customer, and deletes one only
 * after the gate is answered with the typed phrase. The second imports hosts from .rdp files, CSV
 * text and a Parallels XML export, and counts what each import took or skipped. The third opens
 * and ends sessions, then checks that the dashboard counts hosts, sessions, unread alerts and down
 * monitors from the same store.
 */
using Zenlavia.Core;
using Zenlavia.Services;

namespace Zenlavia.Tests.Services;

public sealed class LibraryTests
{
    [Fact]
    public async Task Library_saves_searches_and_deletes_only_through_the_gate()
    {
        // Disposing the workspace stops its services and deletes its temporary data folder, so no
        // test sees another's hosts.
        await using var t = new ServicesTestWorkspace();
        var cust = t.Ws.Repo.Insert(new Customer { Name = "Acme" });
        // The host has no Name and its Address is padded with spaces, which sets up the fallback
        // asserted below.
        var web = new ManagedHost { Address = " 10.0.0.5 ", Tags = "web prod", CustomerId = cust, Favourite = true };
        // Save changes the object passed in, which is why web.Name can be read back afterwards.
        t.Library.Save(web);
        t.Library.Save(new ManagedHost { Name = "webserver 12", Address = "10.0.0.6" });
        t.Library.Save(new ManagedHost { Name = "db 1", Address = "10.0.0.7", Tags = "sql" });

        Assert.Equal("10.0.0.5", web.Name);                     // blank name falls back to the trimmed address
        // The expected order matches sorting by name, but the favourite host also comes first, so
        // this line alone cannot tell the two orders apart.
        Assert.Equal(["10.0.0.5", "db 1", "webserver 12"], t.Library.All().Select(h => h.Host.Name));
        // The customer's name is looked up from CustomerId, which holds the id that Insert
        // returned.
        Assert.Equal("Acme", t.Library.All()[0].CustomerName);
        // A whole-phrase hit replaces word matching; otherwise every word must occur somewhere.
        Assert.Equal(["webserver 12"], t.Library.Search("WEBSERVER   12").Select(h => h.Host.Name));
        // "10.0.0 web" is not a whole phrase of any host, so each word must match: "10.0.0" is in
        // all three addresses, "web" is in the first host's tags and the second host's name, and
        // "db 1" has no "web". Order() is there because the result order is not part of this rule.
        Assert.Equal(["10.0.0.5", "webserver 12"], t.Library.Search("10.0.0 web").Select(h => h.Host.Name).Order());
        // An empty query with a customer id returns every host of that customer and no other.
        Assert.Equal(["10.0.0.5"], t.Library.Search("", cust).Select(h => h.Host.Name));

        // A declined answer leaves all three hosts in place, as the count below shows.
        t.Answer = _ => ConfirmationResponse.Declined;
        Assert.Equal(GateStatus.Declined, (await t.Library.DeleteAsync(web)).Status);
        Assert.Equal(3, t.Library.All().Count);
        t.Answer = r => new(true, r.RequiredPhrase ?? "");
        Assert.True((await t.Library.DeleteAsync(web)).Executed);
        // Asked[^1] is the request from the accepted delete, which wanted the Disruptive level and
        // the typed word "confirm".
        Assert.Equal((DangerLevel.Disruptive, "confirm"), (t.Asked[^1].Danger, t.Asked[^1].RequiredPhrase));
        Assert.Equal(2, t.Library.All().Count);
    }

    [Fact]
    public async Task Imports_read_rdp_files_csv_and_parallels_exports()
    {
        await using var t = new ServicesTestWorkspace();
        // The host's name comes from the file name, which the case-insensitive search for "front
        // desk" finds.
        var good = Path.Combine(t.Dir, "Front desk.rdp");
        File.WriteAllText(good, "\uFEFFfull address:s:10.1.2.3:3390\r\nscreen mode id:i:2\r\nuse multimon:i:1\r\ndesktopwidth:i:1920\r\n" +
                                "drivestoredirect:s:*\r\ngatewayhostname:s:gw.example.test\r\nusername:s:CORP\\bob\r\n");
        var bad = Path.Combine(t.Dir, "broken.rdp");
        // This file has no full address line, so it is counted as skipped, not imported.
        File.WriteAllText(bad, "desktopwidth:i:800\r\n");
        var r = t.Library.ImportRdpFiles([good, bad], null);
        Assert.Equal((1, 1), (r.Imported, r.Skipped));
        var h = t.Library.Search("front desk").Single().Host;
        var s = ConnectionLibrary.Settings(h);
        // The username in the file is kept only as a note, not stored as a credential, while
        // Settings splits "CORP\bob" into domain and user.
        Assert.Equal(("10.1.2.3", 3390, "User in .rdp file: CORP\\bob"), (h.Address, h.RdpPort, h.Notes));
        // SmartSizing is false because the file does not set it.
        Assert.True(s.FullScreen && s.MultiMonitor && s.RedirectDrives && !s.SmartSizing);
        Assert.Equal((1920, "gw.example.test", "bob", "CORP"), (s.Width, s.Gateway, s.UserName, s.Domain));

        // The header is matched case-insensitively ("ADDRESS"). The second row has no name and an
        // empty protocol and port. The third row has no address and is skipped.
        r = t.Library.ImportCsv("Name,ADDRESS,Customer,Protocol,Port\r\nlinux1,10.2.0.1,Beta,ssh,2222\r\n,10.2.0.2,beta,,\r\nno address,,,,\r\n");
        Assert.Equal((2, 1), (r.Imported, r.Skipped));
        // Both imported hosts are found by their customer name, and "beta" matched the existing
        // "Beta", so only one customer exists.
        var beta = t.Library.Search("beta");
        Assert.Single(t.Ws.Repo.All<Customer>());
        // An empty protocol gives Windows and empty ports keep 22 and 3389, while the ssh row's
        // 2222 sets only SshPort.
        Assert.Equal([(HostProtocol.Windows, 22, 3389), (HostProtocol.Ssh, 2222, 3389)],
            beta.Select(v => (v.Host.Protocol, v.Host.SshPort, v.Host.RdpPort)).OrderBy(x => x.Protocol));
        // Text with no Address column imports nothing.
        Assert.Equal(0, t.Library.ImportCsv("Name\r\nx\r\n").Imported);

        var xml = Path.Combine(t.Dir, "export.2xc");
        // Three farms: one with a saved password, one without, and one with no server, which is
        // not imported (hence 2).
        File.WriteAllText(xml, """
            <TuxSettings><Farms>
              <Farm><Alias>Head office</Alias><Server>ras.example.test</Server><ServerPort>444</ServerPort>
                <UserName>CORP\alice</UserName><Password>xx</Password><ColorDepth>3</ColorDepth></Farm>
              <Farm><Server>ras3.example.test</Server><UserName>carol</UserName></Farm>
              <Farm><Alias>no server</Alias></Farm>
            </Farms></TuxSettings>
            """);
        var asked = new List<string>();
        // The callback is asked for each farm that had a saved password, and the string it returns
        // is stored as that host's password.
        r = t.Library.ImportParallels(xml, null, f => { asked.Add(f.Alias); return "S3cret!"; });
        Assert.Equal(2, r.Imported);
        Assert.Equal(["Head office"], asked);                 // only a farm that had a saved password is asked about
        Assert.Contains("ras3.example.test: no password stored; you will be asked when connecting.", r.Messages);
        var office = t.Library.Search("head office").Single().Host;
        // The farm's "CORP\alice" becomes a vault credential split into user and domain, holding
        // the password from the callback.
        using (var secret = t.Ws.Vault.Fetch(office.CredentialId!.Value)!)
            Assert.Equal(("alice", "CORP", "S3cret!"), (secret.UserName, secret.Domain, secret.RevealForApi()));
        // ServerPort 444 becomes the RDP port, and the stored ColorDepth 3 comes back from
        // Settings as 24.
        Assert.Equal((444, 24), (office.RdpPort, ConnectionLibrary.Settings(office).ColorDepth));
        // An XML file whose root is not the expected settings element is rejected with a
        // FormatException.
        Assert.Throws<FormatException>(() => { File.WriteAllText(xml, "<Other/>"); t.Library.ImportParallels(xml, null); });
    }

    [Fact]
    public async Task Session_log_and_dashboard_reflect_connections_alerts_and_monitors()
    {
        await using var t = new ServicesTestWorkspace();
        var cust = t.Ws.Repo.Insert(new Customer { Name = "Acme" });
        var h = new ManagedHost { Name = "pc1", Address = "10.0.0.9", CustomerId = cust };
        t.Library.Save(h);
        t.Library.Save(new ManagedHost { Name = "fav", Address = "10.0.0.10", Favourite = true });
        t.Library.Save(new ManagedHost { Name = "idle", Address = "10.0.0.11" });
        var done = t.Library.StartSession(h);
        t.Library.EndSession(done, "Disconnected");
        // The short delay gives the open session a later start, so the history, newest first,
        // lists it before the ended one.
        await Task.Delay(5);
        // This PC has Id 0 and no customer, so its session shows in the full history but not in
        // the customer's history.
        var open = t.Library.StartSession(ServicesTestWorkspace.ThisPc(), "ssh");
        Assert.Equal([open.Id, done.Id], t.Library.SessionHistory().Select(s => s.Id));
        Assert.Equal([done.Id], t.Library.SessionHistory(cust).Select(s => s.Id));
        Assert.Equal("Disconnected", t.Ws.Repo.Get<SessionRecord>(done.Id)!.Outcome);

        t.Notify(new AppNotification { Title = "disk low", Severity = Severity.Warning });
        // A notification already marked read must not count as an unread alert.
        t.Ws.Repo.Insert(new AppNotification { Title = "seen", Read = true });
        // Of these three monitors, one enabled and one disabled at state 0 and one at state -1,
        // exactly one is counted as down below.
        t.Ws.Repo.Insert(new MonitorDefinition { HostId = h.Id, LastState = 0 });
        t.Ws.Repo.Insert(new MonitorDefinition { HostId = h.Id, LastState = 0, Enabled = false });
        t.Ws.Repo.Insert(new MonitorDefinition { HostId = h.Id, LastState = -1 });

        var d = new DashboardService(t.Ws.Repo).Load();
        // OpenSessions is 1 because only the This PC session was never ended, while both sessions
        // count toward SessionsToday.
        Assert.Equal((3, 1, 1, 2, 1, 1), (d.Hosts, d.Customers, d.OpenSessions, d.SessionsToday, d.UnreadAlerts, d.MonitorsDown));
        // The quick hosts are the favourite and the host with a session; "idle" has neither.
        Assert.Equal(["fav", "pc1"], d.QuickHosts.Select(q => q.Name));
        // The open session is listed first, since it is the newer one.
        Assert.Equal([true, false], d.RecentSessions.Select(s => s.Open));
        // Only the unread warning shows as an alert.
        Assert.Equal("disk low", Assert.Single(d.Alerts).Title);
    }
}
