using System.Data.Common;
using EasyDB.Core.Model;
using Npgsql;
using SslMode = EasyDB.Core.Model.SslMode;

namespace EasyDB.Core.Drivers;

/// <summary>PostgreSQL connection.</summary>
public sealed class PostgresDbConnection : DbConnectionBase
{
    private PostgresDbConnection(NpgsqlConnection c) : base(c)
    {
        ServerInfo = "PostgreSQL " + c.ServerVersion;
        // NOTICE, WARNING and the like arrive while a statement runs and go out with its result.
        c.Notice += (_, e) => Notices.Add($"{e.Notice.Severity}: {e.Notice.MessageText}");
    }

    public override DatabaseKind Kind => DatabaseKind.Postgres;
    public override string ServerInfo { get; }

    /// <summary>Schemas PostgreSQL keeps for itself; user schemas cannot start with "pg_".</summary>
    private const string UserSchema = "n.nspname NOT LIKE 'pg\\_%' AND n.nspname <> 'information_schema'";

    public static async Task<PostgresDbConnection> OpenAsync(
        ConnectionConfig config, string host, int port, string? password, CancellationToken ct)
    {
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = config.Database,
            Username = config.User,
            Password = password,
            Timeout = 10,
            CommandTimeout = 0,
            // Pooling is disabled: session settings must not leak onto pooled sessions.
            Pooling = false,
            ApplicationName = "EasyDB",
            // The server's DETAIL (e.g. the duplicate key) is part of the error the user sees.
            IncludeErrorDetail = true,
            SslMode = config.SslMode switch
            {
                SslMode.Disable => Npgsql.SslMode.Disable,
                SslMode.Require => Npgsql.SslMode.Require,
                SslMode.VerifyFull => Npgsql.SslMode.VerifyFull,
                _ => Npgsql.SslMode.Prefer,
            },
        };
        // An empty path means no custom CA; the driver's default trust then applies.
        if (config.SslRootCert.Length > 0)
            b.RootCertificate = config.SslRootCert;
        var c = new NpgsqlConnection(b.ConnectionString);
        try
        {
            await c.OpenAsync(ct);
            // Runs before the wrapper exists, so every caller sees a session that is already
            // read-only; every later transaction of the session starts read-only.
            if (config.ReadOnly)
            {
                await using var cmd = c.CreateCommand();
                cmd.CommandText = "SET SESSION CHARACTERISTICS AS TRANSACTION READ ONLY";
                await cmd.ExecuteNonQueryAsync(ct);
            }
            return new PostgresDbConnection(c);
        }
        catch
        {
            // Any failure, including the read-only SET, disposes the connection so no open session
            // is left behind.
            await c.DisposeAsync();
            throw;
        }
    }

    protected override DatabaseError MapError(DbException e)
    {
        // The server's position is 1-based within the statement (0 means it gave none), and
        // DatabaseError.Position is a character index, so one is taken off.
        if (e is PostgresException p)
            return new DatabaseError(p.MessageText, p.Detail, p.Hint, p.SqlState,
                p.Position > 0 ? p.Position - 1 : null, p.SqlState == PostgresErrorCodes.QueryCanceled);
        return new DatabaseError(e.Message);
    }

    // ---- Object tree ----

    public override async Task<IReadOnlyList<SchemaInfo>> SchemaTreeAsync(CancellationToken ct)
    {
        // The current schema sorts first, then tables before views, each by name. Partitions are
        // left out: their parent stands for them. reltuples is -1 for a table never analysed.
        var result = await QueryAsync(
            $"""
            SELECT n.nspname, c.relname, c.relkind IN ('v', 'm'), CASE WHEN c.reltuples >= 0 THEN c.reltuples::bigint END
            FROM pg_namespace n LEFT JOIN pg_class c ON c.relnamespace = n.oid AND c.relkind IN ('r', 'p', 'v', 'm', 'f') AND NOT c.relispartition
            WHERE {UserSchema}
            ORDER BY n.nspname = current_schema() DESC, n.nspname, c.relkind IN ('v', 'm'), c.relname
            """, ct);
        // A schema without tables comes as one row with a null table name, and stays with an
        // empty list.
        return result.Rows.GroupBy(x => x.Values[0]!).Select(g => new SchemaInfo(g.Key, g
            .Where(x => x.Values[1] is not null)
            .Select(x => new TableInfo(
                new TableRef(g.Key, x.Values[1]!, x.Values[2] == "true"),
                long.TryParse(x.Values[3], out long n) ? n : null)).ToList())).ToList();
    }

    /// <summary>The table bound as @t, as a regclass; without a schema the search path finds it.</summary>
    private const string RegClass = "@t::regclass";

    private Dictionary<string, object> Table(TableRef t) => new() { ["t"] = Dialect.Qualified(t) };

    public override async Task<IReadOnlyList<ColumnInfo>> ColumnsAsync(TableRef t, CancellationToken ct)
    {
        // The key position is the column's place within the primary key, counted from 1.
        var result = await QueryAsync(
            $"""
            SELECT a.attname, format_type(a.atttypid, a.atttypmod), NOT a.attnotnull, pg_get_expr(d.adbin, d.adrelid),
              (SELECT k.n FROM pg_index i, unnest(i.indkey) WITH ORDINALITY k(att, n) WHERE i.indrelid = a.attrelid AND i.indisprimary AND k.att = a.attnum),
              a.attnum
            FROM pg_attribute a LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
            WHERE a.attrelid = {RegClass} AND a.attnum > 0 AND NOT a.attisdropped
            ORDER BY a.attnum
            """, Table(t), ct);
        return result.Rows.Select(x => new ColumnInfo(
            x.Values[0]!,
            x.Values[1]!,
            x.Values[2] == "true",
            x.Values[3],
            x.Values[4] is { } pk ? int.Parse(pk) : null,
            int.Parse(x.Values[5]!))).ToList();
    }

    public override async Task<RowIdentifier> RowIdentifierAsync(TableRef t, CancellationToken ct)
    {
        // Views have no primary key and no ctid of their own, so their rows cannot be identified.
        if (t.IsView)
            return RowIdentifier.None;
        var pk = (await ColumnsAsync(t, ct)).Where(c => c.PkPosition is not null).OrderBy(c => c.PkPosition!.Value)
            .Select(c => c.Name).ToList();
        // Without a primary key the physical row address picks out the row.
        return pk.Count > 0 ? RowIdentifier.PrimaryKey(pk) : RowIdentifier.Ctid;
    }

    public override async Task<IReadOnlyList<IndexInfo>> IndexesAsync(TableRef t, CancellationToken ct)
    {
        // Key columns only (INCLUDE columns are left out); an expression stands in for a column
        // it indexes. The list is newline-separated, since names may hold commas.
        var result = await QueryAsync(
            $"""
            SELECT ic.relname, i.indisunique, i.indisprimary, pg_get_indexdef(i.indexrelid),
              array_to_string(ARRAY(SELECT coalesce(a.attname, pg_get_indexdef(i.indexrelid, k, true))
                FROM generate_series(1, i.indnkeyatts) k LEFT JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = i.indkey[k - 1]
                ORDER BY k), E'\n')
            FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid
            WHERE i.indrelid = {RegClass}
            ORDER BY i.indisprimary DESC, ic.relname
            """, Table(t), ct);
        return result.Rows.Select(x => new IndexInfo(
            x.Values[0]!,
            (x.Values[4] ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries),
            x.Values[1] == "true",
            x.Values[2] == "true",
            x.Values[3]!)).ToList();
    }

    /// <summary>
    /// A view's definition, or a table's columns and constraints followed by a CREATE INDEX for each
    /// index that backs no constraint. Triggers are separate objects (ObjectsAsync), so they are not
    /// repeated here.
    /// </summary>
    public override async Task<string> TableDdlAsync(TableRef t, CancellationToken ct)
    {
        string qualified = Dialect.Qualified(t);
        var head = await QueryAsync(
            $"SELECT c.relkind, CASE WHEN c.relkind IN ('v', 'm') THEN pg_get_viewdef(c.oid, true) END FROM pg_class c WHERE c.oid = {RegClass}", Table(t), ct);
        var row = head.Rows.FirstOrDefault();
        if (row is null)
            return "";
        if (row.Values[1] is { } view)
            return $"CREATE {(row.Values[0] == "m" ? "MATERIALIZED " : "")}VIEW {qualified} AS\n{view.TrimEnd().TrimEnd(';')};";
        // Column lines first in column order, then the constraints with the primary key first.
        // NOT NULL is spelled on the column, so PostgreSQL 18's not-null constraints are skipped.
        var lines = await QueryAsync(
            $"""
            SELECT line FROM (
              SELECT 0 AS part, a.attnum AS pos, '' AS name, quote_ident(a.attname) || ' ' || format_type(a.atttypid, a.atttypmod)
                || CASE WHEN a.attidentity <> '' THEN ' GENERATED ' || CASE a.attidentity WHEN 'a' THEN 'ALWAYS' ELSE 'BY DEFAULT' END || ' AS IDENTITY'
                        WHEN a.attgenerated <> '' THEN ' GENERATED ALWAYS AS (' || pg_get_expr(d.adbin, d.adrelid) || ') STORED'
                        WHEN d.adbin IS NOT NULL THEN ' DEFAULT ' || pg_get_expr(d.adbin, d.adrelid) ELSE '' END
                || CASE WHEN a.attnotnull THEN ' NOT NULL' ELSE '' END AS line
              FROM pg_attribute a LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
              WHERE a.attrelid = {RegClass} AND a.attnum > 0 AND NOT a.attisdropped
              UNION ALL
              SELECT CASE k.contype WHEN 'p' THEN 1 ELSE 2 END, 0, k.conname, 'CONSTRAINT ' || quote_ident(k.conname) || ' ' || pg_get_constraintdef(k.oid, true)
              FROM pg_constraint k WHERE k.conrelid = {RegClass} AND k.contype <> 'n'
            ) x ORDER BY part, pos, name
            """, Table(t), ct);
        // Then each index that backs no constraint, by name.
        var indexes = await QueryAsync(
            $"""
            SELECT pg_get_indexdef(i.indexrelid) FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid
            WHERE i.indrelid = {RegClass} AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid AND k.conrelid = i.indrelid AND k.contype IN ('p', 'u', 'x'))
            ORDER BY ic.relname
            """, Table(t), ct);
        return $"CREATE TABLE {qualified} (\n    " + string.Join(",\n    ", lines.Rows.Select(r => r.Values[0])) + "\n);"
            + string.Concat(indexes.Rows.Select(r => "\n" + r.Values[0] + ";"));
    }

    // ---- DDL retrieval (functions, procedures, triggers, indexes) ----

    public override async Task<IReadOnlyList<DbObject>> ObjectsAsync(CancellationToken ct)
    {
        var output = new List<DbObject>();
        // Functions and procedures carry their argument list as the detail and their signature as
        // the reference ObjectDdlAsync reads them by, so overloads stay apart. Aggregates and
        // whatever an extension installed are left out.
        var routines = await QueryAsync(
            $"""
            SELECT n.nspname, p.proname, p.prokind = 'p', pg_get_function_identity_arguments(p.oid), p.oid::regprocedure::text
            FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
            WHERE {UserSchema} AND p.prokind IN ('f', 'p')
              AND NOT EXISTS (SELECT 1 FROM pg_depend e WHERE e.classid = 'pg_proc'::regclass AND e.objid = p.oid AND e.deptype = 'e')
            ORDER BY 1, 2, 4
            """, ct);
        output.AddRange(routines.Rows.Select(r => new DbObject(r.Values[2] == "true" ? ObjectKind.Procedure : ObjectKind.Function,
            r.Values[0]!, r.Values[1]!, r.Values[3] ?? "", r.Values[4] ?? "")));
        // Triggers and indexes carry their table's name as the detail.
        var triggers = await QueryAsync(
            $"""
            SELECT n.nspname, t.tgname, c.relname
            FROM pg_trigger t JOIN pg_class c ON c.oid = t.tgrelid JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE {UserSchema} AND NOT t.tgisinternal
            ORDER BY 1, 3, 2
            """, ct);
        output.AddRange(triggers.Rows.Select(r => new DbObject(ObjectKind.Trigger, r.Values[0]!, r.Values[1]!, r.Values[2]!)));
        // Indexes behind a primary key, unique or exclusion constraint come with the table's DDL.
        var indexes = await QueryAsync(
            $"""
            SELECT n.nspname, ic.relname, c.relname
            FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid JOIN pg_class c ON c.oid = i.indrelid JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE {UserSchema}
              AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid AND k.conrelid = i.indrelid AND k.contype IN ('p', 'u', 'x'))
            ORDER BY 1, 3, 2
            """, ct);
        output.AddRange(indexes.Rows.Select(r => new DbObject(ObjectKind.Index, r.Values[0]!, r.Values[1]!, r.Values[2]!)));
        return output;
    }

    public override async Task<string> ObjectDdlAsync(DbObject o, CancellationToken ct)
    {
        // @t is the function's signature, the trigger's table or the index; @n the trigger's name.
        var (sql, target) = o.Kind switch
        {
            ObjectKind.Function or ObjectKind.Procedure => ("SELECT pg_get_functiondef(@t::regprocedure)", o.Ref),
            ObjectKind.Trigger => ($"SELECT pg_get_triggerdef(t.oid, true) FROM pg_trigger t WHERE t.tgrelid = {RegClass} AND t.tgname = @n",
                                  Dialect.Qualified(new TableRef(o.Schema, o.Detail))),
            ObjectKind.Index => ($"SELECT pg_get_indexdef({RegClass})", Dialect.Qualified(new TableRef(o.Schema, o.Name))),
            _ => ("", ""),
        };
        // Kinds PostgreSQL has no definition for here return an empty script without querying.
        if (sql.Length == 0)
            return "";
        var row = (await QueryAsync(sql, new() { ["t"] = target, ["n"] = o.Name }, ct)).Rows.FirstOrDefault();
        // The script ends with exactly one semicolon.
        return row?.Values[0] is { } ddl ? ddl.TrimEnd().TrimEnd(';') + ";" : "";
    }
}
