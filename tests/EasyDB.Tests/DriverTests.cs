using EasyDB.App.ViewModels;
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>
/// The three SQL engines as a session uses them: opened by ConnectionFactory with the password
/// from the secret store, against the test servers tests/run.sh starts (SQLite on a temp file).
/// </summary>
public class DriverTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-drivers-").FullName;
    readonly string _id = Guid.NewGuid().ToString("N")[..8];
    public void Dispose() => Directory.Delete(_dir, true);

    internal static int Port(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var p) ? p : fallback;

    internal static ConnectionConfig Config(DatabaseKind kind, string dir)
    {
        var c = ConnectionConfig.Create(kind, kind.ToString());
        (c.Host, c.Database, c.User, c.FilePath) = ("127.0.0.1", "easydb_test", "easydb", Path.Combine(dir, "test.sqlite"));
        c.Port = kind == DatabaseKind.Postgres ? Port("EASYDB_TEST_PG_PORT", 55432) : Port("EASYDB_TEST_MY_PORT", 53306);
        return c;
    }

    /// <summary>Saves the password with SecretStore and opens through ConnectionFactory, which reads it back.</summary>
    async Task<IDatabaseConnection> Open(DatabaseKind kind, bool readOnly = false)
    {
        var c = Config(kind, _dir);
        c.ReadOnly = readOnly;
        using var store = LocalStore.Open(Path.Combine(_dir, "store.sqlite"));
        var secrets = new SecretStore(store, _ => { });
        secrets.Set(SecretAccount.DbPassword(c.Id), "easydb");
        return (await ConnectionFactory.OpenAsync(c, secrets, null, default)).Connection;
    }

    /// <summary>A session as the window opens it: added to the app with its password saved, then connected.</summary>
    internal static async Task<SessionViewModel> Connect(AppViewModel app, ConnectionConfig config)
    {
        app.Secrets.Set(SecretAccount.DbPassword(config.Id), "easydb");
        var session = new SessionViewModel(config, app);
        app.Sessions.Add(session);
        await session.ConnectAsync();
        Assert.True(session.IsConnected, session.Failure);
        return session;
    }

    public static TheoryData<DatabaseKind> Engines => [DatabaseKind.Postgres, DatabaseKind.Mysql, DatabaseKind.Sqlite];

    static string Schema(DatabaseKind k) => k switch { DatabaseKind.Postgres => "public", DatabaseKind.Mysql => "easydb_test", _ => "main" };

    [Theory, MemberData(nameof(Engines))]
    public async Task Structure_of_a_new_table_reads_back(DatabaseKind kind)
    {
        await using var db = await Open(kind);
        string t = "drv_t_" + _id, n = "drv_n_" + _id, ix = "drv_ix_" + _id, extra = "drv_x_" + _id;
        // One object each engine lists: a function with its arguments, a trigger on its table, an index.
        var (create, drop, objectKind, detail, ddl) = kind switch
        {
            DatabaseKind.Postgres => ($"CREATE FUNCTION {extra}(a integer, b text) RETURNS int LANGUAGE sql AS 'SELECT a'", $"DROP FUNCTION {extra}",
                ObjectKind.Function, "a integer, b text", "CREATE OR REPLACE FUNCTION"),
            DatabaseKind.Mysql => ($"CREATE TRIGGER {extra} BEFORE INSERT ON {t} FOR EACH ROW SET NEW.v = 'y'", "SELECT 1",
                ObjectKind.Trigger, t, "CREATE DEFINER"),
            _ => ("SELECT 1", "SELECT 1", ObjectKind.Index, t, $"CREATE INDEX {ix}"),
        };
        Assert.All(await db.ExecuteAsync($"""
            CREATE TABLE {t} (id INT PRIMARY KEY, v VARCHAR(20) DEFAULT 'x' NOT NULL);
            CREATE INDEX {ix} ON {t} (v);
            CREATE TABLE {n} (a INT);
            CREATE VIEW {n}_v AS SELECT a FROM {n};
            {create}
            """), r => Assert.Null(r.Error));
        try
        {
            var tables = (await db.SchemaTreeAsync()).Single(s => s.Name == Schema(kind)).Tables;
            Assert.Contains(tables, x => x.Ref == new TableRef(Schema(kind), t));
            Assert.Contains(tables, x => x.Ref == new TableRef(Schema(kind), n + "_v", true));
            var table = new TableRef(Schema(kind), t);

            var cols = await db.ColumnsAsync(table);
            Assert.Equal([("id", 1), ("v", (int?)null)], cols.Select(c => (c.Name, c.PkPosition)));
            Assert.False(cols[1].Nullable);
            Assert.Contains("'x'", cols[1].DefaultValue);

            Assert.Equal(RowIdentifier.PrimaryKey(["id"]), await db.RowIdentifierAsync(table));
            Assert.Equal(kind switch { DatabaseKind.Postgres => RowIdentifier.Ctid, DatabaseKind.Mysql => RowIdentifier.None, _ => RowIdentifier.RowId },
                await db.RowIdentifierAsync(new TableRef(Schema(kind), n)));
            Assert.Equal(RowIdentifier.None, await db.RowIdentifierAsync(new TableRef(Schema(kind), n + "_v", true)));

            var indexes = await db.IndexesAsync(table);
            Assert.Equal(["id"], indexes.Single(i => i.Primary).Columns);
            Assert.Equal(["v"], indexes.Single(i => i.Name == ix).Columns);

            var tableDdl = await db.TableDdlAsync(table);
            Assert.Contains("PRIMARY KEY", tableDdl);
            // PostgreSQL's DDL ends with the index that backs no constraint, and only that one.
            if (kind == DatabaseKind.Postgres) Assert.EndsWith($");\nCREATE INDEX {ix} ON public.{t} USING btree (v);", tableDdl);
            Assert.Contains("SELECT", (await db.TableDdlAsync(new TableRef(Schema(kind), n + "_v", true))).ToUpperInvariant());

            var item = (await db.ObjectsAsync()).Single(o => o.Kind == objectKind && o.Name == (kind == DatabaseKind.Sqlite ? ix : extra));
            Assert.Equal(detail, item.Detail);
            Assert.StartsWith(ddl, await db.ObjectDdlAsync(item));
        }
        finally
        {
            await db.ExecuteAsync($"{drop}; DROP VIEW {n}_v; DROP TABLE {n}; DROP TABLE {t}");
        }
    }

    [Theory, MemberData(nameof(Engines))]
    public async Task Script_returns_each_result_with_row_limit_and_notices_and_stops_at_an_error(DatabaseKind kind)
    {
        await using var db = await Open(kind);
        string t = "drv_s_" + _id;
        try
        {
            var results = await db.ExecuteAsync($"""
                CREATE TABLE {t} (id INT PRIMARY KEY);
                INSERT INTO {t} VALUES (1), (2), (3);
                SELECT id FROM {t} ORDER BY id;
                DROP TABLE IF EXISTS drv_none_{_id};
                INSERT INTO {t} VALUES (1);
                SELECT 'never'
                """, rowLimit: 2);
            Assert.Equal(5, results.Count);
            Assert.Equal(3, results[1].AffectedRows);
            Assert.Equal(["1", "2"], results[2].Rows.Select(r => r.Values[0]));
            Assert.True(results[2].Truncated);
            Assert.Null(results[3].Error);
            var error = results[4].Error!;
            Assert.Equal(kind switch { DatabaseKind.Postgres => "23505", DatabaseKind.Mysql => "23000", _ => "1555" }, error.SqlState);
            Assert.False(error.Cancelled);
            // The server's word on the skipped DROP comes with the last result; SQLite says nothing.
            if (kind != DatabaseKind.Sqlite) Assert.Contains(results[4].Notices, s => s.Contains($"drv_none_{_id}"));
            if (kind == DatabaseKind.Postgres) Assert.Contains("(id)=(1)", error.Detail);
        }
        finally
        {
            await db.ExecuteAsync($"DROP TABLE {t}");
        }
    }

    [Theory, MemberData(nameof(Engines))]
    public async Task Read_only_connection_refuses_a_write(DatabaseKind kind)
    {
        File.WriteAllBytes(Path.Combine(_dir, "test.sqlite"), []);
        await using var db = await Open(kind, readOnly: true);
        var result = Assert.Single(await db.ExecuteAsync($"CREATE TABLE drv_ro_{_id} (a INT)"));
        Assert.Equal(kind == DatabaseKind.Sqlite ? "8" : "25006", result.Error?.SqlState);
    }
}
