/*
 * Wraps a MySqlConnector connection for MySQL and MariaDB. The static OpenAsync builds an unpooled
 * session, optionally makes it read-only, and only then hands it to the private constructor. After
 * each statement, the AfterStatementAsync override copies any server warnings into Notices. The
 * catalog methods read information_schema or SHOW CREATE output through QueryAsync, quoting names
 * with Dialect. They turn the string cells of each QueryResult row into schema, column, index and
 * object descriptions, while MapError turns driver exceptions into DatabaseError values.
 */
using System.Data;
using System.Data.Common;
using EasyDB.Core.Model;
using MySqlConnector;
using SslMode = EasyDB.Core.Model.SslMode;

namespace EasyDB.Core.Drivers;

/// <summary>MySQL / MariaDB connection.</summary>
public sealed class MySqlDbConnection : DbConnectionBase
{
    /// <summary>
    /// Reading ServerVersion needs an open connection, so the constructor is private and reached
    /// only from OpenAsync after the open succeeds. A version string containing "MariaDB" in any
    /// case gets the "MariaDB " prefix, and any other gets "MySQL ".
    /// </summary>
    private MySqlDbConnection(MySqlConnection c) : base(c)
    {
        string sv = c.ServerVersion;
        ServerInfo = sv.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? "MariaDB " + sv : "MySQL " + sv;
    }

    public override DatabaseKind Kind => DatabaseKind.Mysql;
    public override string ServerInfo { get; }

    public static async Task<MySqlDbConnection> OpenAsync(
        ConnectionConfig config, string host, int port, string? password, CancellationToken ct)
    {
        // ConnectionTimeout is in seconds and a DefaultCommandTimeout of 0 means commands never
        // time out. AllowUserVariables lets SQL use @name variables without the driver treating
        // them as parameters. Any SslMode other than the three listed falls back to Preferred.
        var b = new MySqlConnectionStringBuilder
        {
            Server = host,
            Port = (uint)port,
            Database = config.Database,
            UserID = config.User,
            Password = password ?? "",
            ConnectionTimeout = 10,
            DefaultCommandTimeout = 0,

            // Pooling is disabled: session variables must not leak onto
            // pooled sessions.
            Pooling = false,
            AllowUserVariables = true,
            AllowLoadLocalInfile = false,
            ApplicationName = "EasyDB",
            SslMode = config.SslMode switch
            {
                SslMode.Disable => MySqlSslMode.None,
                SslMode.Require => MySqlSslMode.Required,
                SslMode.VerifyFull => MySqlSslMode.VerifyFull,
                _ => MySqlSslMode.Preferred,
            }
        };
        // The CA file is set only for a non-empty path, so the driver's default certificate
        // handling applies otherwise.
        if (config.SslRootCert.Length > 0)
            b.SslCa = config.SslRootCert;
        var c = new MySqlConnection(b.ConnectionString);
        // If opening, the read-only command or the constructor throws, the connection is disposed
        // before rethrowing, so a failed open leaves no session behind.
        try
        {
            await c.OpenAsync(ct);
            if (config.ReadOnly)
            {
                // Enforced server-side; the connection is not pooled, so it
                // sticks until the session is closed.
                await using var cmd = c.CreateCommand();
                cmd.CommandText = "SET SESSION TRANSACTION READ ONLY";
                await cmd.ExecuteNonQueryAsync(ct);
            }
            return new MySqlDbConnection(c);
        }
        catch
        {
            await c.DisposeAsync();
            throw;
        }
    }

    protected override DatabaseError MapError(DbException e)
    {
        if (e is MySqlException mex)
        {
            // 2006 and 2013 are the client errors for a server that has gone away or a lost
            // connection. For these, the numeric code replaces the SQLSTATE in the error's code
            // slot. The last argument flags a query interrupted by the server.
            bool reconnect = mex.Number is 2006 or 2013;
            return new DatabaseError(
                mex.Message,
                null,
                null,
                reconnect ? mex.Number.ToString() : mex.SqlState,
                null,
                mex.ErrorCode == MySqlErrorCode.QueryInterrupted);
        }
        // Exceptions that are not MySqlException carry only their message.
        return new DatabaseError(e.Message);
    }

    // ---- Warnings (MariaDB/MySQL "ignore and continue") ----

    protected override async ValueTask AfterStatementAsync(CancellationToken ct)
    {
        var conn = (MySqlConnection)Connection;
        await using var count = conn.CreateCommand();
        count.CommandText = "SELECT @@warning_count";
        // Convert.ToInt64 accepts whichever integer type the driver boxes for the scalar.
        long n = Convert.ToInt64(await count.ExecuteScalarAsync(ct));
        if (n == 0)
            return;
        await using (var w = conn.CreateCommand())
        {
            // SHOW WARNINGS columns are Level, Code and Message, so each note reads like "Warning
            // 1265: Data truncated ...".
            w.CommandText = "SHOW WARNINGS";
            await using var r = await w.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                Notices.Add($"{r.GetString(0)} {r.GetInt32(1)}: {r.GetString(2)}");
        }
        // SHOW WARNINGS does not reset @@warning_count: overwrite it with a
        // warning-free counter-read, so the flag is clean before the next query.
        await using var clear = conn.CreateCommand();
        clear.CommandText = "SELECT 1 FROM information_schema.tables LIMIT 0";
        await clear.ExecuteScalarAsync(ct);
    }

    // ---- Object tree ----

    public override async Task<IReadOnlyList<SchemaInfo>> SchemaTreeAsync(CancellationToken ct)
    {
        // The LEFT JOIN keeps schemas with no tables as a single row with null table fields. The
        // ORDER BY puts the current database first, then sorts by schema name, with base tables
        // before views and then by name.
        QueryResult result = await QueryAsync(
            """
            SELECT s.schema_name, t.table_name, t.table_type = 'VIEW', t.table_rows
            FROM information_schema.schemata s LEFT JOIN information_schema.tables t ON t.table_schema = s.schema_name
            WHERE s.schema_name NOT IN ('information_schema', 'performance_schema', 'mysql', 'sys')
            ORDER BY s.schema_name = DATABASE() DESC, s.schema_name, t.table_type <> 'BASE TABLE', t.table_name
            """, ct);
        // GroupBy keeps groups in first-appearance order, so the SQL ordering survives. Null table
        // rows are dropped, leaving an empty table list for an empty schema. A null or non-numeric
        // table_rows becomes a null count.
        return result.Rows.GroupBy(x => x.Values[0]!).Select(g => new SchemaInfo(g.Key, g
            .Where(x => x.Values[1] is not null)
            .Select(x => new TableInfo(
                new TableRef(g.Key, x.Values[1]!, x.Values[2] == "1"),
                long.TryParse(x.Values[3], out long n) ? n : null)).ToList())).ToList();
    }

    public override async Task<IReadOnlyList<ColumnInfo>> ColumnsAsync(TableRef t, CancellationToken ct)
    {
        var result = await QueryAsync(
            "SELECT column_name, column_type, is_nullable = 'YES', column_default, column_key = 'PRI', ordinal_position\r\n" +
            "FROM information_schema.columns WHERE table_schema = " + Dialect.QuoteLiteral(t.Schema ?? Connection.Database) + " AND table_name = " + Dialect.QuoteLiteral(t.Name) + "\r\n" +
            "ORDER BY ordinal_position", ct);
        // pkPos is captured by the lambda and numbers primary-key columns 1, 2, … in
        // ordinal_position order. For columns id (PRI), name, tenant (PRI), id gets 1 and tenant
        // gets 2. ToList enumerates exactly once, so the counter is not re-run.
        int pkPos = 0;
        return result.Rows.Select(x => new ColumnInfo(
            x.Values[0]!,
            x.Values[1]!,
            x.Values[2] == "1",
            x.Values[3],
            x.Values[4] == "1" ? ++pkPos : null,
            int.Parse(x.Values[5]))).ToList();
    }

    public override async Task<IReadOnlyList<IndexInfo>> IndexesAsync(TableRef t, CancellationToken ct)
    {
        // Statistics rows are one per index column. Grouping gives one row per index, with
        // MIN(non_unique) = 0 meaning unique and the columns joined in key order, and PRIMARY is
        // sorted first.
        var result = await QueryAsync(
            "SELECT index_name, MIN(non_unique), GROUP_CONCAT(column_name ORDER BY seq_in_index SEPARATOR ','), MIN(index_type)\r\n" +
            "FROM information_schema.statistics WHERE table_schema = " + Dialect.QuoteLiteral(t.Schema ?? Connection.Database) + " AND table_name = " + Dialect.QuoteLiteral(t.Name) + "\r\n" +
            "GROUP BY index_name ORDER BY index_name = 'PRIMARY' DESC, index_name", ct);
        return result.Rows.Select(x =>
        {
            var cols = (x.Values[2] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            bool unique = x.Values[1] == "0";
            string name = x.Values[0] ?? "";
            // A non-unique BTREE index ix on a, b becomes INDEX ix (a, b) USING BTREE, with the
            // names quoted by Dialect.
            string definition = name == "PRIMARY"
                ? "PRIMARY KEY (" + string.Join(", ", cols.Select(c => Dialect.QuoteIdentifier(c))) + ")"
                : $"{(unique ? "UNIQUE " : "")}INDEX {Dialect.QuoteIdentifier(name)} ({string.Join(", ", cols.Select(c => Dialect.QuoteIdentifier(c)))}) USING {x.Values[3] ?? "BTREE"}";
            return new IndexInfo(name, cols, unique, name == "PRIMARY", definition);
        }).ToList();
    }

    public override async Task<string> TableDdlAsync(TableRef t, CancellationToken ct)
    {
        string qualified = Dialect.Qualified(new TableRef(t.Schema ?? Connection.Database, t.Name, t.IsView));
        var r = await QueryAsync("SHOW CREATE " + (t.IsView ? "VIEW" : "TABLE") + " " + qualified, ct);
        var row = r.Rows.FirstOrDefault();
        // The statement is in the second column of SHOW CREATE. With no row the result is an empty
        // string.
        return row is not null && row.Values.Length > 1 ? row.Values[1] + ";" : "";
    }

    /// <summary>
    /// Views get no row identifier. Tables use their primary-key columns in PkPosition order, or
    /// None when there is no key.
    /// </summary>
    public override async Task<RowIdentifier> RowIdentifierAsync(TableRef t, CancellationToken ct)
    {
        if (t.IsView)
            return RowIdentifier.None;
        var pk = (await ColumnsAsync(t, ct)).Where(c => c.PkPosition is not null).OrderBy(c => c.PkPosition!.Value)
            .Select(c => c.Name).ToList();
        return pk.Count > 0 ? RowIdentifier.PrimaryKey(pk) : RowIdentifier.None;
    }

    // ---- DDL retrieval (functions, triggers, events) ----

    public override async Task<IReadOnlyList<DbObject>> ObjectsAsync(CancellationToken ct)
    {
        // Results are appended as routines, then triggers, then events. Triggers are ordered by
        // schema, table, then name, and their table name fills the same field that holds an
        // event's status.
        var output = new List<DbObject>();
        const string userSchema = "NOT IN ('information_schema','performance_schema','mysql','sys')";
        var routines = await QueryAsync("SELECT routine_schema, routine_name, routine_type " +
                                        "FROM information_schema.routines WHERE routine_schema " + userSchema + " ORDER BY 1, 2", ct);
        // routine_type is FUNCTION or PROCEDURE.
        output.AddRange(routines.Rows.Select(r => new DbObject(r.Values[2] == "PROCEDURE" ? ObjectKind.Procedure : ObjectKind.Function,
            r.Values[0]!, r.Values[1]!, "", "")));
        var triggers = await QueryAsync("SELECT trigger_schema, trigger_name, event_object_table " +
                                        "FROM information_schema.triggers WHERE trigger_schema " + userSchema + " ORDER BY 1, 3, 2", ct);
        output.AddRange(triggers.Rows.Select(r => new DbObject(ObjectKind.Trigger, r.Values[0]!, r.Values[1]!, r.Values[2] ?? "", "")));
        var events = await QueryAsync("SELECT event_schema, event_name, status " +
                                      "FROM information_schema.events ORDER BY 1, 2", ct);
        output.AddRange(events.Rows.Select(r => new DbObject(ObjectKind.Event, r.Values[0]!, r.Values[1]!, r.Values[2] ?? "", "")));
        return output;
    }

    public override async Task<string> ObjectDdlAsync(DbObject o, CancellationToken ct)
    {
        string kind = o.Kind switch
        {
            ObjectKind.Function => "FUNCTION",
            ObjectKind.Procedure => "PROCEDURE",
            ObjectKind.Trigger => "TRIGGER",
            ObjectKind.Event => "EVENT",
            _ => "",
        };
        // Unknown kinds return an empty string without querying the server.
        if (kind.Length == 0)
            return "";
        var r = await QueryAsync("SHOW CREATE " + kind + " " + Dialect.Qualified(new TableRef(o.Schema ?? Connection.Database, o.Name, false)), ct);
        // SHOW CREATE returns one row; the statement is in column 2
        // (FUNCTION/PROCEDURE: "Create <Kind>", TRIGGER: "SQL Original Statement"),
        // for EVENT in column 3 ("Create Event").
        int col = o.Kind == ObjectKind.Event ? 3 : 2;
        var row = r.Rows.FirstOrDefault();
        // Trailing semicolons are trimmed and exactly one is added, so "... END;;" becomes "...
        // END;". A missing row or column gives an empty string.
        return row is not null && row.Values.Length > col ? (row.Values[col] ?? "").TrimEnd(';') + ";" : "";
    }
}
