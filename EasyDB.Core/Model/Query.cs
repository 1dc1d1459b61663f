using System;

namespace EasyDB.Core.Model;

/// <summary>Column position, name and declared type.</summary>
public sealed record ColumnMeta(int Index, string Name, string TypeName);

/// <summary>One fetched row: an id and its cell values.</summary>
public sealed record ResultRow(int Id, string?[] Values);
