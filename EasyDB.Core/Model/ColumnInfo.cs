namespace EasyDB.Core.Model;

/// <summary>
/// Ordinal gives column order; PkPosition orders key columns within a composite key.
/// </summary>
public sealed record ColumnInfo(
    string Name,
    string Type,             // engine-native type
    bool Nullable,
    string? DefaultValue,
    int? PkPosition,         // position within primary key, or null
    int Ordinal);
