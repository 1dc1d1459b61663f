/*
 * Defines what a tab shows and the per-tab state kept as JSON. TabKind separates table, pad and
 * query tabs. TabKindConverter writes a kind as an object with one property named for its case.
 * TabState.Load reads saved state and folds an older flat filter list into the filter-group model.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EasyDB.Core.Model;

public sealed partial record TabKind(TableRef? Table, bool IsPad = false)
{
    /// <summary>
    /// These are shared instances, but because TabKind is a record, comparisons go by value, so a
    /// deserialized query kind equals Query.
    /// </summary>
    public static readonly TabKind Query = new((TableRef?)null);
    public static readonly TabKind Pad = new((TableRef?)null, true);
    public static TabKind ForTable(TableRef t) => new(t);
}

public sealed class TabKindConverter : JsonConverter<TabKind>
{
    /// <summary>
    /// A table tab needs both "table" and its "_0" child; any other object is a pad if it has "pad"
    /// and a query otherwise, so unknown shapes fall back to Query.
    /// </summary>
    public override TabKind Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.TryGetProperty("table", out var tbl) &&
            tbl.TryGetProperty("_0", out var r))
            return TabKind.ForTable(JsonSerializer.Deserialize<TableRef>(r, o)!);
        return doc.RootElement.TryGetProperty("pad", out _) ? TabKind.Pad : TabKind.Query;
    }
    public override void Write(Utf8JsonWriter w, TabKind v, JsonSerializerOptions o)
    {
        w.WriteStartObject();
        // Table takes precedence over IsPad, so a kind with both set is written as a table tab.
        if (v.Table is { } tr)
        {
            w.WritePropertyName("table");
            w.WriteStartObject();
            w.WritePropertyName("_0");
            JsonSerializer.Serialize(w, tr, o);
            w.WriteEndObject();
        }
        else
        {
            w.WritePropertyName(v.IsPad ? "pad" : "query");
            w.WriteStartObject();
            w.WriteEndObject();
        }
        w.WriteEndObject();
    }
}

public sealed class TabState
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public TabKind Kind { get; set; } = TabKind.Query;
    public string Title { get; set; } = "";
    public string Sql { get; set; } = "";
    public bool IsPinned { get; set; }
    public Dictionary<string, double> ResizedColumnWidths { get; set; } = new();
    public List<Filter>? Filters { get; set; }
    public List<FilterGroup> FilterGroups { get; set; } = new();
    public Conjunction GroupConjunction { get; set; }
    /// <summary>
    /// Computed and kept out of JSON; groups that exist but hold no filters count as no filters.
    /// </summary>
    [JsonIgnore] public bool HasFilters => FilterGroups.Exists(g => g.Filters.Count > 0);
    public void AddFilter(Filter f)
    {
        // The first group is created on demand, so added filters always land in group 0.
        if (FilterGroups.Count == 0) FilterGroups.Add(new FilterGroup());
        FilterGroups[0].Filters.Add(f);
    }
    public string RawWhere { get; set; } = "";
    public List<SortKey> Sort { get; set; } = new();
    public int PageSize { get; set; } = 10;

    public int Page { get; set; } = 0;
    public string Segment { get; set; } = "data";
    public string? ColumnCustomization { get; set; }

    public static TabState Load(string json)
    {
        var t = Json.Deserialize<TabState>(json);
        // Migrate legacy flat filters to the groups model
        if (t.FilterGroups.Count == 0 && t.Filters is { Count: > 0 } legacyFilters)
            t.FilterGroups = new List<FilterGroup> { new() { Filters = legacyFilters } };
        // Cleared even when groups already existed, so legacy filters are ignored once groups are
        // present and Save writes only the group form.
        t.Filters = null;   // drop on rewrite
        return t;
    }
    public string Save() => Json.Serialize(this);
}
