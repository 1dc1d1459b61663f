namespace EasyDB.Core.Model;

/// <summary>
/// A new, not-yet-saved row in a data grid: values by column name plus a stable
/// identity for binding.
/// </summary>
public sealed class InsertRow
{
    /// <summary>
    /// A new identity per instance lets unsaved rows be told apart even when their values are
    /// equal.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Dictionary<string, string> Values { get; } = [];
}
