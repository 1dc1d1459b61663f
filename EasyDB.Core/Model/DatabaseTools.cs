using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EasyDB.Core.Model;

/// <summary>One table of the ER diagram: its columns and the foreign keys it holds.</summary>
public sealed record ErTable(TableRef Table, IReadOnlyList<ColumnInfo> Columns, IReadOnlyList<ForeignKeyInfo> Keys);

/// <summary>
/// SQL text for the database tools: foreign keys, CSV import and table transfer. Pure string
/// building for the SQL dialects; MongoDB has no such tools.
/// </summary>
public static class DatabaseTools
{
    /// <summary>The table's foreign keys, one row per key column: name, column, referenced
    /// schema, table and column, in key order.</summary>
    public static string ForeignKeysSql(SqlDialect d, TableRef t) => d switch
    {
        SqlDialect.Postgres =>
            "SELECT c.conname, a.attname, rn.nspname, rt.relname, ra.attname\n" +
            "FROM pg_constraint c\n" +
            "JOIN pg_class ct ON ct.oid = c.conrelid JOIN pg_namespace cn ON cn.oid = ct.relnamespace\n" +
            "JOIN pg_class rt ON rt.oid = c.confrelid JOIN pg_namespace rn ON rn.oid = rt.relnamespace\n" +
            "CROSS JOIN LATERAL unnest(c.conkey, c.confkey) WITH ORDINALITY AS k(col, refcol, ord)\n" +
            "JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = k.col\n" +
            "JOIN pg_attribute ra ON ra.attrelid = c.confrelid AND ra.attnum = k.refcol\n" +
            $"WHERE c.contype = 'f' AND cn.nspname = {d.QuoteLiteral(t.Schema ?? "public")} AND ct.relname = {d.QuoteLiteral(t.Name)}\n" +
            "ORDER BY c.conname, k.ord",
        SqlDialect.Mysql =>
            "SELECT constraint_name, column_name, referenced_table_schema, referenced_table_name, referenced_column_name\n" +
            "FROM information_schema.key_column_usage\n" +
            $"WHERE table_schema = {(t.Schema is null ? "DATABASE()" : d.QuoteLiteral(t.Schema))} AND table_name = {d.QuoteLiteral(t.Name)}\n" +
            "AND referenced_table_name IS NOT NULL ORDER BY constraint_name, ordinal_position",
        // SQLite names no constraint; "to" is NULL when the key refers to the parent's primary key.
        SqlDialect.Sqlite =>
            $"SELECT id, \"from\", \"table\", \"to\" FROM pragma_foreign_key_list({d.QuoteLiteral(t.Name)}, {d.QuoteLiteral(t.Schema ?? "main")}) ORDER BY id, seq",
        _ => throw new NotSupportedException("Foreign keys need a SQL connection."),
    };

    /// <summary>Reads ForeignKeysSql's rows. A SQLite key to the parent's primary key has an empty
    /// RefColumn, which the caller resolves.</summary>
    public static IReadOnlyList<ForeignKeyInfo> ParseForeignKeys(SqlDialect d, TableRef t, QueryResult result) =>
        result.Rows.Select(r => d == SqlDialect.Sqlite
            ? new ForeignKeyInfo($"{t.Name}_fk_{r.Values[0]}", r.Values[1] ?? "", new TableRef(t.Schema, r.Values[2] ?? ""), r.Values[3] ?? "")
            : new ForeignKeyInfo(r.Values[0] ?? "", r.Values[1] ?? "", new TableRef(r.Values[2], r.Values[3] ?? ""), r.Values[4] ?? ""))
        .ToList();

    /// <summary>The narrowest column type that holds every non-empty sample: integer, decimal,
    /// boolean, date, date and time, else text.</summary>
    public static string InferType(SqlDialect d, IEnumerable<string> values)
    {
        var sample = values.Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        bool All(Func<string, bool> test) => sample.Count > 0 && sample.All(test);
        var c = CultureInfo.InvariantCulture;
        if (All(v => long.TryParse(v, NumberStyles.Integer, c, out _)))
            return d == SqlDialect.Sqlite ? "INTEGER" : "BIGINT";
        if (All(v => decimal.TryParse(v, NumberStyles.Float, c, out _)))
            return d switch { SqlDialect.Sqlite => "REAL", SqlDialect.Mysql => "DECIMAL(38,10)", _ => "NUMERIC" };
        if (All(v => v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("false", StringComparison.OrdinalIgnoreCase)))
            return "BOOLEAN";
        if (All(v => DateTime.TryParseExact(v, "yyyy-MM-dd", c, DateTimeStyles.None, out _)))
            return d == SqlDialect.Sqlite ? "TEXT" : "DATE";
        if (All(v => DateTime.TryParse(v, c, DateTimeStyles.None, out _) && v.Contains(':')))
            return d switch { SqlDialect.Sqlite => "TEXT", SqlDialect.Mysql => "DATETIME", _ => "TIMESTAMP" };
        return "TEXT";
    }

    /// <summary>Multi-row INSERT statements, 500 rows each, with the dialect's quoting; a null
    /// value is NULL.</summary>
    public static string InsertSql(SqlDialect d, TableRef target, IReadOnlyList<string> columns, IEnumerable<string?[]> rows)
    {
        var head = $"INSERT INTO {d.Qualified(target)} ({string.Join(", ", columns.Select(c => d.QuoteIdentifier(c)))}) VALUES\n";
        var b = new StringBuilder();
        foreach (var chunk in rows.Chunk(500))
            b.Append(head).Append(string.Join(",\n", chunk.Select(r => "(" + string.Join(", ", r.Select(v => d.QuoteLiteral(v!))) + ")"))).Append(";\n");
        return b.ToString();
    }

    /// <summary>The destination dialect's type for a source column type; throws for a type that
    /// has no faithful equivalent there.</summary>
    public static string TransferType(SqlDialect d, string sourceType)
    {
        if (d == SqlDialect.Mongo) throw new NotSupportedException("Transfer needs a SQL destination.");
        var type = sourceType.Trim().ToLowerInvariant().Replace(" unsigned", "");
        var size = Regex.Match(type, @"\(([\d\s,]+)\)") is { Success: true } m ? "(" + m.Groups[1].Value.Replace(" ", "") + ")" : "";
        var name = Regex.Replace(type, @"\(.*\)", "").Trim();
        string Pick(string postgres, string mysql, string sqlite) => d switch
        {
            SqlDialect.Postgres => postgres, SqlDialect.Mysql => mysql, _ => sqlite,
        };
        if (name.Contains("bool") || type == "tinyint(1)") return Pick("BOOLEAN", "BOOLEAN", "INTEGER");
        if (name is "bigint" or "int8" or "bigserial") return Pick("BIGINT", "BIGINT", "INTEGER");
        if (name is "int" or "integer" or "int4" or "int2" or "smallint" or "tinyint" or "mediumint" or "serial" or "smallserial")
            return "INTEGER";
        if (name is "numeric" or "decimal")
            return Pick("NUMERIC" + size, "DECIMAL" + (size.Length > 0 ? size : "(65,30)"), "NUMERIC");
        if (name is "real" or "float" or "float4" or "float8" or "double" or "double precision")
            return Pick("DOUBLE PRECISION", "DOUBLE", "REAL");
        if (name is "varchar" or "character varying" or "nvarchar" or "char" or "character" or "nchar" or "bpchar")
            return size.Length > 0 ? Pick("VARCHAR" + size, "VARCHAR" + size, "TEXT") : Pick("TEXT", "LONGTEXT", "TEXT");
        if (name is "" or "text" or "tinytext" or "mediumtext" or "longtext" or "clob" or "citext" or "enum" or "set" or "name")
            return Pick("TEXT", "LONGTEXT", "TEXT");
        if (name is "json" or "jsonb") return Pick("JSONB", "JSON", "TEXT");
        if (name == "uuid") return Pick("UUID", "CHAR(36)", "TEXT");
        if (name == "date") return Pick("DATE", "DATE", "TEXT");
        if (name.StartsWith("timestamp") || name == "datetime")
            return Pick(name.Contains("with time zone") || name == "timestamptz" ? "TIMESTAMPTZ" : "TIMESTAMP", "DATETIME(6)", "TEXT");
        if (name.StartsWith("time")) return Pick("TIME", "TIME(6)", "TEXT");
        throw new NotSupportedException($"Column type {sourceType} has no equivalent to transfer to.");
    }
}
