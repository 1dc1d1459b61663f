/*
 * Persists the app's local data in one SQLite file: connection configs as JSON with a sort order,
 * query history, saved queries, per-connection tab JSON, key/value settings and secret blobs per
 * account. Open creates the folder, and the constructor opens the connection and creates any
 * missing tables, so the store is usable straight after Open. Every statement runs under one lock
 * on _gate, so calls from several threads take turns on the single open connection. GUIDs are
 * mostly stored as uppercase D-format text via Id, so lookups must use the same form to match.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using EasyDB.Core.Model;

namespace EasyDB.Core.Store;

/// <summary>
/// App-local SQLite store: connections, query history, saved queries, workspace tabs and settings.
/// Secrets live in the secrets table as blobs.
/// </summary>
public sealed class LocalStore : IDisposable
{
    private readonly SqliteConnection _db;
    public string Path { get; }
    /// <summary>
    /// Serialises use of _db: every command, reader and transaction is created and finished while
    /// this lock is held.
    /// </summary>
    private readonly object _gate = new();

    private LocalStore(string path)
    {
        Path = path;
        // With pooling off, disposing the connection closes the file rather than handing it back
        // to a pool.
        _db = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        _db.Open();
        // Every table and index uses IF NOT EXISTS, so reopening an existing file leaves its data
        // as it is. The WAL journal mode is stored in the database file itself.
        Exec("PRAGMA journal_mode = WAL;\r\n" +
             "CREATE TABLE IF NOT EXISTS connections (id TEXT PRIMARY KEY, json TEXT NOT NULL, sort INTEGER NOT NULL DEFAULT 0);\r\n" +
             "CREATE TABLE IF NOT EXISTS query_history (id INTEGER PRIMARY KEY AUTOINCREMENT, connection_id TEXT, sql TEXT NOT NULL, started_at REAL NOT NULL,\r\n" +
             "    duration_ms INTEGER NOT NULL, ok INTEGER NOT NULL, error TEXT, row_count INTEGER);\r\n" +
             "CREATE INDEX IF NOT EXISTS query_history_started_idx ON query_history(started_at DESC);\r\n" +
             "CREATE TABLE IF NOT EXISTS saved_queries (id TEXT PRIMARY KEY, connection_id TEXT, name TEXT NOT NULL, sql TEXT NOT NULL, updated_at REAL NOT NULL);\r\n" +
             "CREATE TABLE IF NOT EXISTS workspace (connection_id TEXT NOT NULL, position INTEGER NOT NULL, json TEXT NOT NULL, PRIMARY KEY (connection_id, position));\r\n" +
             "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT);\r\n" +
             "CREATE TABLE IF NOT EXISTS secrets (account TEXT PRIMARY KEY, blob BLOB NOT NULL);");
    }

    public static LocalStore Open(string path)
    {
        // Creates the parent folder before SQLite creates the file. The path must contain a folder
        // part, since the result of GetDirectoryName is treated as non-null.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        return new LocalStore(path);
    }

    public void Dispose() => _db.Dispose();

    // --- helpers -------------------------------------------------------------

    private static string Id(Guid g) => g.ToString("D").ToUpperInvariant();

    /// <summary>
    /// Binds each (name, value) pair as a parameter, turning null into DBNull so it is stored as
    /// SQL NULL.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Maps every row while the lock is still held, so the list is complete before another thread
    /// can use the connection.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(map(r));
            return list;
        }
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
            var value = cmd.ExecuteScalar();
            // A missing row and a NULL column both come back as null, so callers cannot tell the
            // two apart.
            return value is DBNull ? null : value;
        }
    }

    // --- connections (sort drives list order) ---------------------------------

    public IReadOnlyList<ConnectionConfig> LoadConnections() =>
        Query("SELECT json FROM connections ORDER BY sort, rowid", r => Json.Deserialize<ConnectionConfig>(r.GetString(0)));

    /// <summary>
    /// A new connection goes to the end of the list: with sorts 0, 1 and 2 present it gets 3, and
    /// in an empty table coalesce gives 0 + 1 = 1. On an existing id only the JSON is replaced, so
    /// the position set by SaveOrder is kept.
    /// </summary>
    public void Save(ConnectionConfig c) => Exec(
        "INSERT INTO connections (id, json, sort) VALUES (@id, @json, (SELECT coalesce(max(sort), 0) + 1 FROM connections)) " +
        "ON CONFLICT(id) DO UPDATE SET json = excluded.json",
        ("@id", Id(c.Id)), ("@json", Json.Serialize(c)));

    /// <summary>
    /// Rewrites sort as 0, 1, 2… in the order given, inside one transaction so a failure leaves the
    /// old order. Ids with no row update nothing, and connections left out keep their old sort
    /// value.
    /// </summary>
    public void SaveOrder(IEnumerable<Guid> ids)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            int pos = 0;
            foreach (var id in ids)
            {
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE connections SET sort = @s WHERE id = @id";
                cmd.Parameters.AddWithValue("@s", pos++);
                cmd.Parameters.AddWithValue("@id", Id(id));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public void Delete(Guid id)
    {
        // Connection removal also removes its stored secrets and workspace state.
        lock (_gate)
        {
            // All four deletes share one transaction, so a failure part way through leaves the
            // connection and its related rows as they were.
            using var tx = _db.BeginTransaction();
            void ExecInTransaction(string sql, params (string, object?)[] args)
            {
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            ExecInTransaction("DELETE FROM connections WHERE id = @id", ("@id", Id(id)));
            ExecInTransaction("DELETE FROM workspace WHERE connection_id = @id", ("@id", Id(id)));
            // Matches secret accounts of the form "<id>/…", lowercasing both sides so the GUID's
            // case does not matter.
            ExecInTransaction("DELETE FROM secrets WHERE lower(account) LIKE lower(@id) || '/%'", ("@id", id.ToString()));
            // This settings key uses the default lowercase GUID text, not the uppercase form that
            // Id produces.
            ExecInTransaction("DELETE FROM settings WHERE key = @k", ("@k", $"selectedTab.{id}"));
            tx.Commit();
        }
    }

    // --- query history (records SQL, time, duration, result, error) ----------

    public long AddHistory(HistoryEntry e)
    {
        // started_at is stored as fractional Unix seconds, so 1,700,000,000,250 ms becomes
        // 1700000000.25. RETURNING id hands the new autoincrement key back through ExecuteScalar.
        var sql = "INSERT INTO query_history (connection_id, sql, started_at, duration_ms, ok, error, row_count) " +
                  "VALUES (@c, @s, @t, @d, @ok, @e, @n) RETURNING id";
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@c", e.ConnectionId is { } g ? Id(g) : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@s", e.Sql);
            cmd.Parameters.AddWithValue("@t", e.StartedAt.ToUnixTimeMilliseconds() / 1000.0);
            cmd.Parameters.AddWithValue("@d", e.DurationMs);
            cmd.Parameters.AddWithValue("@ok", e.Ok ? 1 : 0);
            cmd.Parameters.AddWithValue("@e", (object?)e.Error ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@n", (object?)e.RowCount ?? DBNull.Value);
            return (long)cmd.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// Adds optional filters to the base query. A non-blank search is trimmed and wrapped in % for
    /// a substring match, and a connection id limits results to that connection. Results come
    /// newest first by id, capped at limit.
    /// </summary>
    public IReadOnlyList<HistoryEntry> History(string? search = null, Guid? connectionId = null, int limit = 500)
    {
        var sql = "SELECT id, connection_id, sql, started_at, duration_ms, ok, error, row_count FROM query_history WHERE 1=1";
        var args = new List<(string, object?)>();
        if (!string.IsNullOrWhiteSpace(search)) { sql += " AND sql LIKE @q"; args.Add(("@q", "%" + search.Trim() + "%")); }
        if (connectionId is { } cid) { sql += " AND connection_id = @c"; args.Add(("@c", Id(cid))); }
        sql += $" ORDER BY id DESC LIMIT {limit}";
        // started_at is multiplied back to milliseconds and rounded, so 1700000000.25 returns to
        // the same millisecond.
        return Query(sql, r => new HistoryEntry(
            r.GetInt64(0), r.IsDBNull(1) ? null : Guid.Parse(r.GetString(1)), r.GetString(2),
            DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(r.GetDouble(3) * 1000)),
            r.GetInt32(4), r.GetInt32(5) == 1, r.IsDBNull(6) ? null : r.GetString(6),
            r.IsDBNull(7) ? null : r.GetInt32(7)), args.ToArray());
    }

    public void DeleteHistory(long id) => Exec("DELETE FROM query_history WHERE id = @id", ("@id", id));
    public void ClearHistory() => Exec("DELETE FROM query_history");

    // --- saved queries --------------------------------------------------------

    public IReadOnlyList<SavedQuery> SavedQueries() => Query(
        "SELECT id, connection_id, name, sql, updated_at FROM saved_queries ORDER BY lower(name)",
        r => new SavedQuery
        {
            Id = Guid.Parse(r.GetString(0)),
            ConnectionId = r.IsDBNull(1) ? null : Guid.Parse(r.GetString(1)),
            Name = r.GetString(2), Sql = r.GetString(3),
            UpdatedAt = DateTimeOffset.FromUnixTimeMilliseconds((long)(r.GetDouble(4) * 1000)),
        });

    /// <summary>
    /// updated_at is always set to the current time on save; the UpdatedAt value on q is not
    /// written.
    /// </summary>
    public void Save(SavedQuery q) => Exec(
        "INSERT INTO saved_queries (id, connection_id, name, sql, updated_at) VALUES (@id, @c, @n, @s, @t) " +
        "ON CONFLICT(id) DO UPDATE SET connection_id = excluded.connection_id, name = excluded.name, sql = excluded.sql, updated_at = excluded.updated_at",
        ("@id", Id(q.Id)), ("@c", q.ConnectionId is { } c ? Id(c) : null), ("@n", q.Name), ("@s", q.Sql),
        ("@t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0));

    public void DeleteSavedQuery(Guid id) => Exec("DELETE FROM saved_queries WHERE id = @id", ("@id", Id(id)));

    // --- workspaces (UI state) ------------------------------------------------

    /// <summary>Persistable JSON blobs (one per tab, in order). The tab model owns their shape.</summary>
    public IReadOnlyList<string> WorkspaceJson(Guid connectionId) => Query(
        "SELECT json FROM workspace WHERE connection_id = @c ORDER BY position",
        r => r.GetString(0), ("@c", Id(connectionId)));

    /// <summary>
    /// Replaces all tabs of one connection by deleting its rows and inserting the list at positions
    /// 0..n-1. Both steps run in one transaction, so a failure leaves the old tabs in place. An
    /// empty list simply clears them.
    /// </summary>
    public void SaveWorkspaceJson(IReadOnlyList<string> tabs, Guid connectionId)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            using (var del = _db.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM workspace WHERE connection_id = @c"; del.Parameters.AddWithValue("@c", Id(connectionId)); del.ExecuteNonQuery(); }
            for (int i = 0; i < tabs.Count; i++)
            {
                using var ins = _db.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO workspace (connection_id, position, json) VALUES (@c, @p, @j)";
                ins.Parameters.AddWithValue("@c", Id(connectionId));
                ins.Parameters.AddWithValue("@p", i);
                ins.Parameters.AddWithValue("@j", tabs[i]);
                ins.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    // --- settings -------------------------------------------------------------

    public string? Setting(string key) => Scalar("SELECT value FROM settings WHERE key = @k", ("@k", key)) as string;

    public void SetSetting(string key, string? value)
    {
        // A null value removes the key, so Setting then returns null, just as for a key that was
        // never set.
        if (value is null) Exec("DELETE FROM settings WHERE key = @k", ("@k", key));
        else Exec("INSERT INTO settings (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("@k", key), ("@v", value));
    }

    // --- secrets (blob per account) -------------------------------------------

    public byte[]? SecretBlob(string account) => Scalar("SELECT blob FROM secrets WHERE account = @a", ("@a", account)) as byte[];
    public void SetSecretBlob(string account, byte[]? blob)
    {
        // A null blob deletes the account's row; otherwise the blob is inserted or replaces the
        // existing one.
        if (blob is null) Exec("DELETE FROM secrets WHERE account = @a", ("@a", account));
        else Exec("INSERT INTO secrets (account, blob) VALUES (@a, @b) ON CONFLICT(account) DO UPDATE SET blob = excluded.blob", ("@a", account), ("@b", blob));
    }
}
