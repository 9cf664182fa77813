using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using Zenlavia.Core;

namespace Zenlavia.Data;

/// <summary>
/// The data folder and its subfolders. They are created up front because AppLog swallows write
/// failures, so a missing Logs folder would lose the log silently.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string? root)
    {
        Root = string.IsNullOrEmpty(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENLAVIA")
            : Path.GetFullPath(root);
        Logs = Path.Combine(Root, "Logs");
        Recordings = Path.Combine(Root, "Recordings");
        foreach (var dir in new[] { Root, Logs, Recordings }) Directory.CreateDirectory(dir);
    }

    public string Root { get; }
    public string Logs { get; }
    public string Recordings { get; }
}

/// <summary>
/// The encrypted SQLite store (SQLite3MC, keyed by a random password kept in the data folder).
/// The schema is built from Core's [Table] entities when the store opens, so entities and tables
/// cannot drift apart.
/// </summary>
public sealed class Database
{
    private static readonly ConcurrentDictionary<Type, TableMap> _maps = new();
    private readonly string _connectionString;

    static Database()
    {
        // The SQLite3MC bundle supplies the cipher-enabled native library; it must be the provider
        // before the first connection opens.
        SQLitePCL.Batteries_V2.Init();
        // Columns are snake_case while the entities use PascalCase.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
    }

    public Database(AppPaths paths)
    {
        var keyFile = Path.Combine(paths.Root, "zenlavia.db.key");
        if (!File.Exists(keyFile)) File.WriteAllText(keyFile, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(paths.Root, "zenlavia.db"),
            Password = File.ReadAllText(keyFile).Trim(),
        }.ToString();

        using var c = Open();
        // WAL lets the monitor, the scheduler and UI tasks read while another thread writes.
        c.Execute("PRAGMA journal_mode=WAL");
        foreach (var type in typeof(IEntity).Assembly.GetTypes().Where(t => t.GetCustomAttribute<TableAttribute>() is not null))
        {
            var map = Map(type);
            var cols = map.Columns.Select(p => p.Name == "Id"
                ? "\"id\" INTEGER PRIMARY KEY AUTOINCREMENT"
                : $"\"{Snake(p.Name)}\" {SqlType(p.PropertyType)}");
            c.Execute($"CREATE TABLE IF NOT EXISTS \"{map.Name}\" ({string.Join(", ", cols)})");
        }
        c.Execute("CREATE TABLE IF NOT EXISTS settings (\"key\" TEXT PRIMARY KEY, \"value\" TEXT NOT NULL)");
        c.Execute("CREATE TABLE IF NOT EXISTS host_keys (host TEXT, port INTEGER, fingerprint TEXT, PRIMARY KEY(host, port))");
    }

    /// <summary>A new pooled connection per call; the caller disposes it.</summary>
    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        // Writers from several threads wait for each other instead of failing with SQLITE_BUSY.
        c.Execute("PRAGMA busy_timeout=5000");
        return c;
    }

    /// <summary>An '_' goes before every capital that follows a non-capital: WinRmHttps -> win_rm_https.</summary>
    internal static string Snake(string name) => Regex.Replace(name, "(?<=[^A-Z])([A-Z])", "_$1").ToLowerInvariant();

    private static string SqlType(Type t)
    {
        var inner = Nullable.GetUnderlyingType(t);
        var core = inner ?? t;
        var sql = core == typeof(string) ? "TEXT" : core == typeof(byte[]) ? "BLOB" : core == typeof(double) ? "REAL" : "INTEGER";
        if (inner is not null) return sql;
        return core == typeof(string) ? sql + " NOT NULL DEFAULT ''" : sql + " NOT NULL";
    }

    /// <summary>Table name, columns and the INSERT/UPDATE text, built once per entity type.</summary>
    internal static TableMap Map(Type type) => _maps.GetOrAdd(type, t =>
    {
        var name = t.GetCustomAttribute<TableAttribute>()?.Name
                   ?? throw new InvalidOperationException($"{t.Name} has no [Table] attribute.");
        // Computed properties (SessionRecord.DurationMs, CredentialRecord.Display) have no setter
        // and are not stored.
        var cols = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.CanRead).ToArray();
        var data = cols.Where(p => p.Name != "Id").ToArray();
        var insert = $"INSERT INTO \"{name}\" ({string.Join(", ", data.Select(p => $"\"{Snake(p.Name)}\""))}) " +
                     $"VALUES ({string.Join(", ", data.Select(p => "@" + p.Name))}) RETURNING \"id\"";
        var update = $"UPDATE \"{name}\" SET {string.Join(", ", data.Select(p => $"\"{Snake(p.Name)}\"=@{p.Name}"))} WHERE \"id\"=@Id";
        return new TableMap(name, cols, insert, update);
    });
}

internal sealed record TableMap(string Name, PropertyInfo[] Columns, string Insert, string Update);
