/*
 * Collects pending edits to one result set (per-cell updates keyed by row, whole-row deletes and
 * new rows) and renders them as SQL statements or MongoDB shell commands. Both renderers emit
 * deletes, then updates, then inserts. Deletes and updates are sorted by KeyOrder, and inserts
 * keep the order they were added. Delete drops any cell edits already queued for that row. Copy
 * rebuilds the edits through Set and Delete so the copy owns its own dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace EasyDB.Core.Model;

/// <summary>
/// A new, not-yet-saved row in a data grid: values by column name plus a stable
/// identity for binding. Untouched columns keep the table's DEFAULT.
/// </summary>
public sealed record InsertRow
{
    /// <summary>
    /// Copy reuses this Id, so SetInsert and RemoveInsert find the same row by Id in a copy.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Dictionary<string, string?> Values { get; } = [];
}

/// <summary>
/// Edits against one result set, flushed as DELETE/UPDATE/INSERT statements. The Dictionary
/// and HashSet holding the edits are private, which keeps Count in step with them.
/// </summary>
public sealed class PendingChanges
{
    /// <summary>
    /// Maps each row key to its edited columns; a null value means the cell is set to NULL.
    /// </summary>
    readonly Dictionary<RowKey, Dictionary<string, string?>> _updates = [];
    readonly HashSet<RowKey> _deletes = [];
    readonly List<InsertRow> _inserts = [];

    /// <summary>
    /// Compares the keys' values pairwise and ordinally, then puts the shorter key first. For
    /// example, ["1"] sorts before ["1","2"], and "10" sorts before "9".
    /// </summary>
    static readonly System.Collections.Generic.IComparer<RowKey> KeyOrder =
        System.Collections.Generic.Comparer<RowKey>.Create((a, b) =>
        {
            var n = Math.Min(a.Values.Count, b.Values.Count);
            for (var i = 0; i < n; i++)
            {
                var cmp = string.CompareOrdinal(a.Values[i], b.Values[i]);
                if (cmp != 0) return cmp;
            }
            return a.Values.Count.CompareTo(b.Values.Count);
        });

    /// <summary>
    /// Builds a new outer dictionary on each read, but the inner column maps are the live ones,
    /// only cast to read-only.
    /// </summary>
    public IReadOnlyDictionary<RowKey, IReadOnlyDictionary<string, string?>> Updates =>
        _updates.ToDictionary(kv => kv.Key, kv => (IReadOnlyDictionary<string, string?>)kv.Value);
    public IReadOnlySet<RowKey> Deletes => _deletes;
    public IReadOnlyList<InsertRow> Inserts => _inserts;
    /// <summary>
    /// Counts rows with edits, not cells: two edited cells on one row plus one delete gives 2.
    /// </summary>
    public int Count => _updates.Count + _deletes.Count + _inserts.Count;
    public bool IsEmpty => _updates.Count == 0 && _deletes.Count == 0 && _inserts.Count == 0;

    public void Set(RowKey row, string column, string? value)
    {
        if (!_updates.TryGetValue(row, out var cols))
            _updates[row] = cols = [];
        cols[column] = value;
    }

    /// <summary>The pending value for a cell, if this edit set holds one.</summary>
    public bool TryGetValue(RowKey row, string column, out string? value)
    {
        if (_updates.TryGetValue(row, out var cols) && cols.TryGetValue(column, out value))
            return true;
        value = null;
        return false;
    }

    public void Revert(RowKey row, string column)
    {
        if (!_updates.TryGetValue(row, out var cols)) return;
        cols.Remove(column);
        // Dropping the emptied map keeps Count and IsEmpty from counting a row that has no edits
        // left.
        if (cols.Count == 0) _updates.Remove(row);
    }

    public void Delete(RowKey row)
    {
        _deletes.Add(row);
        // Queued cell edits for the row are discarded here, and Undelete does not bring them back.
        _updates.Remove(row);
    }

    public void Undelete(RowKey row) => _deletes.Remove(row);

    public InsertRow Insert(IDictionary<string, string?>? values = null)
    {
        var r = new InsertRow();
        if (values is not null)
            foreach (var (col, val) in values)
                r.Values[col] = val;
        _inserts.Add(r);
        return r;
    }

    public void SetInsert(Guid id, string column, string? value)
    {
        // An unknown id is silently ignored.
        var r = _inserts.FirstOrDefault(r => r.Id == id);
        if (r is not null) r.Values[column] = value;
    }

    public void RemoveInsert(Guid id) => _inserts.RemoveAll(r => r.Id == id);

    /// <summary>
    /// A deep copy.
    /// </summary>
    public PendingChanges Copy()
    {
        var copy = new PendingChanges();
        foreach (var (key, cols) in _updates)
            foreach (var (col, val) in cols)
                copy.Set(key, col, val);
        foreach (var key in _deletes)
            copy.Delete(key);
        foreach (var row in _inserts)
        {
            // Values are copied into a fresh dictionary so edits to the copy don't reach this
            // set's rows.
            var fresh = new InsertRow { Id = row.Id };
            foreach (var (col, val) in row.Values)
                fresh.Values[col] = val;
            copy._inserts.Add(fresh);
        }
        return copy;
    }

    /// <summary>Empty the set in place.</summary>
    public void Clear()
    {
        _updates.Clear();
        _deletes.Clear();
        _inserts.Clear();
    }

    /// <summary>
    /// The pending edits as MongoDB commands — deleteOne / updateOne / insertOne — in a
    /// stable order. _id cannot be changed. Identity is the original _id.
    /// </summary>
    public IReadOnlyList<string> MongoCommands(TableRef table,
        IReadOnlyDictionary<string, string> columnTypes)
    {
        // Without a schema this yields db.getCollection(name); with one, getSiblingDB selects that
        // database first.
        var target = "db" +
            (table.Schema is null ? "" : $".getSiblingDB({Dialect.JsonString(table.Schema)})") +
            $".getCollection({Dialect.JsonString(table.Name)})";
        var cmds = new List<string>();
        // Returns null for null, and a quoted string when the column is typed "string". Otherwise
        // it parses the text with MongoCommand.Value into shell-mode JSON, falling back to a
        // quoted string when parsing throws FormatException.
        string typed(string column, string? value)
        {
            if (value is null) return "null";
            if (columnTypes.GetValueOrDefault(column) == "string")
                return Dialect.JsonString(value);
            try
            {
                return MongoCommand.Value(value).ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.Shell });
            }
            catch (FormatException)
            {
                return Dialect.JsonString(value);
            }
        }
        string filter(RowKey key)
        {
            // The key must hold exactly one non-null value, the document's original _id.
            if (key.Values.Count != 1 || key.Values[0] is null)
                throw new InvalidOperationException("A MongoDB edit requires the original _id.");
            return "{\"_id\":" + typed("_id", key.Values[0]) + "}";
        }
        // Fields are written in ordinal key order, so each call renders the same document text.
        string fields(IReadOnlyDictionary<string, string?> values) => "{" + string.Join(",",
            values.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => $"{Dialect.JsonString(p.Key)}:{typed(p.Key, p.Value)}")) + "}";
        foreach (var key in _deletes.OrderBy(k => k, KeyOrder))
            cmds.Add($"{target}.deleteOne({filter(key)})");
        foreach (var (key, values) in _updates.OrderBy(p => p.Key, KeyOrder))
        {
            // Throwing here means no commands are returned at all, including the deletes already
            // built.
            if (values.ContainsKey("_id"))
                throw new InvalidOperationException("MongoDB _id cannot be changed.");
            cmds.Add($"{target}.updateOne({filter(key)}, {{\"$set\":{fields(values)}}})");
        }
        foreach (var row in _inserts)
            cmds.Add($"{target}.insertOne({fields(row.Values)})");
        return cmds;
    }

    /// <summary>
    /// DELETE/UPDATE/INSERT statements for the pending edits, rows pinned by the backend's
    /// identifier. Deletes come before updates, then inserts, in a stable order.
    /// </summary>
    public IReadOnlyList<string> Sql(TableRef table, RowIdentifier identifier, SqlDialect dialect)
    {
        // For Ctid and RowId kinds the internal row identifier is matched. Other kinds match each
        // key column, using IS NULL for null values because = NULL matches no row in SQL. Zip
        // stops at the shorter of the column and value lists.
        string where(RowKey key) => string.Join(" AND ",
            identifier.Columns.Zip(key.Values, (col, val) => identifier.Kind switch
            {
                RowIdentifierKind.Ctid => "ctid = " + Dialect.QuoteLiteral(dialect, val) + "::tid",
                RowIdentifierKind.RowId => $"rowid = {Dialect.QuoteLiteral(dialect, val)}",
                _ => val is null
                    ? Dialect.QuoteIdentifier(dialect, col) + " IS NULL"
                    : Dialect.QuoteIdentifier(dialect, col) + " = " + Dialect.QuoteLiteral(dialect, val),
            }));
        var qualified = Dialect.Qualified(dialect, table);
        var stmts = new List<string>();
        foreach (var key in _deletes.OrderBy(k => k, KeyOrder))
            stmts.Add($"DELETE FROM {qualified} WHERE {where(key)}");
        foreach (var (key, cols) in _updates.OrderBy(kv => kv.Key, KeyOrder))
        {
            // Skips a row whose column map is empty, which would otherwise render an UPDATE with
            // no SET list.
            if (cols.Count == 0) continue;
            // Assignments in ordinal column order, so every flush renders the same SET clause.
            var set = string.Join(", ", cols.Keys.OrderBy(c => c, StringComparer.Ordinal).Select(c =>
                $"{Dialect.QuoteIdentifier(dialect, c)} = {Dialect.QuoteLiteral(dialect, cols[c])}"));
            stmts.Add($"UPDATE {qualified} SET {set} WHERE {where(key)}");
        }
        foreach (var row in _inserts)
        {
            var cols = row.Values.Keys.OrderBy(c => c, StringComparer.Ordinal).ToList();
            // A new row with no values set gets DEFAULT VALUES, so every column takes its table
            // default.
            if (cols.Count == 0)
                stmts.Add($"INSERT INTO {qualified} DEFAULT VALUES");
            else
                stmts.Add($"INSERT INTO {qualified} ({string.Join(", ", cols.Select(c => Dialect.QuoteIdentifier(dialect, c)))}) " +
                          $"VALUES ({string.Join(", ", cols.Select(c => Dialect.QuoteLiteral(dialect, row.Values[c])))})");
        }
        return stmts;
    }
}
