/*
 * Builds an EXPLAIN statement for one SQL statement and turns the database's answer into a tree of
 * PlanNode values. Sql produces the text to run, and Parse reads the QueryResult of that run.
 * SQLite rows are linked into a tree by their id and parent columns, while PostgreSQL and MySQL
 * return one JSON text that Pg and Mysql walk recursively.
 */
using System.Globalization;
using System.Text.Json;
namespace EasyDB.Core.Model;

public static class ExplainPlan
{
    public static string Sql(SqlDialect d, string sql, bool analyze)
    {
        // Exactly one statement is allowed, so an empty selection and a multi-statement script
        // both throw here.
        var statements = SqlText.Statements(sql);
        if (statements.Count != 1) throw new ArgumentException("Select one SQL statement to explain.");
        if (analyze && d != SqlDialect.Postgres) throw new NotSupportedException("EXPLAIN ANALYZE is available for PostgreSQL here.");
        return d switch
        {
            SqlDialect.Postgres => "EXPLAIN (" + (analyze ? "ANALYZE, BUFFERS, " : "") + "FORMAT JSON) " + statements[0].Sql,
            SqlDialect.Mysql => "EXPLAIN FORMAT=JSON " + statements[0].Sql,
            SqlDialect.Sqlite => "EXPLAIN QUERY PLAN " + statements[0].Sql,
            _ => throw new NotSupportedException("Visual EXPLAIN requires a SQL connection."),
        };
    }

    public static PlanNode Parse(SqlDialect d, QueryResult result)
    {
        if (result.Error is { } e) throw new DatabaseException(e);
        if (d == SqlDialect.Sqlite)
        {
            // Column 0 is the node id, column 1 the parent id and column 3 the description;
            // shorter rows are dropped so those indexes exist.
            var rows = result.Rows.Where(r => r.Values.Length >= 4).ToList();
            PlanNode Node(ResultRow r, HashSet<string> ancestors)
            {
                var id = r.Values[0];
                // An id already on its own ancestor path becomes a leaf, which ends cycles; each
                // child gets a copy of the set so siblings do not block each other.
                if (!ancestors.Add(id)) return new PlanNode(r.Values[3] ?? "Plan", "", null, null, null, []);
                return new PlanNode(r.Values[3] ?? "Plan", "", null, null, null,
                    rows.Where(x => x.Values[1] == id && x.Values[0] != id).Select(x => Node(x, new HashSet<string>(ancestors))).ToList());
            }
            // Roots are rows with parent "0" or with a parent id that no row has; several roots
            // are wrapped under one QUERY PLAN node.
            var children = rows.Where(r => r.Values[1] == "0" || rows.All(x => x.Values[0] != r.Values[1])).Select(r => Node(r, [])).ToList();
            return children.Count == 1 ? children[0] : new PlanNode("QUERY PLAN", "", null, null, null, children);
        }
        // The other dialects return JSON in the first cell: PostgreSQL's is an array whose first
        // element holds "Plan", MySQL's an object with "query_block".
        var text = result.Rows.FirstOrDefault()?.Values.FirstOrDefault() ?? throw new ArgumentException("EXPLAIN returned no plan.");
        using var document = JsonDocument.Parse(text);
        return d == SqlDialect.Postgres
            ? Pg(document.RootElement[0].GetProperty("Plan"))
            : Mysql("query_block", document.RootElement.GetProperty("query_block"));
    }

    /// <summary>
    /// Reading the property's text accepts JSON numbers and numeric strings alike, parsed with the
    /// invariant culture.
    /// </summary>
    private static double? Number(JsonElement e, string key) => e.TryGetProperty(key, out var value) && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
    private static string Value(JsonElement e, string key) => e.TryGetProperty(key, out var value) ? value.ToString() : "";
    private static PlanNode Pg(JsonElement e)
    {
        static IEnumerable<PlanNode> Kids(JsonElement e) => e.TryGetProperty("Plans", out var plans) ? plans.EnumerateArray().Select(Pg).ToList() : [];
        var name = Value(e, "Node Type");
        if (e.TryGetProperty("Relation Name", out var relation)) name += " on " + relation.GetString();
        if (e.TryGetProperty("Index Name", out var index)) name += " using " + index.GetString();
        var details = new[] { "Filter", "Index Cond", "Hash Cond", "Join Filter", "Merge Cond", "Sort Key", "Group Key", "Rows Removed by Filter", "Shared Hit Blocks", "Shared Read Blocks" }
            .Where(k => e.TryGetProperty(k, out _)).Select(k => k + ": " + Value(e, k));
        // Actual values are per-loop averages, so 5 actual rows over 3 loops reports 15. Without
        // ANALYZE the product stays null and the Plan Rows estimate is used instead.
        var loops = Number(e, "Actual Loops") ?? 1;
        return new PlanNode(name, string.Join("\n", details), Number(e, "Actual Rows") * loops ?? Number(e, "Plan Rows"), Number(e, "Total Cost"), Number(e, "Actual Total Time") * loops, Kids(e).ToList());
    }

    private static PlanNode Mysql(string name, JsonElement e)
    {
        var label = e.TryGetProperty("table_name", out var table) ? Value(e, "access_type") + " on " + table.GetString() : name.Replace('_', ' ');
        var children = new List<PlanNode>();
        var details = new List<string>();
        // Objects, and objects inside arrays, become child nodes; scalars become detail lines;
        // cost_info is read separately below.
        foreach (var property in e.EnumerateObject())
        {
            if (property.Name == "cost_info") continue;
            if (property.Value.ValueKind == JsonValueKind.Object) children.Add(Mysql(property.Name, property.Value));
            else if (property.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in property.Value.EnumerateArray()) if (child.ValueKind == JsonValueKind.Object) children.Add(Mysql(property.Name, child));
            }
            else details.Add(property.Name + ": " + property.Value);
        }
        // Cost uses query_cost, else prefix_cost, else read_cost.
        var cost = e.TryGetProperty("cost_info", out var info) ? Number(info, "query_cost") ?? Number(info, "prefix_cost") ?? Number(info, "read_cost") : null;
        return new PlanNode(label, string.Join("\n", details), Number(e, "rows_examined_per_scan") ?? Number(e, "rows"), cost, Number(e, "r_total_time_ms"), children);
    }
}
