/*
 * Keeps the library of managed hosts. It reads hosts from the workspace repository, joins in
 * customer, site and group names as HostView rows, and caches that list until Invalidate clears
 * it. Search filters the cached list by customer and favourite flag, then tries the query as a
 * phrase ending at a word boundary before falling back to requiring every word. Save, DeleteAsync
 * and the three importers write through the repository and then drop the cache so the next All
 * rebuilds it; deletion runs through the workspace gate. The session methods record when a
 * connection starts and ends and stamp the host's last-connected time.
 */
using System.Globalization;
using System.Text.Json;

using Zenlavia.Core;
using System.Linq;

namespace Zenlavia.Services;

public sealed class ConnectionLibrary
{
    private readonly Workspace _ws;
    /// <summary>
    /// Null means not built yet. All fills it and Invalidate resets it, and callers get this same
    /// list instance until then.
    /// </summary>
    private List<HostView>? _cache;

    public ConnectionLibrary(Workspace ws)
    {
        _ws = ws;
    }

    /// <summary>
    /// All returns the cached list unchanged until this runs, so changes to hosts, customers, sites
    /// or groups made elsewhere stay invisible until then.
    /// </summary>
    public void Invalidate() => _cache = null;

    public IReadOnlyList<HostView> All()
    {
        if (_cache is not null) return _cache;
        // Id-to-name lookups for the join. A null id, or an id with no matching row, shows as an
        // empty name in the view.
        var customers = _ws.Repo.All<Customer>().ToDictionary(c => c.Id, c => c.Name);
        var sites = _ws.Repo.All<Site>().ToDictionary(s => s.Id, s => s.Name);
        var groups = _ws.Repo.All<HostGroup>().ToDictionary(g => g.Id, g => g.Name);
        // Favourites sort first, then by name, and Search keeps this order in its results.
        _cache = _ws.Repo.Where<ManagedHost>("ORDER BY favourite DESC, name").Select(h =>
            new HostView(h,
                h.CustomerId is { } c && customers.TryGetValue(c, out var cn) ? cn : "",
                h.SiteId is { } s && sites.TryGetValue(s, out var sn) ? sn : "",
                h.GroupId is { } g && groups.TryGetValue(g, out var gn) ? gn : ""))
            .ToList();
        return _cache;
    }

    public List<HostView> Search(string query, long? customerId = null, bool favouritesOnly = false)
    {
        IEnumerable<HostView> pool = All();
        if (customerId is not null) pool = pool.Where(h => h.Host.CustomerId == customerId);
        if (favouritesOnly) pool = pool.Where(h => h.Host.Favourite);
        // A blank query returns the filtered pool in All order.
        if (string.IsNullOrWhiteSpace(query)) return pool.ToList();

        // Lower-cases the query and collapses runs of spaces, e.g. "  Web   Srv " becomes "web
        // srv". Only spaces separate words here.
        var phrase = string.Join(' ', query.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // Materialised once because both the phrase pass and the fallback enumerate it.
        var pool2 = pool.ToList();
        // Exakte Phrase: das Wortende muss passen.
        var exact = pool2.Where(h => ContainsWord(h.SearchText, phrase)).ToList();
        // Phrase hits win outright; the word fallback runs only when there are none.
        if (exact.Count > 0) return exact;

        // Sonst muss jedes Wort irgendwo im Text vorkommen.
        var words = phrase.Split(' ');
        // Each word may appear anywhere and in any order, and the comparison is ordinal. For
        // example, "web srv" finds "srv-web-01" here even though the phrase test failed.
        return pool2.Where(h => words.All(w => h.SearchText.Contains(w, StringComparison.Ordinal))).ToList();
    }

    /// <summary>Phrase im Text, gefolgt vom Textende oder einem Zeichen, das weder Buchstabe
    /// noch Ziffer ist.</summary>
    private static bool ContainsWord(string text, string phrase)
    {
        // Checks every occurrence and restarts one character past the previous start, so
        // overlapping hits are tried. For "db" in "db1 db", the hit at 0 fails because '1'
        // follows; the hit at 4 ends the text and succeeds. Only the end is checked, so "xdb" also
        // matches.
        for (var i = text.IndexOf(phrase, StringComparison.Ordinal); i >= 0;
            i = text.IndexOf(phrase, i + 1, StringComparison.Ordinal))
        {
            var end = i + phrase.Length;
            if (end == text.Length || !char.IsLetterOrDigit(text[end])) return true;
        }
        return false;
    }

    public long Save(ManagedHost h)
    {
        // Address is mandatory and stored trimmed, and an empty name falls back to the address.
        if (string.IsNullOrWhiteSpace(h.Address)) throw new ArgumentException("Address is required.");
        h.Address = h.Address.Trim();
        if (string.IsNullOrWhiteSpace(h.Name)) h.Name = h.Address;
        var id = _ws.Repo.Save(h);
        // Drops both this list cache and the workspace's per-host entry for the saved id.
        Invalidate();
        _ws.Hosts.InvalidateAsync(id);
        return id;
    }

    public async Task<GateOutcome<bool>> DeleteAsync(ManagedHost h)
    {
        // The gate decides whether the Disruptive action runs; the repository delete happens only
        // inside its callback.
        var outcome = await _ws.Gate.RunAsync(new ActionRequest("host.delete", $"Delete {h} from the library",
            DangerLevel.Disruptive, [Workspace.Target(h)], null, "", false, false, false), _ =>
            {
                _ws.Repo.Delete<ManagedHost>(h.Id);
                return Task.FromResult(true);
            }, default).ConfigureAwait(false);
        // The per-host entry is cleared only when the delete actually ran, but the list cache is
        // dropped either way.
        if (outcome.Executed) await _ws.Hosts.InvalidateAsync(h.Id).ConfigureAwait(false);
        Invalidate();
        return outcome;
    }

    /// <summary>
    /// A missing JSON string, or JSON null, yields default settings; malformed JSON throws from the
    /// deserializer.
    /// </summary>
    public static RdpSettings Settings(ManagedHost h) => string.IsNullOrWhiteSpace(h.RdpSettingsJson)
        ? new RdpSettings()
        : JsonSerializer.Deserialize<RdpSettings>(h.RdpSettingsJson) ?? new RdpSettings();

    public static void SetSettings(ManagedHost h, RdpSettings s) =>
        h.RdpSettingsJson = JsonSerializer.Serialize(s);

    // --- .rdp import ---------------------------------------------------------

    /// <summary>Liest eine .rdp-Datei (Microsoft Remote Desktop) in einen Host.</summary>
    public static (ManagedHost Host, string? UserHint) ParseRdp(string content, string fallbackName)
    {
        // An .rdp file carries no name key that is read here, so the caller's fallback (the file
        // name in ImportRdpFiles) names the host.
        var host = new ManagedHost { Name = fallbackName };
        // SmartSizing starts off and turns on only if the file sets it to 1. The other settings
        // keep their RdpSettings defaults unless a line overrides them.
        var s = new RdpSettings { SmartSizing = false };
        string? user = null;

        foreach (var raw in content.Split('\n'))
        {
            // Trim also removes the '\r' of CRLF files, and the BOM strip lets the first line's
            // key match.
            var line = raw.Trim().TrimStart('\uFEFF');
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            // .rdp-Zeilen sind "name:Typ:Wert" — so trennen, dass Leerzeichen im Namen
            // ("use multimon") und Doppelpunkte im Wert überlebt.
            var typeColon = line.IndexOf(':', colon + 1);
            if (typeColon < 0) continue;
            // Example: "full address:s:srv01:3390" gives key "full address" and value
            // "srv01:3390".
            var key = line[..colon].Trim().ToLowerInvariant();
            var val = line[(typeColon + 1)..].Trim();
            // An empty or non-numeric value reads as 0, which the boolean cases treat as off.
            int Int() => int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;

            switch (key)
            {
                case "full address":
                    var addr = val;
                    // Bracketed IPv6: for "[::1]:3390", close is 4, the address is "::1", and the
                    // length of 10 exceeds 6, so the port is parsed from index 6. A non-numeric
                    // port throws, which ImportRdpFiles records per file.
                    if (addr.StartsWith('['))                      // [::1]:3390
                    {
                        var close = addr.IndexOf(']');
                        host.Address = addr[1..close];
                        if (addr.Length > close + 2)
                            host.RdpPort = int.Parse(addr[(close + 2)..], CultureInfo.InvariantCulture);
                    }
                    else if (addr.Count(c => c == ':') == 1)
                    {
                        var p = addr.Split(':');
                        host.Address = p[0];
                        host.RdpPort = int.Parse(p[1], CultureInfo.InvariantCulture);
                    }
                    else host.Address = addr;
                    break;
                // Only a positive value overrides the port. Between this line and a port in "full
                // address", whichever comes later in the file wins.
                case "server port": if (Int() > 0) host.RdpPort = Int(); break;
                case "gatewayhostname": s.Gateway = val; break;
                case "desktopwidth": s.Width = Int(); break;
                case "desktopheight": s.Height = Int(); break;
                case "session bpp": s.ColorDepth = Int(); break;
                case "screen mode id": s.FullScreen = Int() == 2; break;   // 1 = Fenster, 2 = Vollbild.
                case "use multimon": s.MultiMonitor = Int() == 1; break;
                case "smart sizing": s.SmartSizing = Int() == 1; break;
                case "redirectclipboard": s.RedirectClipboard = Int() == 1; break;
                case "redirectprinters": s.RedirectPrinters = Int() == 1; break;
                case "redirectdrives": s.RedirectDrives = Int() == 1; break;
                // Any drive list switches drive redirection on; a later "redirectdrives" line can
                // still switch it off again.
                case "drivestoredirect": if (val.Length > 0) s.RedirectDrives = true; break;
                case "audiomode": s.AudioMode = Int(); break;
                case "autoreconnection enabled": s.AutoReconnect = Int() == 1; break;
                // Any non-zero value, not only 1, turns NLA on.
                case "enablecredsspsupport": s.RequireNla = Int() != 0; break;
                case "administrative session": s.AdminSession = Int() == 1; break;
                case "username": user = val; break;
            }
        }
        if (string.IsNullOrWhiteSpace(host.Address))
            throw new FormatException("The .rdp file has no 'full address'.");
        // The raw user string is split into login and domain, with no default domain; the unsplit
        // string is still returned as the hint.
        if (!string.IsNullOrWhiteSpace(user))
            (s.UserName, s.Domain) = ParallelsImport.SplitUser(user, "");
        SetSettings(host, s);
        return (host, user);
    }

    // --- import --------------------------------------------------------------

    public ImportResult ImportRdpFiles(IEnumerable<string> paths, long? customerId)
    {
        // Each file is handled on its own. A parse or read failure is recorded with the file name,
        // and hosts inserted before it stay in place.
        var errors = new List<string>();
        int ok = 0, failed = 0;
        foreach (var path in paths)
        {
            try
            {
                var (host, user) = ParseRdp(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));
                host.CustomerId = customerId;
                // Notes is set, not appended, so only the .rdp user line ends up there.
                if (user is not null) host.Notes = "User in .rdp file: " + user;
                _ws.Repo.Insert(host);
                ok++;
            }
            catch (Exception e)
            {
                failed++;
                errors.Add(Path.GetFileName(path) + ": " + e.Message);
            }
        }
        Invalidate();
        return new ImportResult(ok, failed, errors);
    }

    /// <summary>CSV mit Spaltenköpfen: Name, Address, Customer, Folder, Protocol, Port, Tags, MAC.</summary>
    public ImportResult ImportCsv(string csv)
    {
        var rows = Csv.Read(csv);
        // Empty input counts nothing as failed and just reports the message.
        if (rows.Count == 0) return new ImportResult(0, 0, ["The file is empty."]);

        // Header names are matched after trimming and lower-casing, so "ADDRESS " finds the
        // address column.
        var header = rows[0].Select(c => c.Trim().ToLowerInvariant()).ToArray();
        int Col(string name) => Array.IndexOf(header, name);
        // Without an address column, every data row counts as failed.
        if (Col("address") < 0) return new ImportResult(0, rows.Count - 1, ["The CSV needs an 'Address' column."]);

        var customers = _ws.Repo.All<Customer>().ToDictionary(c => c.Name, c => c.Id, StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        int ok = 0, failed = 0;

        foreach (var row in rows.Skip(1))
        {
            // Missing columns and rows shorter than the header both read as empty strings.
            string V(string name)
            {
                var i = Col(name);
                return i < 0 || i >= row.Length ? "" : row[i].Trim();
            }
            if (V("address").Length == 0) { failed++; errors.Add("Row without address skipped."); continue; }

            long? customerId = null;
            var customerName = V("customer");
            if (customerName.Length > 0)
            {
                // An unknown customer name is inserted once. Later rows with the same name, in any
                // case, reuse the id stored in the dictionary.
                if (!customers.TryGetValue(customerName, out var cid))
                    customers[customerName] = cid = _ws.Repo.Insert(new Customer { Name = customerName });
                customerId = customers[customerName];
            }

            // Only "ssh" selects SSH; any other value, including blank, means Windows.
            var protocol = V("protocol").ToLowerInvariant() == "ssh" ? HostProtocol.Ssh : HostProtocol.Windows;
            // The port applies only to the chosen protocol; the other keeps its default. For
            // example, ssh with port 2222 gives SshPort 2222 and RdpPort 3389, and a missing or
            // zero port gives the defaults.
            int port = int.TryParse(V("port"), out var p) ? p : 0;
            var host = new ManagedHost
            {
                Name = V("name").Length > 0 ? V("name") : V("address"),
                Address = V("address"),
                CustomerId = customerId,
                Folder = V("folder"),
                Tags = V("tags"),
                Protocol = protocol,
                RdpPort = protocol == HostProtocol.Windows && port > 0 ? port : 3389,
                SshPort = protocol == HostProtocol.Ssh && port > 0 ? port : 22,
                MacAddress = V("mac")
            };
            _ws.Repo.Insert(host);
            ok++;
        }
        Invalidate();
        return new ImportResult(ok, failed, errors);
    }

    /// <summary>Übernimmt die Hosts aus einer exportierten Parallels-Data-File.
    /// <paramref name="askPassword"/> wird für Farms mit gespeichertem, aber wegen der
    /// Chiffre nicht lesbarem Passwort aufgerufen.</summary>
    public ImportResult ImportParallels(string path, long? customerId,
        Func<ParallelsFarm, string?>? askPassword = null)
    {
        // Parse errors and file errors propagate from here, because no per-farm exception handling
        // surrounds this call.
        var farms = ParallelsImport.Parse(File.ReadAllText(path));
        var notes = new List<string>();
        int ok = 0;

        foreach (var f in farms)
        {
            long? credentialId = null;
            if (f.UserName.Length > 0)
            {
                // The callback is asked only for farms that have a user name and had a saved
                // password. A null or empty answer leaves the host without a credential and adds a
                // note instead.
                var password = f.HadSavedPassword ? askPassword?.Invoke(f) : null;
                if (!string.IsNullOrEmpty(password))
                {
                    var (login, domain) = ParallelsImport.SplitUser(f.UserName, f.Domain);
                    // The password is passed only to the vault. The host keeps just the returned
                    // credential id.
                    credentialId = _ws.Vault.Store(new CredentialRecord
                    {
                        Name = f.Alias + " (Parallels)",
                        UserName = login,
                        Domain = domain,
                        CustomerId = customerId
                    }, password.AsSpan());
                }
                else notes.Add(f.Alias + ": no password stored; you will be asked when connecting.");
            }

            // Notes combine the gateway line, a "User:" line (prefixed with the domain only when
            // the user name has no backslash), and then the farm's own notes.
            var host = new ManagedHost
            {
                Name = f.Alias,
                Address = f.Server,
                RdpPort = f.Port,
                CustomerId = customerId,
                CredentialId = credentialId,
                Folder = "Parallels",
                Tags = "parallels ras",
                Notes = string.Join(Environment.NewLine,
                    [$"Imported from Parallels Client: RAS Secure Gateway {f.Server}:{f.Port}.",
                     .. f.UserName.Length > 0
                         ? ["User: " + (f.Domain.Length > 0 && !f.UserName.Contains('\\') ? f.Domain + "\\" : "") + f.UserName]
                         : (IEnumerable<string>)[],
                     .. f.Notes])
            };
            SetSettings(host, f.Settings);
            _ws.Repo.Insert(host);
            // One audit entry per imported host records whether a credential went to the vault,
            // without the password itself.
            _ws.Audit.Append(new AuditEntry
            {
                Technician = _ws.Technician.Name,
                CustomerId = customerId,
                Hosts = host.Name,
                Action = "import.parallels",
                Parameters = $"Server={f.Server}:{f.Port}; Credential=" + (credentialId is null ? "none" : "stored in vault"),
                Result = "OK"
            });
            ok++;
        }
        Invalidate();
        // The failure count is always 0 here; notes carry the per-farm information instead.
        if (farms.Count == 0) notes.Add("The file contains no connections.");
        return new ImportResult(ok, 0, notes);
    }

    // --- sessions & reports --------------------------------------------------

    public SessionRecord StartSession(ManagedHost h, string kind = "rdp")
    {
        // An unsaved host (Id 0) gets a session with no host id, and no last-connected stamp is
        // written.
        var s = new SessionRecord
        {
            HostId = h.Id == 0 ? null : h.Id,
            CustomerId = h.CustomerId,
            TechnicianId = _ws.Technician.Id,
            HostName = h.ToString(),
            Kind = kind
        };
        _ws.Repo.Insert(s);
        if (h.Id != 0)
        {
            // The record's StartMs is copied to both the in-memory host and its database row, so
            // they agree.
            h.LastConnectedMs = s.StartMs;
            _ws.Repo.Execute("UPDATE hosts SET last_connected_ms=@ms WHERE id=@id",
                new { ms = s.StartMs, id = h.Id });
        }
        return s;
    }

    public void EndSession(SessionRecord s, string outcome)
    {
        // Expects a record that StartSession already inserted, since it only updates the existing
        // row.
        s.EndMs = Zenlavia.Core.Time.NowMs;
        s.Outcome = outcome;
        _ws.Repo.Update(s);
    }

    /// <summary>
    /// Returns the newest sessions first by id, up to the limit, optionally for one customer.
    /// </summary>
    public List<SessionRecord> SessionHistory(long? customerId = null, int limit = 500) => customerId is null
        ? _ws.Repo.Where<SessionRecord>("ORDER BY id DESC LIMIT @limit", new { limit })
        : _ws.Repo.Where<SessionRecord>("WHERE customer_id=@customerId ORDER BY id DESC LIMIT @limit",
            new { customerId, limit });
}
