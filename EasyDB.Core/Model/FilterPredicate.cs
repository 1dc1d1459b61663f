/*
 * Turns one filter setting, an operator with a column and a value, into either a MongoDB query
 * document or a SQL condition for a dialect. FilterOps holds those renderers as extension methods.
 * Filter and FilterGroup are mutable holders that compare by value over all their properties,
 * including Id, and SortKey pairs a column with a direction.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace EasyDB.Core.Model;
public static class FilterOps
{
    /// <summary>
    /// Only IsNull and NotNull take no value.
    /// </summary>
    public static bool NeedsValue(this FilterOp op) => op is not FilterOp.IsNull and not FilterOp.NotNull;
    /// <summary>
    /// The label is the enum member's JsonStringEnumMemberName; a member without that attribute
    /// makes this throw.
    /// </summary>
    public static string Label(this FilterOp op) => typeof(FilterOp).GetField(op.ToString())!.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()!.Name;
    /// <summary>
    /// Finite numbers, true, false, null and text opening with {, [, ObjectId( or ISODate( pass
    /// through raw. Anything else, including "NaN", is encoded as a JSON string, so "42" stays 42
    /// while "abc" becomes a string.
    /// </summary>
    public static string MongoValue(string value)
    {
        var text = value.Trim();
        var literal = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric) && double.IsFinite(numeric);
        literal = literal || text is "true" or "false" or "null";
        if (literal) return text;
        if (text.StartsWith('{') || text.StartsWith('[') || text.StartsWith("ObjectId(") || text.StartsWith("ISODate(")) return text;
        return Dialect.JsonString(value);
    }

    public static string Mongo(this FilterOp op, string column, string value)
    {
        var key = Dialect.JsonString(column);
        string Wrapped(string operation, string literal) => "{" + key + ":{" + Dialect.JsonString(operation) + ":" + literal + "}}";
        var literal = MongoValue(value);
        // Comparisons wrap the literal as {key:{op:literal}}, so Gt on age with 30 gives the $gt
        // operator over the number 30. The fallback arm builds a case-insensitive regex: Like
        // passes its value as a raw pattern, other operators escape it, and StartsWith anchors it
        // with ^.
        return op switch
        {
            FilterOp.Eq => "{" + key + ":" + literal + "}",
            FilterOp.Neq => Wrapped("$ne", literal),
            FilterOp.Gt => Wrapped("$gt", literal),
            FilterOp.Gte => Wrapped("$gte", literal),
            FilterOp.Lt => Wrapped("$lt", literal),
            FilterOp.Lte => Wrapped("$lte", literal),
            FilterOp.IsNull => "{" + key + ":null}",
            FilterOp.NotNull => Wrapped("$ne", "null"),
            FilterOp.InList => Wrapped("$in", "[" + string.Join(",", value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => MongoValue(v.Trim()))) + "]"),
            _ => "{" + key + ":{\"$regex\":" + Dialect.JsonString(op == FilterOp.Like ? value : (op == FilterOp.StartsWith ? "^" : "") + Regex.Escape(value)) + ",\"$options\":\"i\"}}",
        };
    }

    public static string Sql(this FilterOp op, string column, string value, SqlDialect dialect)
    {
        // The backslash is doubled first so the escapes added for % and _ are not doubled again;
        // with ESCAPE '\' the value "50%_off" becomes 50\%\_off and matches literally.
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        string Col() => Dialect.QuoteIdentifier(dialect, column);
        // PostgreSQL gets ILIKE and a text cast, so matching ignores case and also works on
        // non-text columns.
        var like = dialect == SqlDialect.Postgres ? "ILIKE" : "LIKE";
        var txt = dialect == SqlDialect.Postgres ? Col() + "::text" : Col();
        return op switch
        {
            FilterOp.Eq => Col() + " = " + Dialect.QuoteLiteral(dialect, value),
            FilterOp.Neq => Col() + " <> " + Dialect.QuoteLiteral(dialect, value),
            FilterOp.Gt => Col() + " > " + Dialect.QuoteLiteral(dialect, value),
            FilterOp.Gte => Col() + " >= " + Dialect.QuoteLiteral(dialect, value),
            FilterOp.Lt => Col() + " < " + Dialect.QuoteLiteral(dialect, value),
            FilterOp.Lte => Col() + " <= " + Dialect.QuoteLiteral(dialect, value),
            FilterOp.Contains => $"{txt} {like} {Dialect.QuoteLiteral(dialect, "%" + Esc(value) + "%")} ESCAPE {Dialect.QuoteLiteral(dialect, "\\")}",
            FilterOp.StartsWith => $"{txt} {like} {Dialect.QuoteLiteral(dialect, Esc(value) + "%")} ESCAPE {Dialect.QuoteLiteral(dialect, "\\")}",
            FilterOp.Like => $"{txt} {like} {Dialect.QuoteLiteral(dialect, value)}",
            FilterOp.IsNull => Col() + " IS NULL",
            FilterOp.NotNull => Col() + " IS NOT NULL",
            FilterOp.InList => Col() + " IN (" + string.Join(", ", value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => Dialect.QuoteLiteral(dialect, v.Trim()))) + ")",
            _ => throw new ArgumentOutOfRangeException(nameof(op)),
        };
    }
}

/// <summary>
/// Equality includes Id, so two filters with the same settings but different Ids are unequal.
/// </summary>
public sealed class Filter : IEquatable<Filter>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Column { get; set; } = "";
    public FilterOp Op { get; set; }
    public string Value { get; set; } = "";
    public bool Enabled { get; set; } = true;

    public bool Equals(Filter? other) => other is not null && Id.Equals(other.Id) && Column == other.Column
        && Op == other.Op && Value == other.Value && Enabled == other.Enabled;

    public override bool Equals(object? obj) => Equals(obj as Filter);
    public override int GetHashCode() => HashCode.Combine(Id, Column, Op, Value, Enabled);
}

public sealed record SortKey(string Column, bool Ascending);

public sealed class FilterGroup : IEquatable<FilterGroup>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<Filter> Filters { get; set; } = new();
    public Conjunction Conjunction { get; set; }

    /// <summary>
    /// Filters are compared in order, so a group with the same filters reordered is unequal; the
    /// hash adds them in the same order.
    /// </summary>
    public bool Equals(FilterGroup? other) =>
        other is not null && Id.Equals(other.Id) && Conjunction == other.Conjunction && Filters.SequenceEqual(other.Filters);

    public override bool Equals(object? obj) => Equals(obj as FilterGroup);
    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(Id);
        h.Add(Conjunction);
        foreach (var f in Filters) h.Add(f);
        return h.ToHashCode();
    }
}
