using System.Data.Common;
using EasyDB.Core.Model;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace EasyDB.Core.Drivers;

/// <summary>SQLite connection to the file at the config's FilePath. Its one schema is "main".</summary>
public sealed class SqliteDbConnection : DbConnectionBase
{
    private SqliteDbConnection(SqliteConnection c) : base(c) => ServerInfo = "SQLite " + c.ServerVersion;

    public override DatabaseKind Kind => DatabaseKind.Sqlite;
    public override string ServerInfo { get; }

    public static async Task<SqliteDbConnection> OpenAsync(ConnectionConfig config, CancellationToken ct)
    {
        var b = new SqliteConnectionStringBuilder
        {
            DataSource = config.FilePath,
            // A read-only connection is refused every write by SQLite itself.
            Mode = config.ReadOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            // Pooling is off so closing the connection closes the file for real.
            Pooling = false,
            // Foreign keys are enforced, so a broken reference fails with code 787.
            ForeignKeys = true,
        };
        var c = new InterruptibleConnection(b.ToString());
        try
        {
            await c.OpenAsync(ct);
            return new SqliteDbConnection(c);
        }
        catch
        {
            await c.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Microsoft.Data.Sqlite's SqliteCommand.Cancel does nothing, so the commands of this
    /// connection cancel by interrupting the connection: the running statement then fails with
    /// SQLITE_INTERRUPT. With no statement running, the interrupt has no effect.
    /// </summary>
    private sealed class InterruptibleConnection(string connectionString) : SqliteConnection(connectionString)
    {
        public override SqliteCommand CreateCommand() =>
            new InterruptibleCommand { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };
    }

    private sealed class InterruptibleCommand : SqliteCommand
    {
        public override void Cancel()
        {
            if (Connection?.Handle is { } handle)
                raw.sqlite3_interrupt(handle);
        }
    }

    protected override DatabaseError MapError(DbException e)
    {
        // The extended result code (e.g. 2067 for a UNIQUE constraint) stands in for the SQL state;
        // primary code 9 is SQLITE_INTERRUPT, the answer to Cancel.
        if (e is SqliteException s)
            return new DatabaseError(s.Message, SqlState: s.SqliteExtendedErrorCode.ToString(), Cancelled: s.SqliteErrorCode == 9);
        return new DatabaseError(e.Message);
    }

    /// <summary>The schema's catalog table; "main" when the table names no schema.</summary>
    private string Master(string? schema) => Dialect.QuoteIdentifier(schema ?? "main") + ".sqlite_master";

    /// <summary>The table's schema ("main" when it names none) and name, bound as @s and @n.</summary>
    private static Dictionary<string, object> Names(TableRef t) => new() { ["s"] = t.Schema ?? "main", ["n"] = t.Name };

    // ---- Object tree ----

    public override async Task<IReadOnlyList<SchemaInfo>> SchemaTreeAsync(CancellationToken ct)
    {
        // Tables before views, each by name; SQLite's own tables are left out. SQLite keeps no
        // row estimate, so none is given.
        var result = await QueryAsync(
            $"SELECT name, type = 'view' FROM {Master(null)} WHERE type IN ('table', 'view') AND substr(name, 1, 7) <> 'sqlite_' ORDER BY type = 'view', name", ct);
        return [new SchemaInfo("main", result.Rows.Select(x => new TableInfo(new TableRef("main", x.Values[0]!, x.Values[1] == "1"), null)).ToList())];
    }

    public override async Task<IReadOnlyList<ColumnInfo>> ColumnsAsync(TableRef t, CancellationToken ct)
    {
        // table_info gives cid, name, type, notnull, dflt_value and pk, the column's 1-based place
        // within the primary key (0 outside it).
        var result = await QueryAsync("SELECT * FROM pragma_table_info(@n, @s)", Names(t), ct);
        return result.Rows.Select(x => new ColumnInfo(
            x.Values[1]!,
            x.Values[2] ?? "",
            x.Values[3] == "0",
            x.Values[4],
            x.Values[5] is "0" or null ? null : int.Parse(x.Values[5]!),
            int.Parse(x.Values[0]!) + 1)).ToList();
    }

    public override async Task<RowIdentifier> RowIdentifierAsync(TableRef t, CancellationToken ct)
    {
        // Views have no rowid. A WITHOUT ROWID table always has a primary key, so every table
        // without one has a rowid.
        if (t.IsView)
            return RowIdentifier.None;
        var pk = (await ColumnsAsync(t, ct)).Where(c => c.PkPosition is not null).OrderBy(c => c.PkPosition!.Value)
            .Select(c => c.Name).ToList();
        return pk.Count > 0 ? RowIdentifier.PrimaryKey(pk) : RowIdentifier.RowId;
    }

    public override async Task<IReadOnlyList<IndexInfo>> IndexesAsync(TableRef t, CancellationToken ct)
    {
        // Column names are newline-separated, since names may hold commas; an expression column
        // has no name and is left out. An INTEGER PRIMARY KEY is the rowid itself and has no index.
        var result = await QueryAsync(
            $"""
            SELECT il.name, il."unique", il.origin, m.sql,
              (SELECT group_concat(ii.name, char(10) ORDER BY ii.seqno) FROM pragma_index_info(il.name, @s) ii)
            FROM pragma_index_list(@n, @s) il LEFT JOIN {Master(t.Schema)} m ON m.type = 'index' AND m.name = il.name
            ORDER BY il.origin = 'pk' DESC, il.name
            """, Names(t), ct);
        return result.Rows.Select(x =>
        {
            var cols = (x.Values[4] ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            bool primary = x.Values[2] == "pk";
            // Indexes SQLite made for a PRIMARY KEY or UNIQUE constraint have no SQL of their own.
            string definition = x.Values[3] ?? (primary ? "PRIMARY KEY" : "UNIQUE") + " (" + string.Join(", ", cols) + ")";
            return new IndexInfo(x.Values[0]!, cols, x.Values[1] == "1", primary, definition);
        }).ToList();
    }

    /// <summary>The CREATE statement SQLite keeps; indexes and triggers are separate objects.</summary>
    public override async Task<string> TableDdlAsync(TableRef t, CancellationToken ct)
    {
        var r = await QueryAsync(
            $"SELECT sql FROM {Master(t.Schema)} WHERE type IN ('table', 'view') AND name = @n", Names(t), ct);
        return r.Rows.FirstOrDefault()?.Values[0] is { } sql ? sql + ";" : "";
    }

    // ---- DDL retrieval (triggers, indexes) ----

    public override async Task<IReadOnlyList<DbObject>> ObjectsAsync(CancellationToken ct)
    {
        // Indexes SQLite made for a constraint have no SQL and come with the table. Both kinds
        // carry their table's name as the detail.
        var r = await QueryAsync(
            $"SELECT type, name, tbl_name FROM {Master(null)} WHERE type IN ('index', 'trigger') AND sql IS NOT NULL ORDER BY type, tbl_name, name", ct);
        return r.Rows.Select(x => new DbObject(x.Values[0] == "index" ? ObjectKind.Index : ObjectKind.Trigger,
            "main", x.Values[1]!, x.Values[2] ?? "")).ToList();
    }

    public override async Task<string> ObjectDdlAsync(DbObject o, CancellationToken ct)
    {
        string type = o.Kind switch { ObjectKind.Index => "index", ObjectKind.Trigger => "trigger", _ => "" };
        // SQLite has no functions, procedures or events; those return an empty script.
        if (type.Length == 0)
            return "";
        var r = await QueryAsync(
            $"SELECT sql FROM {Master(o.Schema)} WHERE type = @type AND name = @n", new() { ["type"] = type, ["n"] = o.Name }, ct);
        return r.Rows.FirstOrDefault()?.Values[0] is { } sql ? sql + ";" : "";
    }
}
