namespace EasyDB.Core.Model;

/// <summary>
/// Builds the grouped-view query the data grid shows when the tab has group columns and an
/// aggregation: one row per distinct combination of the group columns, the aggregate applied to
/// the chosen column. Pure string building. The optional WHERE condition filters the rows before
/// they are grouped.
/// </summary>
public static class GroupQuery
{
    /// <summary>The grouped page query, or <c>null</c> when there's no grouping or aggregation, the
    /// dialect has no native query language to group (Mongo), or a group column isn't among the
    /// displayed columns. For every function but COUNT, <paramref name="column"/> is the single
    /// column being aggregated. The page is ordered by the group columns: they aren't a key, so
    /// without an explicit order the grouped rows have no stable position.</summary>
    public static string? Sql(TableRef table, IReadOnlyList<string> columns,
                              IReadOnlyList<string> groupBy, SummaryFunction aggregate,
                              string? column = null, string? whereClause = null,
                              SqlDialect dialect = SqlDialect.Postgres)
    {
        // Any group or aggregated column outside the displayed columns returns null rather than
        // building a query over an unknown name; COUNT needs no column.
        if (dialect == SqlDialect.Mongo || groupBy.Count == 0
            || groupBy.Any(c => !columns.Contains(c))
            || (aggregate != SummaryFunction.Count && (column == null || !columns.Contains(column)))) return null;
        var function = aggregate switch
        {
            SummaryFunction.Count   => "COUNT",
            SummaryFunction.Sum     => "SUM",
            SummaryFunction.Average => "AVG",
            SummaryFunction.Minimum => "MIN",
            SummaryFunction.Maximum => "MAX",
            _                      => null,
        };
        // An aggregate outside the mapped functions yields no query.
        if (function == null) return null;
        // Duplicate group columns are removed so SELECT and GROUP BY list each once.
        var groups = groupBy.Distinct().ToList();
        // The alias comes from the function and column, e.g. SUM of price gives "sum_price"; COUNT
        // always gives "row_count".
        var name = aggregate == SummaryFunction.Count ? "row_count" : function.ToLowerInvariant() + "_" + column;
        // Disambiguate against a real column that might already be named the same.
        var alias = name;
        // The check ignores case; if a group column is "sum_price", the alias becomes
        // "sum_price_2", then "_3", until free.
        for (var clash = 2; groups.Contains(alias, StringComparer.OrdinalIgnoreCase); clash++)
            alias = name + "_" + clash;
        var groupList = string.Join(", ", groups.Select(c => Dialect.QuoteIdentifier(dialect, c)));
        var target = aggregate == SummaryFunction.Count ? "*" : Dialect.QuoteIdentifier(dialect, column!);
        var sql = $"SELECT {groupList}, {function}({target}) AS {Dialect.QuoteIdentifier(dialect, alias)}\n"
                + $"FROM {Dialect.Qualified(dialect, table)}";
        // The condition sits before GROUP BY, so it filters source rows, not groups.
        if (!string.IsNullOrWhiteSpace(whereClause)) sql += "\nWHERE " + whereClause.Trim();
        return sql + $"\nGROUP BY {groupList}\nORDER BY {groupList};";
    }
}
