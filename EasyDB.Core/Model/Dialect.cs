/*
 * Builds SQL and mongo shell query text for each database kind by composing strings. For maps a
 * DatabaseKind to a dialect, and the quoting helpers escape identifiers and literals for that
 * dialect. PageSql, CountSql and ExportSql combine those helpers into read statements. For Mongo
 * they instead emit shell expressions built from MongoCollection and JsonString. WHERE fragments
 * are inserted verbatim and never escaped.
 */
using System.Collections.Generic;
using System.Linq;

namespace EasyDB.Core.Model;

/// Per-engine SQL plumbing. Pure string composition (no I/O).
public static class Dialect
{
    /// <summary>
    /// Any kind not listed here, including unknown values, falls through to Mongo.
    /// </summary>
    public static SqlDialect For(DatabaseKind kind) => kind switch
    {
        DatabaseKind.Postgres => SqlDialect.Postgres,
        DatabaseKind.Mysql => SqlDialect.Mysql,
        DatabaseKind.Sqlite => SqlDialect.Sqlite,
        _ => SqlDialect.Mongo,
    };

    /// <summary>
    /// MySQL wraps names in backticks and other dialects use double quotes; an embedded quote is
    /// doubled, so a"b becomes "a""b".
    /// </summary>
    public static string QuoteIdentifier(this SqlDialect d, string s) =>
        d == SqlDialect.Mysql ? "`" + s.Replace("`", "``") + "`" : "\"" + s.Replace("\"", "\"\"") + "\"";

    public static string QuoteLiteral(this SqlDialect d, string s)
    {
        if (s is null) return "NULL";
        // Postgres switches to an E-string only when a backslash is present, so that backslashes
        // can be doubled: a\b becomes E'a\\b'.
        if (d == SqlDialect.Postgres && s.Contains('\\'))
            return "E'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'";
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again: it's becomes 'it\'s'.
        if (d == SqlDialect.Mysql) return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        return "'" + s.Replace("'", "''") + "'";
    }

    public static string Qualified(this SqlDialect d, TableRef t) =>
        t.Schema is null ? d.QuoteIdentifier(t.Name)
                         : d.QuoteIdentifier(t.Schema) + "." + d.QuoteIdentifier(t.Name);

    /// JSON string literal. Escapes the characters JSON spells out and
    /// hex-escapes other C0 control characters.
    public static string JsonString(string s)
    {
        var b = new System.Text.StringBuilder(s.Length + 2).Append('"');
        foreach (var ch in s)
            switch (ch)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                case '\b': b.Append("\\b"); break;
                case '\f': b.Append("\\f"); break;
                default:
                    if (ch < 0x20) b.Append("\\u").Append(((int)ch).ToString("x4"));
                    else b.Append(ch);
                    break;
            }
        return b.Append('"').ToString();
    }

    /// The data-grid read: every user column, optional caller-supplied extra
    /// columns, plus a raw WHERE fragment and explicit ORDER BY.
    public static string PageSql(this SqlDialect d, TableRef table,
        IReadOnlyList<string> columns, IReadOnlyList<string>? extraColumns = null,
        string? whereClause = null, IReadOnlyList<(string Column, bool Asc)>? orderBy = null,
        int limit = 500, int offset = 0)
    {
        if (d == SqlDialect.Mongo)
        {
            // Native query: find + sort + skip + limit.
            var findQ = $"{d.MongoCollection(table)}.find({(string.IsNullOrWhiteSpace(whereClause) ? "{}" : whereClause)})";
            if (orderBy is { Count: > 0 })
                findQ += ".sort({" + string.Join(",", orderBy.Select(o => JsonString(o.Column) + ":" + (o.Asc ? "1" : "-1"))) + "})";
            return findQ + $".skip({offset}).limit({limit})";
        }
        // No columns selects *; extra columns are appended unquoted, as raw expressions.
        var cols = columns.Count == 0
            ? new List<string> { "*" }
            : columns.Select(c => d.QuoteIdentifier(c)).ToList();
        if (extraColumns is not null) cols.AddRange(extraColumns);
        var sql = $"SELECT {string.Join(", ", cols)} FROM {d.Qualified(table)}";
        var where = whereClause?.Trim();
        // The WHERE text is trimmed first, so a whitespace-only fragment adds no clause.
        if (!string.IsNullOrEmpty(where)) sql += $" WHERE {where}";
        if (orderBy is { Count: > 0 })
            sql += " ORDER BY " + string.Join(", ", orderBy.Select(o => d.QuoteIdentifier(o.Column) + " " + (o.Asc ? "ASC" : "DESC")));
        // With limit 500 and offset 1000, the query returns rows 1001 to 1500.
        sql += $" LIMIT {limit} OFFSET {offset}";
        return sql;
    }

    /// <summary>
    /// Applies the same WHERE rule as PageSql, so a count matches the rows that paging walks
    /// through.
    /// </summary>
    public static string CountSql(this SqlDialect d, TableRef table, string? whereClause = null)
    {
        if (d == SqlDialect.Mongo)
            return $"{d.MongoCollection(table)}.countDocuments({(string.IsNullOrWhiteSpace(whereClause) ? "{}" : whereClause)})";
        var sql = $"SELECT count(*) FROM {d.Qualified(table)}";
        var where = whereClause?.Trim();
        if (!string.IsNullOrEmpty(where)) sql += $" WHERE {where}";
        return sql;
    }

    /// A collection reference expression in mongo shell syntax.
    public static string MongoCollection(this SqlDialect d, TableRef t)
        => (t.Schema is null ? "db" : $"db.getSiblingDB({JsonString(t.Schema)})") + $".getCollection({JsonString(t.Name)})";

    /// The full-table read used for export: no paging, optional WHERE and ORDER BY.
    public static string ExportSql(this SqlDialect d, TableRef t, string? where,
        IReadOnlyList<(string Column, bool Asc)> sort)
    {
        if (d == SqlDialect.Mongo)
            return d.PageSql(t, System.Array.Empty<string>(), null, where, sort, int.MaxValue, 0);
        var sql = $"SELECT * FROM {d.Qualified(t)}";
        // This fragment is not trimmed, but a whitespace-only one still adds no clause.
        if (!string.IsNullOrWhiteSpace(where)) sql += $" WHERE {where}";
        if (sort.Count > 0)
            sql += " ORDER BY " + string.Join(", ", sort.Select(o => d.QuoteIdentifier(o.Column) + (o.Asc ? " ASC" : " DESC")));
        return sql;
    }

    /// <summary>
    /// Postgres gets true/false; every other dialect gets 1/0.
    /// </summary>
    public static string BooleanLiteral(this SqlDialect d, bool v) =>
        d == SqlDialect.Postgres ? (v ? "true" : "false") : (v ? "1" : "0");
}
