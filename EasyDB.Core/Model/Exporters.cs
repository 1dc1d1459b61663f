/*
 * Renders a result grid as CSV, TSV, JSON, Markdown or SQL INSERT text. Text first projects every
 * row onto the chosen columns by each column's Index, then the selected format writes those
 * arrays. JsonValue turns the database's text values into typed JSON values, guided by the column
 * type name.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EasyDB.Core.Model;

public static class Exporters
{
    public static string Title(this ExportFormat f) => f switch
    {
        ExportFormat.Csv => "CSV",
        ExportFormat.Tsv => "TSV",
        ExportFormat.Json => "JSON",
        ExportFormat.Markdown => "Markdown",
        ExportFormat.Insert => "SQL INSERT",
        _ => throw new ArgumentOutOfRangeException(nameof(f)),
    };

    public static string Text(ExportFormat format, IReadOnlyList<ColumnMeta> columns, IReadOnlyList<ResultRow> rows,
        TableRef? table, SqlDialect dialect, bool header = true)
    {
        // Each output position maps to a source value index; a row too short for an index yields
        // null rather than throwing.
        var idx = columns.Select(c => c.Index).ToArray();
        var bodyRows = rows.Select(r => idx.Select(i => i < r.Values.Length ? r.Values[i] : null).ToArray()).ToList();

        switch (format)
        {
            case ExportFormat.Csv: return Csv.Serialize(bodyRows, header ? columns.Select(c => c.Name).ToArray() : null, ',');
            case ExportFormat.Tsv: return Csv.Serialize(bodyRows, header ? columns.Select(c => c.Name).ToArray() : null, '\t');
            case ExportFormat.Json:
                var list = bodyRows.Select(row =>
                {
                    var obj = new Dictionary<string, object?>();
                    // Columns that share a name overwrite each other, and the later one wins.
                    foreach (var (column, value) in columns.Zip(row)) obj[column.Name] = JsonValue(value, column.TypeName);
                    return obj;
                }).ToList();
                return JsonSerializer.Serialize(list);

            case ExportFormat.Markdown:
                var md = new StringBuilder();
                md.Append("| ").Append(string.Join(" | ", columns.Select(c => EscapeMarkdown(c.Name)))).Append(" |\n");
                // The Markdown separator row needs one " --- |" cell per column.
                md.Append('|').Append(string.Concat(columns.Select(_ => " --- |"))).Append('\n');
                foreach (var row in bodyRows) md.Append("| ").Append(string.Join(" | ", row.Select(EscapeMarkdown))).Append(" |\n");
                return md.ToString();

            case ExportFormat.Insert:
                // Without a table, the INSERT statements target the quoted placeholder name table.
                var target = table is { } t ? Dialect.Qualified(dialect, t) : Dialect.QuoteIdentifier(dialect, "table");
                var cols = string.Join(", ", columns.Select(c => Dialect.QuoteIdentifier(dialect, c.Name)));
                var stmts = new StringBuilder();
                foreach (var row in bodyRows) stmts.Append("INSERT INTO ").Append(target).Append(" (").Append(cols)
                    .Append(") VALUES (").Append(string.Join(", ", row.Select(v => Dialect.QuoteLiteral(dialect, v)))).Append(");\n");
                return stmts.ToString();

            default: throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// Null shows as NULL; pipes are escaped and newlines become spaces so each row stays on one
    /// table line.
    /// </summary>
    private static string EscapeMarkdown(string? s) => (s ?? "NULL").Replace("|", "\\|").Replace("\n", " ");

    private static readonly string[] NumericTypeHints = ["int", "serial", "numeric", "decimal", "float", "double", "real", "money", "bigint", "smallint", "integer"];

    public static object? JsonValue(string? v, string typeName)
    {
        if (v is null) return null;
        var type = typeName.ToLowerInvariant();
        // Boolean types map only "t", "true" and "1" to true; any other text, such as "f", is
        // false.
        if (type.StartsWith("bool", StringComparison.Ordinal)) return v is "t" or "true" or "1";
        // Type names are matched by substring, so int4 and bigint both count; array types, whose
        // names contain '[', stay text.
        if (!type.Contains('[') && NumericTypeHints.Any(type.Contains))
        {
            // Integers are tried first so large whole numbers keep full precision; fractions fall
            // back to double. NaN and the infinities have no JSON number, so they stay text.
            if (long.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i)) return i;
            if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)) return d;
        }
        // JSON columns are embedded as parsed JSON; text that fails to parse falls through and is
        // kept as a string.
        if (type.StartsWith("json", StringComparison.Ordinal))
            try { return JsonNode.Parse(v); } catch (JsonException) { /* leave as text */ }
        return v;
    }
}
