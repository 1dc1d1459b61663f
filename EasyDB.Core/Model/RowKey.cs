namespace EasyDB.Core.Model;

/// <summary>
/// Identifies a fetched row by its key values (its key columns' cells), in key order.
/// Keys are strings because grid cells are strings.
/// </summary>
public sealed class RowKey(IEnumerable<string> values) : IEquatable<RowKey>
{
    /// <summary>
    /// The values are copied into a list, so later changes to the source sequence leave the key
    /// unchanged.
    /// </summary>
    public IReadOnlyList<string> Values { get; } = values.ToList();

    /// <summary>
    /// Equality is ordinal and order-sensitive: ["1","2"] differs from ["2","1"].
    /// </summary>
    public bool Equals(RowKey? other)
        => other != null && Values.SequenceEqual(other.Values);

    public override bool Equals(object? obj) => Equals(obj as RowKey);

    /// <summary>
    /// The hash covers every value in order, matching Equals, so a key works in dictionaries and
    /// sets.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var value in Values) hash.Add(value);
        return hash.ToHashCode();
    }
}
