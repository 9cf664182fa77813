using Dapper;
using Zenlavia.Core;

namespace Zenlavia.Data;

/// <summary>
/// Entity access over Dapper. Clauses passed to Where are appended to SELECT * FROM the entity's
/// table, so callers write snake_case column names and pass values as parameters.
/// </summary>
public sealed class Repository
{
    private readonly Database _db;

    public Repository(Database db) => _db = db;

    public List<T> Where<T>(string clause, object? param = null) where T : class, IEntity
    {
        using var c = _db.Open();
        return c.Query<T>($"SELECT * FROM \"{Database.Map(typeof(T)).Name}\" {clause}", param).AsList();
    }

    public List<T> All<T>() where T : class, IEntity => Where<T>("ORDER BY id");

    public T? Get<T>(long id) where T : class, IEntity => Where<T>("WHERE id=@id", new { id }).FirstOrDefault();

    /// <summary>Writes the new id back into the entity, because callers go on to use it.</summary>
    public long Insert<T>(T e) where T : class, IEntity
    {
        using var c = _db.Open();
        return e.Id = c.ExecuteScalar<long>(Database.Map(typeof(T)).Insert, e);
    }

    public void Update<T>(T e) where T : class, IEntity
    {
        using var c = _db.Open();
        c.Execute(Database.Map(typeof(T)).Update, e);
    }

    /// <summary>Inserts a new entity (Id 0), otherwise updates it; returns the Id.</summary>
    public long Save<T>(T e) where T : class, IEntity
    {
        if (e.Id == 0) return Insert(e);
        Update(e);
        return e.Id;
    }

    public void Delete<T>(long id) where T : class, IEntity => Execute($"DELETE FROM \"{Database.Map(typeof(T)).Name}\" WHERE id=@id", new { id });

    public int Execute(string sql, object? param = null)
    {
        using var c = _db.Open();
        return c.Execute(sql, param);
    }

    public T Scalar<T>(string sql, object? param = null)
    {
        using var c = _db.Open();
        return c.ExecuteScalar<T>(sql, param)!;
    }

    public string? GetSetting(string key) => Scalar<string?>("SELECT \"value\" FROM settings WHERE \"key\"=@key", new { key });

    public void SetSetting(string key, string value) =>
        Execute("INSERT INTO settings (\"key\", \"value\") VALUES (@key, @value) " +
                "ON CONFLICT(\"key\") DO UPDATE SET \"value\"=excluded.\"value\"", new { key, value });
}
