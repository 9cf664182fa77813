/*
 * Tests CustomerService against a real workspace from ServicesTestWorkspace: saving and listing
 * customers, technician links, the per-customer overview and MSP dashboard, technician activity
 * reports, notes and documents, onboarding templates, HTML and CSV reports, confirmed erase, and
 * encrypted export and import. Rows the service does not create itself are inserted directly with
 * Add, and times are built relative to now with Ago. Confirmation prompts go through the
 * workspace, whose Asked list and Answer hook the erase and export tests read and set.
 */
using Zenlavia.Core;
using Zenlavia.Services;
using Zenlavia.Tests.Services;

namespace Zenlavia.Tests.Customers;

public sealed class CustomerServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Each test gets a fresh workspace, released in DisposeAsync.
    /// </summary>
    private readonly ServicesTestWorkspace _t = new();
    private readonly CustomerService _s;

    public CustomerServiceTests() => _s = new CustomerService(_t.Ws);

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await _t.DisposeAsync();

    /// <summary>
    /// Inserts straight through the repository, bypassing the service, and returns the entity so
    /// later rows can point at its Id.
    /// </summary>
    private T Add<T>(T e) where T : class, IEntity { _t.Ws.Repo.Insert(e); return e; }
    /// <summary>
    /// Unix milliseconds for the moment the given number of days before now.
    /// </summary>
    private static long Ago(double days) => Time.Now().AddDays(-days).ToUnixTimeMilliseconds();

    /// <summary>
    /// Saves through the service, so the customer gets its Id as a real caller's would.
    /// </summary>
    private Customer NewCustomer(string name) { var c = new Customer { Name = name }; _s.Save(c); return c; }

    [Fact]
    public void Save_lists_by_name_and_assign_links_a_technician_once()
    {
        var b = NewCustomer("Beta");
        NewCustomer("Alpha");
        b.Code = "B1";
        // Saving an existing customer returns its same Id and updates the stored code.
        Assert.Equal(b.Id, _s.Save(b));
        Assert.Equal(["Alpha", "Beta"], _s.Customers().Select(c => c.Name));
        Assert.Equal("B1", _s.Customers()[1].Code);

        var tech = Add(new Technician { Name = "amy" });
        // Assigning the same technician twice still leaves a single link.
        _s.Assign(b.Id, tech.Id);
        _s.Assign(b.Id, tech.Id);
        Assert.Equal(["amy"], _s.AssignedTechnicians(b.Id).Select(t => t.Name));
        _s.Unassign(b.Id, tech.Id);
        Assert.Empty(_s.AssignedTechnicians(b.Id));
    }

    [Fact]
    public void Overview_counts_only_the_customers_rows_in_the_last_30_days()
    {
        var c = NewCustomer("Acme");
        var other = NewCustomer("Other");
        // The other customer's host, the second device (offline), the read notification and the
        // disabled monitor are the rows that must be left out of the counts below.
        var h = Add(new ManagedHost { Name = "srv", Address = "10.0.0.1", CustomerId = c.Id });
        Add(new ManagedHost { Name = "x", Address = "10.0.0.2", CustomerId = other.Id });
        Add(new Device { CustomerId = c.Id, Online = true });
        Add(new Device { CustomerId = c.Id });
        Add(new AppNotification { CustomerId = c.Id, Title = "n1" });
        Add(new AppNotification { CustomerId = c.Id, Title = "n2", Read = true });
        Add(new MonitorDefinition { HostId = h.Id, CustomerId = c.Id, LastState = 1 });
        Add(new MonitorDefinition { HostId = h.Id, LastState = 0 });                          // counted through its host
        Add(new MonitorDefinition { HostId = h.Id, CustomerId = c.Id, LastState = 0, Enabled = false });
        Add(new SessionRecord { CustomerId = c.Id, StartMs = Ago(1), EndMs = Ago(1) + 600_000 });
        // Only the 10-minute session from one day ago counts: the 40-day-old one is outside the
        // window and the third belongs to Other.
        Add(new SessionRecord { CustomerId = c.Id, StartMs = Ago(40), EndMs = Ago(40) + 600_000 });
        Add(new SessionRecord { CustomerId = other.Id, StartMs = Ago(1), EndMs = Ago(1) + 600_000 });
        // Links the workspace's own technician, which appears under the name "tester".
        _s.Assign(c.Id, _t.Id!.Value);

        var o = _s.Overview(c);
        Assert.Equal((1, 2, 1, 1, 1, 1, 1, TimeSpan.FromMinutes(10)),
            (o.Hosts, o.Devices, o.OnlineDevices, o.OpenNotifications, o.MonitorsUp, o.MonitorsDown, o.SessionsLast30Days, o.SupportTimeLast30Days));
        Assert.Equal(["tester"], o.Technicians);
        // The dashboard lists every customer, ordered by name.
        Assert.Equal(["Acme", "Other"], _s.MspDashboard().Select(x => x.Customer.Name));
    }

    [Fact]
    public void Technician_report_counts_activity_in_range_for_the_customer()
    {
        var c = NewCustomer("Acme");
        var other = NewCustomer("Other");
        var bob = Add(new Technician { Name = "bob" });
        var h = Add(new ManagedHost { Name = "srv", Address = "10.0.0.1", CustomerId = c.Id });
        var me = _t.Id!.Value;
        // Two sessions in range of 1 and 2 minutes give tester 2 sessions and 3 minutes.
        Add(new SessionRecord { CustomerId = c.Id, TechnicianId = me, StartMs = Ago(2), EndMs = Ago(2) + 60_000 });
        Add(new SessionRecord { CustomerId = c.Id, TechnicianId = me, StartMs = Ago(3), EndMs = Ago(3) + 120_000 });
        Add(new SessionRecord { CustomerId = c.Id, TechnicianId = me, StartMs = Ago(20) });            // before the range
        Add(new SessionRecord { CustomerId = other.Id, TechnicianId = bob.Id, StartMs = Ago(2) });      // other customer
        // This run counts for Acme because one of its results touched Acme's host; the second run
        // touched no host and only counts when no customer filter is given, which brings bob to 2
        // commands.
        var run = Add(new CommandRun { TechnicianId = bob.Id, StartMs = Ago(1) });
        Add(new CommandResult { RunId = run.Id, HostId = h.Id });
        Add(new CommandRun { TechnicianId = bob.Id, StartMs = Ago(1) });                                // touched no host of c
        Add(new PowerOperation { CustomerId = c.Id, TechnicianId = bob.Id, RequestedMs = Ago(1) });

        var r = _s.TechnicianReport(Time.Now().AddDays(-10), Time.Now(), c.Id);
        // Bob has no sessions for Acme but one command and one power operation; the 20-day-old
        // session and the session for Other are excluded.
        Assert.Equal([new TechnicianActivity("bob", 0, TimeSpan.Zero, 1, 1), new TechnicianActivity("tester", 2, TimeSpan.FromMinutes(3), 0, 0)], r);
        Assert.Equal(2, _s.TechnicianReport(Time.Now().AddDays(-10), Time.Now(), null).Single(a => a.Technician == "bob").Commands);
    }

    [Fact]
    public void Notes_and_documents_keep_host_technician_and_a_copied_attachment()
    {
        var c = NewCustomer("Acme");
        var h = Add(new ManagedHost { Name = "srv", Address = "10.0.0.1", CustomerId = c.Id });
        // The note records the host passed in and the current technician.
        _s.AddNote(c.Id, "Visit", "Replaced disk", h.Id);
        var n = Assert.Single(_s.Notes(c.Id));
        Assert.Equal((h.Id, _t.Id, "Visit"), (n.HostId, n.TechnicianId, n.Title));

        var src = Path.Combine(_t.Dir, "manual.pdf");
        File.WriteAllText(src, "PDF");
        // The attachment is copied under the workspace root, so deleting the source file
        // afterwards leaves the document readable.
        var id = _s.SaveDocument(new CustomerDocument { CustomerId = c.Id, Title = "Manual" }, src);
        File.Delete(src);
        var d = Assert.Single(_s.Documents(c.Id));
        Assert.Equal(id, d.Id);
        Assert.StartsWith(_t.Ws.Paths.Root, d.AttachmentPath);
        Assert.Equal("PDF", File.ReadAllText(d.AttachmentPath));
    }

    [Fact]
    public void Template_saves_by_name_and_applies_only_what_is_missing()
    {
        var c = NewCustomer("Acme");
        _s.SaveTemplate("Std", new OnboardingSpec { Sites = ["HQ"] });
        // Saving under the same name replaces the first template, leaving a single one.
        _s.SaveTemplate("Std", new OnboardingSpec
        {
            Sites = ["HQ", "Branch"], Groups = ["Servers"], Folders = ["Clients"], Notes = "Check backups",
            Commands = [new SavedCommand { Name = "Disk", ScriptSh = "df -h" }],
        });
        var t = Assert.Single(_s.Templates());
        // An existing "hq" site lets the test check that applying the template does not add "HQ"
        // again.
        _t.Ws.Repo.Insert(new Site { CustomerId = c.Id, Name = "hq" });

        // Applying twice adds only what is missing: "Branch" once, "Servers" once and a single
        // saved command.
        _s.ApplyTemplate(c.Id, t);
        _s.ApplyTemplate(c.Id, t);

        Assert.Equal(["Branch", "hq"], _s.Sites(c.Id).Select(s => s.Name));
        Assert.Equal(["Servers"], _s.Groups(c.Id).Select(g => g.Name));
        Assert.Single(_t.Ws.Repo.Where<SavedCommand>("WHERE customer_id=@id", new { id = c.Id }));
        // Every note written carries the template notes with the folder list appended as "Folders:
        // Clients".
        Assert.All(_s.Notes(c.Id), n => Assert.Equal("Check backups\n\nFolders: Clients", n.Body));
    }

    [Fact]
    public void Reports_list_the_customers_hosts_and_escape_html()
    {
        var c = NewCustomer("Acme");
        var site = Add(new Site { CustomerId = c.Id, Name = "HQ" });
        // The host name contains angle brackets to check HTML escaping; the second host has no
        // customer and must not appear.
        Add(new ManagedHost { Name = "srv<1>", Address = "10.0.0.1", CustomerId = c.Id, SiteId = site.Id });
        Add(new ManagedHost { Name = "foreign", Address = "10.0.0.9" });

        var html = _s.InfrastructureReportHtml(c);
        Assert.Contains("srv&lt;1&gt;", html);
        Assert.DoesNotContain("foreign", html);
        // The CSV row keeps the name unescaped and includes the site name.
        Assert.Contains("Host,srv<1>,10.0.0.1,HQ,", _s.InfrastructureReportCsv(c));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Erase_asks_for_the_phrase_and_removes_rows_and_files_but_keeps_the_audit(bool typePhrase)
    {
        var c = NewCustomer("Acme");
        var keep = NewCustomer("Keep");
        var h = Add(new ManagedHost { Name = "srv", Address = "10.0.0.1", CustomerId = c.Id });
        Add(new ManagedHost { Name = "kept", Address = "10.0.0.2", CustomerId = keep.Id });
        Add(new Site { CustomerId = c.Id, Name = "HQ" });
        Add(new HostGroup { CustomerId = c.Id, Name = "G" });
        _s.AddNote(c.Id, "n", "b");
        var src = Path.Combine(_t.Dir, "a.txt");
        File.WriteAllText(src, "x");
        _s.SaveDocument(new CustomerDocument { CustomerId = c.Id, Title = "D" }, src);
        var recDir = Directory.CreateDirectory(Path.Combine(_t.Ws.Paths.Recordings, c.Id.ToString())).FullName;
        File.WriteAllText(Path.Combine(recDir, "r.mp4"), "v");
        Add(new RecordingRecord { CustomerId = c.Id, Path = Path.Combine(recDir, "r.mp4") });
        _t.Ws.Vault.Store(new CredentialRecord { CustomerId = c.Id, Name = "adm" }, "pw");
        Add(new MonitorDefinition { HostId = h.Id, CustomerId = c.Id });
        Add(new Device { CustomerId = c.Id });
        _s.Assign(c.Id, _t.Id!.Value);
        var doc = _s.Documents(c.Id)[0].AttachmentPath;
        // Without this the workspace's default answer is used, which the Executed assertion shows
        // is accepted; answering "yes" types the wrong phrase.
        if (!typePhrase) _t.Answer = _ => new(true, "yes");

        var o = await _s.EraseAsync(c);

        var asked = Assert.Single(_t.Asked);
        // Erase asks exactly once, at Disruptive danger, with the phrase "erase".
        Assert.Equal((DangerLevel.Disruptive, "erase"), (asked.Danger, asked.RequiredPhrase));
        Assert.Equal(typePhrase, o.Executed);
        Assert.Equal(typePhrase ? 0 : 1, _t.Ws.Repo.Scalar<long>("SELECT count(*) FROM hosts WHERE customer_id=@id", new { id = c.Id }));
        long Rows(string table) => _t.Ws.Repo.Scalar<long>($"SELECT count(*) FROM {table} WHERE customer_id=@id", new { id = c.Id });
        // Every listed table is emptied for the customer when the phrase is typed and left
        // untouched when it is not.
        Assert.All(new[] { "sites", "host_groups", "notes", "documents", "recordings", "credentials", "monitors", "devices", "customer_technicians" },
            table => Assert.Equal(typePhrase ? 0 : 1, Rows(table)));
        // The copied document and the recordings folder are deleted only on a confirmed erase.
        Assert.Equal(!typePhrase, File.Exists(doc) && Directory.Exists(recDir));
        Assert.Equal(typePhrase ? new[] { "Keep" } : new[] { "Acme", "Keep" }, _s.Customers().Select(x => x.Name));
        // The erase attempt is audited in both cases, and the audit chain still verifies after
        // rows are removed.
        Assert.Contains(_t.Audit(), a => a.Action == "customer.erase" && a.CustomerId == c.Id);
        Assert.True(_t.Ws.Audit.Verify().Ok);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Export_then_import_round_trips_a_customer(bool withCredentials)
    {
        var c = NewCustomer("Acme");
        c.Code = "AC";
        _s.Save(c);
        var site = Add(new Site { CustomerId = c.Id, Name = "HQ" });
        var group = Add(new HostGroup { CustomerId = c.Id, SiteId = site.Id, Name = "Servers" });
        var cred = _t.Ws.Vault.Store(new CredentialRecord { CustomerId = c.Id, Name = "adm", UserName = "admin" }, "s3cret");
        // The host points at site, group and credential, so the import can be checked for
        // remapping every link to its new rows.
        var h = Add(new ManagedHost { Name = "srv", Address = "10.0.0.1", CustomerId = c.Id, SiteId = site.Id, GroupId = group.Id, CredentialId = cred });
        _s.AddNote(c.Id, "n", "body", h.Id);
        var src = Path.Combine(_t.Dir, "a.txt");
        File.WriteAllText(src, "attached");
        _s.SaveDocument(new CustomerDocument { CustomerId = c.Id, Title = "D" }, src);
        var file = Path.Combine(_t.Dir, "acme.ardcx");

        Assert.True((await _s.ExportAsync(c, file, "correct horse battery", withCredentials)).Executed);
        // The host name does not appear in plain text in the exported file.
        Assert.DoesNotContain("srv", File.ReadAllText(file));
        // Only an export that includes credentials asks for confirmation.
        Assert.Equal(withCredentials ? 1 : 0, _t.Asked.Count);
        // A wrong passphrase makes the import throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => _s.Import(file, "wrong passphrase"));
        var id = _s.Import(file, "correct horse battery");

        // Import creates a new customer rather than reusing the old id.
        Assert.NotEqual(c.Id, id);
        Assert.Equal("AC", _t.Ws.Repo.Get<Customer>(id)!.Code);
        var site2 = Assert.Single(_s.Sites(id));
        var group2 = Assert.Single(_s.Groups(id));
        var h2 = Assert.Single(_t.Ws.Repo.Where<ManagedHost>("WHERE customer_id=@id", new { id }));
        // The imported host's site and group, and the group's site, all point at the new rows, not
        // the exported ids.
        Assert.Equal((site2.Id, group2.Id, site2.Id), (h2.SiteId, h2.GroupId, group2.SiteId));
        Assert.Equal(h2.Id, Assert.Single(_s.Notes(id)).HostId);
        Assert.Equal("attached", File.ReadAllText(Assert.Single(_s.Documents(id)).AttachmentPath));
        // With credentials the vault entry is restored under the new customer; without them the
        // host has no credential and the vault holds none for it.
        if (withCredentials)
        {
            using var secret = _t.Ws.Vault.Fetch(h2.CredentialId!.Value)!;
            Assert.Equal(("admin", "s3cret"), (secret.UserName, secret.RevealForApi()));
        }
        else
        {
            Assert.Null(h2.CredentialId);
            Assert.Empty(_t.Ws.Vault.List(id));
        }
    }
}
