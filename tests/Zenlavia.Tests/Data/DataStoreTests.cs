/*
 * Exercises the SQLite-backed store end to end, each test on a fresh temporary data folder. It
 * covers a reflective insert/get/update/delete round trip for every table-mapped entity type and
 * caller-written SQL fragments run against the schema. It also covers settings persistence and the
 * file being unreadable without its key, the credential vault, the audit hash chain, and the
 * customer policy and host-key pin lookups. DataTempStore creates the folder and opens Database
 * and Repository on it. On dispose it clears SQLite connection pools before deleting the folder,
 * because a pooled handle would keep the file open.
 */
using System.Reflection;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using Zenlavia.Core;
using Zenlavia.Data;

namespace Zenlavia.Tests.Data;

/// <summary>A fresh data folder with the store opened on it.</summary>
public sealed class DataTempStore : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder under the system temp path, named from a dash-free GUID,
    /// so concurrently running tests do not share a database file.
    /// </summary>
    public DataTempStore()
    {
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "zen-data-" + Guid.NewGuid().ToString("N")));
        Db = new Database(Paths);
        Repo = new Repository(Db);
    }

    public AppPaths Paths { get; }
    public Database Db { get; }
    public Repository Repo { get; }

    public void Dispose()
    {
        // Pooled connections keep the database file open, so the pools are cleared before the
        // recursive delete; an IOException during the delete is swallowed so cleanup cannot fail a
        // test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Paths.Root, true); } catch (IOException) { }
    }
}

public sealed class DataStoreTests
{
    /// <summary>
    /// Builds a repeatable sample value for a property type from a salt, so what was written with
    /// one salt can be compared with what is read back. Nullable types use their underlying type,
    /// and enums take the member at salt modulo the member count. Strings embed both quote
    /// characters to exercise parameter binding. Bool is true only for salt 1. Any other type
    /// throws NotSupportedException, which fails the round trip for an entity that adds such a
    /// property.
    /// </summary>
    private static object? Sample(Type t, int salt)
    {
        var u = Nullable.GetUnderlyingType(t) ?? t;
        if (u.IsEnum) { var v = Enum.GetValues(u); return v.GetValue(salt % v.Length); }
        return u == typeof(string) ? "s" + salt + " 'x\"" : u == typeof(long) ? 1000L + salt : u == typeof(int) ? 10 + salt
            : u == typeof(bool) ? salt == 1 : u == typeof(double) ? 1.5 + salt : u == typeof(byte[]) ? new byte[] { 1, (byte)salt }
            : throw new NotSupportedException(u.Name);
    }

    /// <summary>
    /// The entity types are only known through reflection, so the generic Repository method is
    /// looked up by name and closed over the runtime type before it is invoked.
    /// </summary>
    private static object? Call(Repository repo, string name, Type t, params object?[] args) =>
        typeof(Repository).GetMethod(name)!.MakeGenericMethod(t).Invoke(repo, args);

    [Fact]
    public void EveryEntity_RoundTripsThroughInsertGetUpdateDelete_WithSnakeCaseColumns()
    {
        using var s = new DataTempStore();
        // Entity types are every type in the IEntity assembly that carries TableAttribute; the
        // fixed count of 25 makes this test fail when an entity is added or removed until the
        // count is updated.
        var types = typeof(IEntity).Assembly.GetTypes().Where(t => t.GetCustomAttribute<TableAttribute>() is not null).ToList();
        Assert.Equal(25, types.Count);
        using var c = s.Db.Open();
        foreach (var t in types)
        {
            // Id is left out because Insert assigns it; every other writable property gets a
            // sample value.
            var props = t.GetProperties().Where(p => p.CanWrite && p.Name != "Id").ToList();
            var e = (IEntity)Activator.CreateInstance(t)!;
            foreach (var p in props) p.SetValue(e, Sample(p.PropertyType, 1));
            var id = (long)Call(s.Repo, "Insert", t, e)!;
            // Insert must both return the new id and write it back into the entity, since Update
            // below relies on e.Id.
            Assert.True(id > 0 && e.Id == id, t.Name);
            // Two passes: the first checks the salt-1 values written by Insert, then rewrites the
            // entity with salt 2 and updates it; the second checks the salt-2 values and writes
            // the same values once more.
            foreach (var salt in new[] { 1, 2 })
            {
                var back = Call(s.Repo, "Get", t, id)!;
                // Equals compares arrays by reference, so byte[] properties fall back to an
                // element-by-element comparison.
                foreach (var p in props)
                    Assert.True(Equals(p.GetValue(back), Sample(p.PropertyType, salt))
                                || p.GetValue(back) is byte[] b && b.SequenceEqual((byte[])Sample(p.PropertyType, salt)!), $"{t.Name}.{p.Name}");
                foreach (var p in props) p.SetValue(e, Sample(p.PropertyType, 2));
                Call(s.Repo, "Update", t, e);
            }
            var cols = c.Query<string>("SELECT name FROM pragma_table_info(@n)", new { n = t.GetCustomAttribute<TableAttribute>()!.Name }).ToList();
            Assert.Equal(props.Count + 1, cols.Count);
            Assert.All(cols, col => Assert.Matches("^[a-z_]+$", col));
            Call(s.Repo, "Delete", t, id);
            // After Delete, Get returns null rather than throwing.
            Assert.Null(Call(s.Repo, "Get", t, id));
        }
        // Spot checks pin particular mappings, such as a multi-part name becoming win_rm_https.
        // They also confirm that sessions has no duration_ms column and credentials has no display
        // column.
        string Cols(string table) => string.Join(",", c.Query<string>("SELECT name FROM pragma_table_info(@table)", new { table }));
        Assert.Contains("win_rm_https", Cols("hosts"));
        Assert.Contains("rdp_settings_json", Cols("hosts"));
        Assert.Contains("last_connected_ms", Cols("hosts"));
        Assert.Contains("script_ps", Cols("commands"));
        Assert.Contains("range", Cols("scans"));
        Assert.DoesNotContain("duration_ms", Cols("sessions"));
        Assert.DoesNotContain("display", Cols("credentials"));
    }

    [Fact]
    public void CallerSqlFragments_RunAgainstTheSchema()
    {
        using var s = new DataTempStore();
        var r = s.Repo;
        // The seeded rows give each fragment below a known answer.
        r.Insert(new ManagedHost { Name = "fav", Favourite = true });
        r.Insert(new ManagedHost { Name = "used", LastConnectedMs = 5 });
        r.Insert(new ManagedHost { Name = "idle" });
        r.Insert(new TransferRecord { State = TransferState.Paused });
        r.Insert(new TransferRecord { State = TransferState.Completed });
        r.Insert(new Device { Ip = "127.0.0.2" });
        r.Insert(new Device { Ip = "127.0.0.3", CustomerId = 4 });
        r.Insert(new AppNotification { Title = "a" });
        var mon = new MonitorDefinition { HostId = 1 };
        // Save returns 1 for this first monitor and must set mon.Id, because the UPDATE below
        // targets that id.
        Assert.Equal(1, r.Save(mon));
        r.Insert(new RecordingMarker { RecordingId = 2, Text = "found it" });

        // Of the three hosts, only "fav" (favourite) and "used" (has a last-connected time) match;
        // favourite DESC puts fav ahead of used.
        Assert.Equal(["fav", "used"], r.Where<ManagedHost>("WHERE last_connected_ms IS NOT NULL OR favourite=1 ORDER BY favourite DESC, " +
            "last_connected_ms DESC LIMIT @n", new { n = 10 }).Select(h => h.Name));
        // Enum values are bound as ints to match the stored state column; only the paused record
        // falls in the queued/running/paused set.
        Assert.Equal(TransferState.Paused, Assert.Single(r.Where<TransferRecord>("WHERE state IN (@q,@r,@p) ORDER BY id",
            new { q = (int)TransferState.Queued, r = (int)TransferState.Running, p = (int)TransferState.Paused })).State);
        // With a null parameter, the first fragment keeps rows whose customer_id is NULL, leaving
        // the device without a customer. The second treats null as "no filter" and returns both
        // devices.
        long? none = null;
        Assert.Equal("127.0.0.2", Assert.Single(r.Where<Device>("WHERE (@customerId IS NULL AND customer_id IS NULL) OR customer_id=@customerId",
            new { customerId = none })).Ip);
        Assert.Equal(2, r.Where<Device>("WHERE (@c IS NULL OR customer_id=@c) ORDER BY ip", new { c = none }).Count);
        Assert.Single(r.Where<RecordingMarker>("WHERE text LIKE @q", new { q = "%found%" }));
        // Execute returns the affected row count. The count of 1 for enabled=1 also shows that a
        // new MonitorDefinition is saved as enabled.
        r.Execute("UPDATE monitors SET last_state=@s, last_check_ms=@ms WHERE id=@id", new { s = 0, ms = 9L, id = mon.Id });
        Assert.Equal(1, r.Scalar<int>("SELECT count(*) FROM monitors WHERE enabled=1 AND last_state=0"));
        // The read column is used both bare and double-quoted; the update touches the single
        // unread notification.
        Assert.Equal(1, r.Execute("UPDATE notifications SET read=1 WHERE read=0"));
        Assert.Equal(0, r.Scalar<int>("SELECT count(*) FROM notifications WHERE \"read\"=0"));
        Assert.Equal(3, r.All<ManagedHost>().Count);
    }

    [Fact]
    public void Settings_AreUpsertedAndTheStoreOpensOnlyWithItsKey()
    {
        string file;
        using (var s = new DataTempStore())
        {
            // An unknown setting key returns null rather than throwing.
            Assert.Null(s.Repo.GetSetting("ui.theme"));
            s.Repo.SetSetting("ui.theme", "dark");
            s.Repo.SetSetting("ui.theme", "light");
            // Writing the same key twice must replace the value. A second Repository over a new
            // Database sees it, so the value reached the file.
            Assert.Equal("light", new Repository(new Database(s.Paths)).GetSetting("ui.theme"));
            // Opening the store also creates the logs and recordings folders.
            Assert.True(Directory.Exists(s.Paths.Logs) && Directory.Exists(s.Paths.Recordings));
            file = Path.Combine(s.Paths.Root, "zenlavia.db");
            // Pooling is off so this handle is released when the block ends, before DataTempStore
            // deletes the folder. A keyless connection can open the file but any query fails, and
            // the first 16 bytes lack the plain SQLite header text.
            using var plain = new SqliteConnection($"Data Source={file};Pooling=False");
            plain.Open();
            Assert.Throws<SqliteException>(() => plain.ExecuteScalar<long>("SELECT count(*) FROM sqlite_master"));
            Assert.DoesNotContain("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 16));
        }
    }

    [Fact]
    public void Vault_StoresFetchesUpdatesAndDeletes_WithoutPlaintextInTheRow()
    {
        using var s = new DataTempStore();
        // A second Vault built on the same repository and paths can fetch the secret, so
        // decryption does not depend on anything held by the first instance.
        var vault = new Vault(s.Repo, s.Paths);
        var id = vault.Store(new CredentialRecord { Name = "admin", UserName = "root", CustomerId = 3 }, "hunter2-secret");
        using (var h = new Vault(s.Repo, s.Paths).Fetch(id)!)
        {
            Assert.Equal("hunter2-secret", new string(h.Secret));
            Assert.Equal("root", h.UserName);
            Assert.Null(h.Domain);
        }
        using (var c = s.Db.Open())
        {
            var row = (IDictionary<string, object>)c.QuerySingle("SELECT * FROM credentials WHERE id=@id", new { id });
            // The row stores a 12-byte nonce and a ciphertext 16 bytes longer than the secret's
            // UTF-8 length; a 14-character ASCII secret gives 30 bytes.
            Assert.Equal(12, ((byte[])row["nonce"]).Length);
            Assert.Equal("hunter2-secret".Length + 16, ((byte[])row["cipher"]).Length);
            // Every column, decoded as UTF-8 when binary, is searched for the secret's prefix.
            Assert.All(row.Values, v => Assert.DoesNotContain("hunter2", v is byte[] b ? Encoding.UTF8.GetString(b) : v?.ToString() ?? ""));
        }
        // An empty secret is accepted and comes back as a zero-length handle.
        vault.UpdateSecret(id, "");
        using (var h = vault.Fetch(id)!) Assert.Equal(0, h.Secret.Length);
        // List filters by customer id: the credential was stored under customer 3.
        Assert.Single(vault.List(3));
        Assert.Empty(vault.List(4));
        // After Delete, Fetch reports a missing id as null, while UpdateSecret throws
        // InvalidOperationException.
        vault.Delete(id);
        Assert.Null(vault.Fetch(id));
        Assert.Throws<InvalidOperationException>(() => vault.UpdateSecret(id, "x"));
    }

    [Theory]
    [InlineData("UPDATE audit_log SET result='edited' WHERE id=2", 2)]
    [InlineData("DELETE FROM audit_log WHERE id=2", 3)]
    [InlineData("UPDATE audit_log SET hash='x' WHERE id=3", 3)]
    public void AuditChain_VerifiesAndNamesTheFirstBrokenRow(string tamper, long broken)
    {
        using var s = new DataTempStore();
        var log = new AuditLog(s.Repo);
        // Customer ids 1, null, 1, 2 give rows 1 to 4, so Recent(10, 1) returns rows 3 and 1,
        // newest first, and Recent(2) returns the last two rows.
        foreach (var i in new long?[] { 1, null, 1, 2 })
            log.Append(new() { CustomerId = i, Action = "act" + i, Danger = DangerLevel.Change, Result = "OK" });
        Assert.Equal(new AuditVerification(true, null, "Audit chain intact (4 entries)."), log.Verify());
        Assert.Equal([3L, 1L], log.Recent(10, 1).Select(e => e.Id));
        Assert.Equal([4L, 3L], log.Recent(2).Select(e => e.Id));
        // The table is altered directly, past AuditLog. Editing row 2's result is caught at row 2.
        // Deleting row 2 is first caught at row 3, which followed it. Overwriting row 3's hash is
        // caught at row 3.
        s.Repo.Execute(tamper);
        var v = log.Verify();
        Assert.False(v.Ok);
        Assert.Equal(broken, v.BrokenRowId);
        Assert.Contains($"entry {broken}", v.Message);
    }

    [Fact]
    public void ProductionLockAndPinnedHostKeys_ComeFromTheStore()
    {
        using var s = new DataTempStore();
        var policy = new CustomerPolicy(s.Repo);
        // Insert returns the new customer id, which the policy looks up; an id with no row, such
        // as 999, reads as not locked.
        var locked = s.Repo.Insert(new Customer { Name = "prod", ProductionLock = true });
        var open = s.Repo.Insert(new Customer { Name = "lab" });
        Assert.True(policy.IsProductionLocked(locked));
        Assert.False(policy.IsProductionLocked(open));
        Assert.False(policy.IsProductionLocked(999));

        var keys = new HostKeyStore(s.Repo);
        // Pins are keyed by host and port together: a second Set replaces the fingerprint, and
        // another port on the same host still has no pin.
        Assert.Null(keys.Get("127.0.0.1", 2222));
        keys.Set("127.0.0.1", 2222, "SHA256:old");
        keys.Set("127.0.0.1", 2222, "SHA256:abc");
        Assert.Equal("SHA256:abc", keys.Get("127.0.0.1", 2222));
        Assert.Null(keys.Get("127.0.0.1", 22));
    }
}
