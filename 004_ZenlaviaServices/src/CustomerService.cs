using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenlavia.Core;

namespace Zenlavia.Services;

/// <summary>
/// Customers and everything kept per customer: sites, groups, technicians, notes, documents, onboarding templates,
/// the MSP overview figures, reports, erase and the passphrase-encrypted export.
/// </summary>
public sealed class CustomerService
{
    private readonly Workspace _ws;

    /// <summary>Marks an export file, so a foreign file is told apart from a wrong passphrase.</summary>
    private static readonly byte[] Magic = "ZLCX1"u8.ToArray();

    public CustomerService(Workspace ws) => _ws = ws;

    public List<Customer> Customers() => _ws.Repo.Where<Customer>("ORDER BY name");

    public long Save(Customer c) => _ws.Repo.Save(c);

    public List<Site> Sites(long customerId) =>
        _ws.Repo.Where<Site>("WHERE customer_id=@customerId ORDER BY name", new { customerId });

    public List<HostGroup> Groups(long customerId) =>
        _ws.Repo.Where<HostGroup>("WHERE customer_id=@customerId ORDER BY name", new { customerId });

    public List<Technician> Technicians() => _ws.Repo.Where<Technician>("ORDER BY name");

    public List<Technician> AssignedTechnicians(long customerId) => _ws.Repo.Where<Technician>(
        "WHERE id IN (SELECT technician_id FROM customer_technicians WHERE customer_id=@customerId) ORDER BY name",
        new { customerId });

    /// <summary>A second assignment of the same technician is ignored, so the link table holds no duplicates.</summary>
    public void Assign(long customerId, long technicianId)
    {
        if (_ws.Repo.Scalar<long>("SELECT count(*) FROM customer_technicians WHERE customer_id=@customerId AND technician_id=@technicianId",
                new { customerId, technicianId }) == 0)
            _ws.Repo.Insert(new CustomerTechnician { CustomerId = customerId, TechnicianId = technicianId });
    }

    public void Unassign(long customerId, long technicianId) => _ws.Repo.Execute(
        "DELETE FROM customer_technicians WHERE customer_id=@customerId AND technician_id=@technicianId", new { customerId, technicianId });

    // --- overview and reports ---------------------------------------------------

    /// <summary>
    /// A monitor counts for the customer through its own customer id or its host's, so one saved before the host
    /// moved to the customer is not missed.
    /// </summary>
    public CustomerOverview Overview(Customer c)
    {
        var p = new { c = c.Id, since = Time.Now().AddDays(-30).ToUnixTimeMilliseconds() };
        int Count(string sql) => (int)_ws.Repo.Scalar<long>(sql, p);
        const string monitors = "SELECT count(*) FROM monitors WHERE enabled=1 AND (customer_id=@c OR host_id IN (SELECT id FROM hosts WHERE customer_id=@c)) AND last_state=";
        return new CustomerOverview(c,
            Count("SELECT count(*) FROM hosts WHERE customer_id=@c"),
            Count("SELECT count(*) FROM devices WHERE customer_id=@c"),
            Count("SELECT count(*) FROM devices WHERE customer_id=@c AND online=1"),
            Count("SELECT count(*) FROM notifications WHERE customer_id=@c AND \"read\"=0"),
            Count(monitors + "1"),
            Count(monitors + "0"),
            Count("SELECT count(*) FROM sessions WHERE customer_id=@c AND start_ms>=@since"),
            // An open session counts as no time yet, as SessionRecord.DurationMs does.
            TimeSpan.FromMilliseconds(_ws.Repo.Scalar<long>(
                "SELECT coalesce(sum(coalesce(end_ms, start_ms) - start_ms), 0) FROM sessions WHERE customer_id=@c AND start_ms>=@since", p)),
            AssignedTechnicians(c.Id).Select(t => t.Name).ToList());
    }

    public List<CustomerOverview> MspDashboard() => Customers().Select(Overview).ToList();

    /// <summary>
    /// Activity in [from, to) per technician who has any. Command runs carry no customer, so for one customer a run
    /// counts when it touched one of the customer's hosts.
    /// </summary>
    public List<TechnicianActivity> TechnicianReport(DateTimeOffset from, DateTimeOffset to, long? customerId)
    {
        var p = new { f = from.ToUnixTimeMilliseconds(), t = to.ToUnixTimeMilliseconds(), c = customerId };
        var sessions = _ws.Repo.Where<SessionRecord>(
            "WHERE technician_id IS NOT NULL AND start_ms>=@f AND start_ms<@t AND (@c IS NULL OR customer_id=@c)", p);
        var runs = _ws.Repo.Where<CommandRun>("WHERE technician_id IS NOT NULL AND start_ms>=@f AND start_ms<@t AND (@c IS NULL OR EXISTS " +
            "(SELECT 1 FROM command_results r JOIN hosts h ON h.id=r.host_id WHERE r.run_id=command_runs.id AND h.customer_id=@c))", p);
        var power = _ws.Repo.Where<PowerOperation>(
            "WHERE technician_id IS NOT NULL AND requested_ms>=@f AND requested_ms<@t AND (@c IS NULL OR customer_id=@c)", p);
        var names = _ws.Repo.All<Technician>().ToDictionary(t => t.Id, t => t.Name);
        return sessions.Select(s => s.TechnicianId!.Value).Concat(runs.Select(r => r.TechnicianId!.Value))
            .Concat(power.Select(o => o.TechnicianId!.Value)).Distinct()
            .Select(id => new TechnicianActivity(names.TryGetValue(id, out var n) ? n : $"Technician {id}",
                sessions.Count(s => s.TechnicianId == id),
                TimeSpan.FromMilliseconds(sessions.Where(s => s.TechnicianId == id).Sum(s => s.DurationMs)),
                runs.Count(r => r.TechnicianId == id),
                power.Count(o => o.TechnicianId == id)))
            .OrderBy(a => a.Technician).ToList();
    }

    public string InfrastructureReportCsv(Customer c) =>
        Csv.Write(["Kind", "Name", "Address", "Site", "Group", "Detail"], Inventory(c));

    public string InfrastructureReportHtml(Customer c)
    {
        var sb = new StringBuilder();
        var title = "Infrastructure report: " + c.Name;
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(EventService.H(title)).Append("</title><style>")
          .Append("body{font-family:Segoe UI,sans-serif;margin:24px;color:#222}table{border-collapse:collapse;width:100%}")
          .Append("th,td{border:1px solid #ccc;padding:4px 8px;text-align:left;font-size:13px}th{background:#f0f0f0}</style></head><body>");
        sb.Append("<h1>").Append(EventService.H(title)).Append("</h1><p>Generated ").Append(DateTimeOffset.Now.ToString("u"))
          .Append(" by ZENLAVIA.</p><table><tr><th>Kind</th><th>Name</th><th>Address</th><th>Site</th><th>Group</th><th>Detail</th></tr>");
        foreach (var row in Inventory(c))
            sb.Append("<tr>").AppendJoin("", row.Select(v => "<td>" + EventService.H(v?.ToString()) + "</td>")).Append("</tr>");
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    /// <summary>One row per site, group, host and device, with names in place of ids; both reports print these.</summary>
    private List<object?[]> Inventory(Customer c)
    {
        var sites = Sites(c.Id);
        var groups = Groups(c.Id);
        string SiteName(long? id) => sites.FirstOrDefault(s => s.Id == id)?.Name ?? "";
        var rows = new List<object?[]>();
        rows.AddRange(sites.Select(s => new object?[] { "Site", s.Name, s.Address, s.Name, "", s.Network }));
        rows.AddRange(groups.Select(g => new object?[] { "Group", g.Name, "", SiteName(g.SiteId), g.Name, "" }));
        rows.AddRange(_ws.Repo.Where<ManagedHost>("WHERE customer_id=@id ORDER BY name", new { id = c.Id }).Select(h => new object?[]
            { "Host", h.ToString(), h.Address, SiteName(h.SiteId), groups.FirstOrDefault(g => g.Id == h.GroupId)?.Name ?? "", $"{h.Protocol} {h.Os}".Trim() }));
        rows.AddRange(_ws.Repo.Where<Device>("WHERE customer_id=@id ORDER BY ip", new { id = c.Id }).Select(d => new object?[]
            { "Device", d.Hostname, d.Ip, SiteName(d.SiteId), "", $"{d.Category} {d.OsGuess} {(d.Online ? "online" : "offline")}".Trim() }));
        return rows;
    }

    // --- notes, documents, templates -----------------------------------------------

    public List<Note> Notes(long customerId) =>
        _ws.Repo.Where<Note>("WHERE customer_id=@customerId ORDER BY created_ms DESC", new { customerId });

    public long AddNote(long customerId, string title, string body, long? hostId = null) => _ws.Repo.Insert(new Note
    {
        CustomerId = customerId, HostId = hostId, TechnicianId = _ws.Technician.Id, Title = title, Body = body,
    });

    public List<CustomerDocument> Documents(long customerId) =>
        _ws.Repo.Where<CustomerDocument>("WHERE customer_id=@customerId ORDER BY title", new { customerId });

    /// <summary>
    /// The attachment is copied into the data folder, so the document still opens after the original is moved, and
    /// erasing the customer can remove it with the folder.
    /// </summary>
    public long SaveDocument(CustomerDocument doc, string? attachPath)
    {
        if (attachPath is not null)
            doc.AttachmentPath = CopyAttachment(doc.CustomerId, Path.GetFileName(attachPath), File.ReadAllBytes(attachPath));
        doc.UpdatedMs = Time.NowMs;
        return _ws.Repo.Save(doc);
    }

    private string DocumentFolder(long customerId) =>
        Path.Combine(_ws.Paths.Root, "documents", customerId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>A random prefix keeps two attachments with the same name apart.</summary>
    private string CopyAttachment(long customerId, string name, byte[] content)
    {
        var dir = DocumentFolder(customerId);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N")[..8] + "-" + name);
        File.WriteAllBytes(path, content);
        return path;
    }

    public List<OnboardingTemplate> Templates() => _ws.Repo.Where<OnboardingTemplate>("ORDER BY name");

    /// <summary>Saving under an existing name replaces that template.</summary>
    public void SaveTemplate(string name, OnboardingSpec spec)
    {
        var t = _ws.Repo.Where<OnboardingTemplate>("WHERE name=@name", new { name }).FirstOrDefault() ?? new OnboardingTemplate { Name = name };
        t.Json = JsonSerializer.Serialize(spec);
        _ws.Repo.Save(t);
    }

    /// <summary>
    /// Creates the spec's sites, groups and commands the customer lacks (by name), so applying twice adds nothing.
    /// Folders have no table of their own (a folder is a text on each host), so they go into the onboarding note
    /// with the spec's notes.
    /// </summary>
    public void ApplyTemplate(long customerId, OnboardingTemplate template)
    {
        var spec = JsonSerializer.Deserialize<OnboardingSpec>(template.Json) ?? new OnboardingSpec();
        var sites = Sites(customerId).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in spec.Sites.Where(sites.Add))
            _ws.Repo.Insert(new Site { CustomerId = customerId, Name = name });
        var groups = Groups(customerId).Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in spec.Groups.Where(groups.Add))
            _ws.Repo.Insert(new HostGroup { CustomerId = customerId, Name = name });
        var commands = _ws.Repo.Where<SavedCommand>("WHERE customer_id=@customerId", new { customerId })
            .Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var cmd in spec.Commands.Where(x => commands.Add(x.Name)))
        {
            cmd.Id = 0;
            cmd.CustomerId = customerId;
            cmd.BuiltIn = false;
            _ws.Repo.Insert(cmd);
        }
        var body = spec.Notes + (spec.Folders.Count == 0 ? "" : "\n\nFolders: " + string.Join(", ", spec.Folders));
        if (body.Trim().Length > 0)
            AddNote(customerId, "Onboarding: " + template.Name, body.Trim());
    }

    // --- erase, export, import -----------------------------------------------------

    /// <summary>
    /// Removes the customer and every row and file kept for it; the audit log stays, as the chain must.
    /// Disruptive, so the user types the phrase and a production lock refuses it.
    /// </summary>
    public async Task<GateOutcome<bool>> EraseAsync(Customer c)
    {
        var hostIds = new List<long>();
        var outcome = await _ws.Gate.RunAsync(new ActionRequest("customer.erase", $"Erase customer {c.Name} and all its data",
            DangerLevel.Disruptive, [new ActionTarget(null, c.Name, c.Id)], null, "erase"), _ =>
        {
            var p = new { c = c.Id };
            hostIds.AddRange(_ws.Repo.Where<ManagedHost>("WHERE customer_id=@c", p).Select(h => h.Id));
            var files = Documents(c.Id).Select(d => d.AttachmentPath)
                .Concat(_ws.Repo.Where<RecordingRecord>("WHERE customer_id=@c", p).Select(r => r.Path)).Where(f => f.Length > 0).ToList();
            // Children first, while the subqueries can still find their parents.
            foreach (var sql in new[]
            {
                "DELETE FROM monitor_samples WHERE monitor_id IN (SELECT id FROM monitors WHERE customer_id=@c OR host_id IN (SELECT id FROM hosts WHERE customer_id=@c))",
                "DELETE FROM monitors WHERE customer_id=@c OR host_id IN (SELECT id FROM hosts WHERE customer_id=@c)",
                "DELETE FROM recording_markers WHERE recording_id IN (SELECT id FROM recordings WHERE customer_id=@c)",
                "DELETE FROM recordings WHERE customer_id=@c", "DELETE FROM documents WHERE customer_id=@c",
                "DELETE FROM notes WHERE customer_id=@c", "DELETE FROM devices WHERE customer_id=@c",
                "DELETE FROM hosts WHERE customer_id=@c", "DELETE FROM host_groups WHERE customer_id=@c",
                "DELETE FROM sites WHERE customer_id=@c", "DELETE FROM credentials WHERE customer_id=@c",
                "DELETE FROM customer_technicians WHERE customer_id=@c", "DELETE FROM customers WHERE id=@c",
            })
                _ws.Repo.Execute(sql, p);
            foreach (var f in files.Where(File.Exists)) File.Delete(f);
            foreach (var dir in new[] { DocumentFolder(c.Id), Path.Combine(_ws.Paths.Recordings, c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            return Task.FromResult(true);
        }).ConfigureAwait(false);
        foreach (var id in hostIds) await _ws.Hosts.InvalidateAsync(id).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>What an export file holds. Credentials carry their secret in clear, as the vault's key stays on this machine;
    /// the whole file is encrypted under the passphrase.</summary>
    private sealed record Bundle(Customer Customer, List<Site> Sites, List<HostGroup> Groups, List<ManagedHost> Hosts,
        List<Note> Notes, List<CustomerDocument> Documents, Dictionary<long, byte[]> Attachments, List<SavedCommand> Commands,
        List<MonitorDefinition> Monitors, List<Device> Devices, List<BundleCredential> Credentials);

    private sealed record BundleCredential(CredentialRecord Meta, string Secret);

    /// <summary>
    /// Writes one file: magic, salt, nonce, tag, then the AES-GCM ciphertext of the JSON bundle under a PBKDF2 key.
    /// Exporting credentials asks first, as the file then carries working secrets off the machine.
    /// </summary>
    public Task<GateOutcome<bool>> ExportAsync(Customer c, string path, string passphrase, bool includeCredentials) =>
        _ws.Gate.RunAsync(new ActionRequest("customer.export", $"Export customer {c.Name}" + (includeCredentials ? " with credentials" : ""),
            includeCredentials ? DangerLevel.Change : DangerLevel.Read, [new ActionTarget(null, c.Name, c.Id)],
            new Dictionary<string, object?> { ["Path"] = path, ["Credentials"] = includeCredentials }), _ =>
        {
            var p = new { c = c.Id };
            var docs = Documents(c.Id);
            var creds = new List<BundleCredential>();
            foreach (var meta in includeCredentials ? _ws.Vault.List(c.Id) : [])
            {
                using var secret = _ws.Vault.Fetch(meta.Id);
                if (secret is not null) creds.Add(new BundleCredential(meta, secret.RevealForApi()));
            }
            var bundle = new Bundle(c, Sites(c.Id), Groups(c.Id), _ws.Repo.Where<ManagedHost>("WHERE customer_id=@c", p), Notes(c.Id), docs,
                docs.Where(d => File.Exists(d.AttachmentPath)).ToDictionary(d => d.Id, d => File.ReadAllBytes(d.AttachmentPath)),
                _ws.Repo.Where<SavedCommand>("WHERE customer_id=@c", p), _ws.Repo.Where<MonitorDefinition>("WHERE customer_id=@c", p),
                _ws.Repo.Where<Device>("WHERE customer_id=@c", p), creds);
            var plain = JsonSerializer.SerializeToUtf8Bytes(bundle);
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(Key(passphrase, salt), 16))
                aes.Encrypt(nonce, plain, cipher, tag);
            File.WriteAllBytes(path, [.. Magic, .. salt, .. nonce, .. tag, .. cipher]);
            return Task.FromResult(true);
        });

    private static byte[] Key(string passphrase, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 600_000, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Imports an export as a new customer and returns its id. Every row gets a new id and its links are remapped;
    /// technician ids are dropped, as they belong to the exporting machine.
    /// </summary>
    /// <exception cref="InvalidDataException">Not an export file, or the passphrase is wrong.</exception>
    public long Import(string path, string passphrase)
    {
        var data = File.ReadAllBytes(path);
        const int head = 5 + 16 + 12 + 16;
        if (data.Length < head || !data.AsSpan(0, 5).SequenceEqual(Magic))
            throw new InvalidDataException("This is not a ZENLAVIA customer export.");
        var plain = new byte[data.Length - head];
        try
        {
            using var aes = new AesGcm(Key(passphrase, data[5..21]), 16);
            aes.Decrypt(data.AsSpan(21, 12), data.AsSpan(head), data.AsSpan(33, 16), plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidDataException("The passphrase is wrong or the export file is damaged.");
        }
        var b = JsonSerializer.Deserialize<Bundle>(plain) ?? throw new InvalidDataException("The export file is empty.");

        b.Customer.Id = 0;
        var cid = _ws.Repo.Insert(b.Customer);
        var sites = b.Sites.ToDictionary(s => s.Id, s => { s.Id = 0; s.CustomerId = cid; return _ws.Repo.Insert(s); });
        long? Map(Dictionary<long, long> map, long? id) => id is { } v && map.TryGetValue(v, out var n) ? n : null;
        var groups = b.Groups.ToDictionary(g => g.Id, g => { g.Id = 0; g.CustomerId = cid; g.SiteId = Map(sites, g.SiteId); return _ws.Repo.Insert(g); });
        var creds = b.Credentials.ToDictionary(x => x.Meta.Id, x =>
        {
            x.Meta.Id = 0;
            x.Meta.CustomerId = cid;
            return _ws.Vault.Store(x.Meta, x.Secret);
        });
        var hosts = b.Hosts.ToDictionary(h => h.Id, h =>
        {
            h.Id = 0; h.CustomerId = cid; h.SiteId = Map(sites, h.SiteId); h.GroupId = Map(groups, h.GroupId); h.CredentialId = Map(creds, h.CredentialId);
            return _ws.Repo.Insert(h);
        });
        foreach (var n in b.Notes)
        {
            n.Id = 0; n.CustomerId = cid; n.HostId = Map(hosts, n.HostId); n.TechnicianId = null;
            _ws.Repo.Insert(n);
        }
        foreach (var d in b.Documents)
        {
            d.AttachmentPath = b.Attachments.TryGetValue(d.Id, out var bytes)
                ? CopyAttachment(cid, Path.GetFileName(d.AttachmentPath), bytes) : "";
            d.Id = 0; d.CustomerId = cid;
            _ws.Repo.Insert(d);
        }
        foreach (var x in b.Commands)
        {
            x.Id = 0; x.CustomerId = cid;
            _ws.Repo.Insert(x);
        }
        foreach (var m in b.Monitors.Where(m => hosts.ContainsKey(m.HostId)))
        {
            m.Id = 0; m.CustomerId = cid; m.HostId = hosts[m.HostId]; m.LastState = -1; m.LastCheckMs = null;
            _ws.Repo.Insert(m);
        }
        foreach (var d in b.Devices)
        {
            d.Id = 0; d.CustomerId = cid; d.SiteId = Map(sites, d.SiteId); d.HostId = Map(hosts, d.HostId);
            _ws.Repo.Insert(d);
        }
        return cid;
    }
}
