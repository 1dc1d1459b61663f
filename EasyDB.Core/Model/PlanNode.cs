namespace EasyDB.Core.Model;

/// <summary>
/// Plan tree node; Children may be null instead of an empty list.
/// </summary>
public sealed record PlanNode(
    string Title,
    string Detail,
    double? Rows = null,
    double? Cost = null,
    double? TimeMs = null,
    IReadOnlyList<PlanNode>? Children = null)
{
    /// <summary>
    /// Joins only metrics with values; Rows 1234 and TimeMs 2.5 give "1,234 rows · 2.5 ms", and
    /// none gives "".
    /// </summary>
    public string Summary => string.Join(" · ", new[]
    {
        Rows.HasValue ? $"{Rows:N0} rows" : null,
        Cost.HasValue ? $"cost {Cost:0.##}" : null,
        TimeMs.HasValue ? $"{TimeMs:0.###} ms" : null
    }.Where(x => x != null));
}
