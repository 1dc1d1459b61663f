using System.Linq;

namespace EasyDB.Core.Model;

/// <summary>
/// Builds a data-grid query's backend-native WHERE clause from its <see cref="Filter"/> rows: SQL
/// for the relational dialects, a MongoDB filter document for Mongo. The rows combine with the
/// tab's AND/OR conjunction and any custom WHERE fragment ANDs on top.
/// </summary>
public static class FilterSql
{
    /// <summary>The clause's MongoDB filter documents: one per enabled row (<see cref="FilterOps.Mongo"/>),
    /// combined by the tab's conjunction, AND'ed with the custom filter (<c>{"$and":[...]}</c> /
    /// <c>{"$or":[...]}</c>; <c>null</c> when empty). The custom filter is raw Mongo query JSON.</summary>
    public static string? MongoFilter(IReadOnlyList<FilterGroup> groups, Conjunction conjunction, string raw)
    {
        // Within a group, its rows AND/OR together (its own Conjunction); the groups then combine
        // with the document Conjunction at the top level.
        var groupDocs = Combine(groups.Select(g => Combine(g.Filters
            .Where(f => f.Enabled && f.Column.Length > 0 && (!FilterOps.NeedsValue(f.Op) || f.Value.Length > 0))
            .Select(f => FilterOps.Mongo(f.Op, f.Column, f.Value)!)
            .ToList(), g.Conjunction))
            .Where(s => s != null).Cast<string>().ToList(), conjunction);
        // A blank custom filter adds nothing; otherwise it is AND'ed with the row filters, or
        // stands alone when no row survived.
        var custom = raw.Trim();
        if (custom.Length == 0) return groupDocs;
        // Combine with two parts always wraps them, e.g. {"a":1} and {"b":2} become
        // {"$and":[{"a":1},{"b":2}]}.
        return groupDocs == null ? custom : Combine([groupDocs, custom], Conjunction.And);
    }

    /// <summary>The query's WHERE condition, or <c>null</c> when nothing filters it. The enabled
    /// filter rows come first, each rendered by <see cref="FilterOps.Sql"/> (rows without a column
    /// or a needed value are skipped), combined with AND/OR per
    /// <paramref name="conjunction"/>; the raw fragment then ANDs on top, parenthesized.</summary>
    public static string? WhereClause(IReadOnlyList<FilterGroup> groups, Conjunction conjunction, string raw,
                                      SqlDialect dialect)
    {
        // Mongo has no SQL text, so the same inputs produce a filter document instead of a
        // condition.
        if (dialect == SqlDialect.Mongo)
            return MongoFilter(groups, conjunction, raw);
        string Word(Conjunction i) => i == Conjunction.Or ? "OR" : "AND";
        var parts = new List<string>();
        foreach (var g in groups)
        {
            // Rows with no column, or with an empty value for an operator that needs one, are
            // dropped rather than rendered half-built.
            var conds = g.Filters
                .Where(f => f.Enabled && f.Column.Length > 0 && (!FilterOps.NeedsValue(f.Op) || f.Value.Length > 0))
                .Select(f => FilterOps.Sql(f.Op, f.Column, f.Value, dialect))
                .ToList();
            // Each group is parenthesized so its own AND/OR cannot mix with the top-level
            // conjunction; a group left with no rows adds nothing.
            if (conds.Count > 0) parts.Add("(" + string.Join(' ' + Word(g.Conjunction) + ' ', conds) + ")");
        }
        var conditions = string.Join(' ' + Word(conjunction) + ' ', parts);
        var custom = raw.Trim();
        // With several groups joined by OR, the whole set is wrapped before AND'ing the fragment,
        // since AND binds tighter than OR: "(A) OR (B)" plus F gives "((A) OR (B)) AND (F)".
        if (custom.Length > 0)
            conditions = conditions.Length == 0 ? "(" + custom + ")"
                       : parts.Count > 1        ? $"({conditions}) AND ({custom})"
                                                : conditions + " AND (" + custom + ")";
        // An empty result becomes null so callers can omit WHERE entirely.
        return conditions.Length == 0 ? null : conditions;
    }

    /// <summary>One filter document from its parts: <c>null</c> for none, the part itself for one,
    /// otherwise <c>{"$and":[...]}</c> or <c>{"$or":[...]}</c> per <paramref name="conjunction"/>.</summary>
    internal static string? Combine(IReadOnlyList<string> parts, Conjunction conjunction) => parts.Count switch
    {
        0 => null,
        1 => parts[0],
        _ => "{\"" + (conjunction == Conjunction.Or ? "$or" : "$and") + "\":[" + string.Join(",", parts) + "]}",
    };
}
