using System.Data.Common;
using EasyDB.Core.Model;

namespace EasyDB.Core.Drivers;

/// <summary>
/// A driver over any ADO.NET provider. A provider only says how to spell the queries and how
/// to read an error; running statements, the row limit, cancelling and the mapping from a
/// driver exception to an error all live here once, not per engine.
/// </summary>
public abstract class DbConnectionBase : IDatabaseConnection
{
    protected DbConnectionBase(DbConnection connection) => Connection = connection;

    protected DbConnection Connection { get; }

    public abstract DatabaseKind Kind { get; }
    public SqlDialect Dialect => Model.Dialect.For(Kind);
    public abstract string ServerInfo { get; }

    protected abstract DatabaseError MapError(DbException e);

    // One script at a time: the whole window shares one session.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DbCommand? _current;

    protected List<string> Notices { get; } = [];

    public async Task<IReadOnlyList<QueryResult>> ExecuteAsync(string script, int? rowLimit = null, CancellationToken ct = default)
    {
        var results = new List<QueryResult>();
        // A second script waits here until the running one finishes; cancelling ct while waiting
        // throws before anything runs.
        await _gate.WaitAsync(ct);
        try
        {
            Notices.Clear();
            // Statements run in order and the first error stops the script, so later statements
            // never run after a failure.
            foreach (var st in SqlText.Statements(script))
            {
                var result = await RunStatementAsync(st, rowLimit, ct);
                results.Add(result);
                if (result.Error != null) break;
            }

            // What the server says on the way out comes after the last statement and belongs with it.
            if (results.Count > 0 && Notices.Count > 0)
                results[^1] = results[^1].WithNotices([.. Notices]);
        }
        finally
        {
            _gate.Release();
        }
        // An empty script yields an empty list, not an error.
        return results;
    }

    protected virtual ValueTask AfterStatementAsync(CancellationToken ct) => ValueTask.CompletedTask;

    protected async Task<QueryResult> RunStatementAsync(SqlText.Statement st, int? rowLimit, CancellationToken ct, Dictionary<string, object>? values = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var truncated = false;
        DbDataReader? reader = null;
        try
        {
            await using var cmd = Connection.CreateCommand();
            cmd.CommandText = st.Sql;
            foreach (var (name, value) in values ?? [])
            {
                var p = cmd.CreateParameter();
                (p.ParameterName, p.Value) = (name, value);
                cmd.Parameters.Add(p);
            }
            // Zero disables the provider's timeout, so a long query only ends through Cancel or
            // ct.
            cmd.CommandTimeout = 0; // the Cancel button is the whole story
            // Publishing the command lets Cancel, called from another thread, reach the running
            // statement.
            _current = cmd;
            reader = await cmd.ExecuteReaderAsync(ct);

            var columns = new List<ColumnMeta>();
            for (var i = 0; i < reader.FieldCount; i++)
                columns.Add(new ColumnMeta(i, reader.GetName(i), reader.GetDataTypeName(i)));

            var rows = new List<ResultRow>();
            // A statement that returns no columns is not read for rows.
            if (reader.FieldCount > 0)
            {
                while (await reader.ReadAsync(ct))
                {
                    // Reaching the limit reads one row past it: with a limit of 100, the 101st
                    // read sets truncated and cancels the server so the rest isn't streamed.
                    if (rowLimit is { } limit && rows.Count >= limit)
                    {
                        truncated = true;
                        cmd.Cancel();
                        break;
                    }
                    var cells = new string?[reader.FieldCount];
                    for (var i = 0; i < cells.Length; i++)
                        cells[i] = await reader.IsDBNullAsync(i, ct) ? null : ValueFormat.Format(reader.GetValue(i), Kind);
                    rows.Add(new ResultRow(rows.Count, cells));
                }
            }

            int? affected = null;
            // After a Cancel() the reader may complain on close; whatever it says belongs to
            // the query that's already dead.
            try
            {
                await reader.CloseAsync();
            }
            catch (DbException) when (truncated) { }
            catch (OperationCanceledException) when (truncated) { }
            // Affected rows are reported only for statements without columns; a negative count
            // means the provider doesn't know, and it is left null.
            // They are read before the follow-up below, whose own commands reset the count.
            if (columns.Count == 0 && reader.RecordsAffected >= 0)
                affected = reader.RecordsAffected;
            // A provider's follow-up after the statement; its failure doesn't fail the statement.
            try { await AfterStatementAsync(ct); }
            catch (DbException) { }
            catch (OperationCanceledException) { }

            return new QueryResult
            {
                Statement = st.Sql, Columns = columns, Rows = rows, AffectedRows = affected,
                Duration = sw.Elapsed, Truncated = truncated, Range = (st.Start, st.End),
            };
        }
        catch (OperationCanceledException)
        {
            // A cancelled statement becomes an error result, so ExecuteAsync stops the script
            // after it.
            return new QueryResult { Statement = st.Sql, Duration = sw.Elapsed, Error = DatabaseError.CancelledError, Range = (st.Start, st.End) };
        }
        catch (DbException e)
        {
            return new QueryResult { Statement = st.Sql, Duration = sw.Elapsed, Error = MapError(e), Range = (st.Start, st.End) };
        }
        finally
        {
            // A cancellation a moment later must find nothing to cancel.
            _current = null;
            if (reader != null)
            {
                // Dispose failures are swallowed so they cannot replace the result or error
                // already returned.
                try { await reader.DisposeAsync(); }
                catch (Exception) { }
            }
        }
    }

    public void Cancel()
    {
        // Volatile.Read picks up the command set on the executing thread; with no statement
        // running, this does nothing.
        try { Volatile.Read(ref _current)?.Cancel(); }
        catch (Exception) { }
    }

    /// <summary>The first result of a statement — for batteries of small lookups behind a dialog.</summary>
    protected async Task<QueryResult> QueryAsync(string sql, CancellationToken ct)
    {
        // This goes through the gate, so it waits behind any user script, and no row limit
        // applies.
        var all = await ExecuteAsync(sql, null, ct);
        if (all.Count == 0) throw new DatabaseException(new DatabaseError("empty statement"));
        // Only the first statement's error is checked; the others' results are discarded.
        if (all[0].Error is { } e) throw new DatabaseException(e);
        return all[0];
    }

    /// <summary>The same for one statement, with the named values bound as its parameters.</summary>
    protected async Task<QueryResult> QueryAsync(string sql, Dictionary<string, object> values, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        QueryResult result;
        try { result = await RunStatementAsync(new SqlText.Statement(sql, 0, sql.Length), null, ct, values); }
        finally { _gate.Release(); }
        if (result.Error is { } e) throw new DatabaseException(e);
        return result;
    }

    public abstract Task<IReadOnlyList<SchemaInfo>> SchemaTreeAsync(CancellationToken ct);

    /// <summary>Whatever the engine brings as part of the database and the export doesn't carry by itself; nothing by default.</summary>
    public virtual Task<IReadOnlyList<DbObject>> ObjectsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<DbObject>>([]);

    /// <summary>An object's DDL for the export to re-create it, read the way ObjectsAsync defines it; nothing by default.</summary>
    public virtual Task<string> ObjectDdlAsync(DbObject item, CancellationToken ct) => Task.FromResult("");
    public abstract Task<IReadOnlyList<ColumnInfo>> ColumnsAsync(TableRef table, CancellationToken ct);
    public abstract Task<RowIdentifier> RowIdentifierAsync(TableRef table, CancellationToken ct);
    public abstract Task<IReadOnlyList<IndexInfo>> IndexesAsync(TableRef table, CancellationToken ct);
    public abstract Task<string> TableDdlAsync(TableRef table, CancellationToken ct);

    public virtual async ValueTask DisposeAsync()
    {
        await Connection.DisposeAsync();
        // The connection is closed before the gate is disposed.
        _gate.Dispose();
    }
}
