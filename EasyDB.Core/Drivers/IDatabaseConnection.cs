using EasyDB.Core.Model;

namespace EasyDB.Core.Drivers;

/// <summary>
/// A live session against a database: the query runner plus metadata reads.
/// </summary>
public interface IDatabaseConnection : IAsyncDisposable
{
    DatabaseKind Kind { get; }
    SqlDialect Dialect { get; }
    string ServerInfo { get; }

    Task<IReadOnlyList<QueryResult>> ExecuteAsync(string script, int? rowLimit = null, CancellationToken ct = default);
    /// <summary>
    /// This must be safe to call from another thread while ExecuteAsync is running.
    /// </summary>
    void Cancel();

    Task<IReadOnlyList<SchemaInfo>> SchemaTreeAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ColumnInfo>> ColumnsAsync(TableRef table, CancellationToken ct = default);
    Task<RowIdentifier> RowIdentifierAsync(TableRef table, CancellationToken ct = default);
    Task<IReadOnlyList<IndexInfo>> IndexesAsync(TableRef table, CancellationToken ct = default);
    Task<string> TableDdlAsync(TableRef table, CancellationToken ct = default);

    /// <summary>
    /// Whatever the engine brings as part of the database and the export doesn't carry by itself.
    /// Empty by default.
    /// </summary>
    Task<IReadOnlyList<DbObject>> ObjectsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<DbObject>>([]);

    /// <summary>
    /// An object's DDL for the export to re-create it, read the way ObjectsAsync defines it.
    /// </summary>
    Task<string> ObjectDdlAsync(DbObject item, CancellationToken ct = default) => Task.FromResult("");
}
