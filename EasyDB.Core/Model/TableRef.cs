namespace EasyDB.Core.Model;

/// <summary>
/// Display only; no quoting is applied to schema or name.
/// </summary>
public readonly record struct TableRef(string? Schema, string Name, bool IsView = false)
{
    /// <summary>Schema-qualified name, or the bare name when there is no schema.</summary>
    public string DisplayName => Schema is null ? Name : Schema + "." + Name;
}
