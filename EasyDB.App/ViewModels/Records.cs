using System;
using System.Collections.Generic;
using System.Linq;
using EasyDB.Core.Model;

namespace EasyDB.App.ViewModels;

public sealed record LogLine(DateTimeOffset At, string Text, bool IsError);

public sealed record HostKeyPrompt(string Host, int Port, string Fingerprint);

/// <summary>A row's values captured before an edit, or the values to restore on undo.
/// Positionally `Values[i]` aligns with the undo entry's `Columns[i]`, and <c>Key</c>
/// identifies the row.</summary>
public sealed record RowSnapshot(RowKey Key, string?[] Values);

/// <summary>One row that changed: its values before the save and after it. A missing
/// <c>Before</c> means the row was inserted; a missing <c>After</c> means it was deleted.</summary>
public sealed record RowChange(RowSnapshot Before, RowSnapshot After);

/// <summary>One editing-grid save kept for Edit → Undo: which table, how to recognize the
/// row(s) touched, every column's name as it was when committed, the table's definition,
/// and the row changes to revert.</summary>
public sealed record RowUndoEntry(
    TableRef Table,
    RowIdentifier Identifier,
    List<string> Columns,
    string Definition,
    // Chronological (saved/committed) order; `Sql` below walks it in reverse.
    List<RowChange> Changes)
{
    /// <summary>The `x = ... AND y = ...` predicate matching the row a key identifies.</summary>
    public static string Predicate(RowIdentifier identifier, RowKey key, SqlDialect dialect) => string.Join(
        " AND ",
        identifier.Columns.Zip(key.Values, (name, value) => identifier.Kind == RowIdentifierKind.Ctid
            ? "ctid = " + Dialect.QuoteLiteral(dialect, value!) + "::tid"
            : value is null
                ? Dialect.QuoteIdentifier(dialect, name) + " IS NULL"
                : Dialect.QuoteIdentifier(dialect, name) + " = " + Dialect.QuoteLiteral(dialect, value)));

    /// <summary>The SQL that <i>undoes <c>change</c></i>.</summary>
    public string Sql(SqlDialect dialect, RowChange change)
    {
        var target = Dialect.Qualified(dialect, Table);
        // Quoted in Columns order so names[i] lines up with each snapshot's Values[i].
        var names = Columns.Select(c => Dialect.QuoteIdentifier(dialect, c)).ToArray();
        var orAbort = dialect == SqlDialect.Sqlite ? " OR ABORT" : "";
        // Both snapshots present means the row was updated: SET restores the Before values, and
        // WHERE matches the After key because that is how the row is identified now.
        if (change is { Before: { } before, After: { } after })
        {
            // String != compares by value, and two nulls count as equal, so only columns whose
            // text or nullness actually changed are reset.
            var setClauses = Enumerable.Range(0, names.Length)
                .Where(i => before.Values[i] != after.Values[i])
                .Select(i => names[i] + " = " + Literal(dialect, before.Values[i]))
                .ToList();
            // When no column differs, a SQL comment is returned instead, so the entry's joined
            // script still has one statement slot per change.
            return setClauses.Count == 0
                ? "-- Row values were unchanged"
                : $"UPDATE{orAbort} {target} SET {string.Join(", ", setClauses)} WHERE {Predicate(Identifier, after.Key, dialect)}";
        }
        else if (change is { After: { } removedAfter })
        {
            // Only After present means the save inserted this row, so undo removes it by its
            // current key.
            return $"DELETE FROM {target} WHERE {Predicate(Identifier, removedAfter.Key, dialect)}";
        }
        else
        {
            // The remaining case has only Before, meaning the row was deleted, so undo re-inserts
            // every captured value.
            var inserted = change.Before!;
            // Lets PostgreSQL accept the original values for identity columns instead of rejecting
            // or regenerating them.
            var overriding = dialect == SqlDialect.Postgres ? " OVERRIDING SYSTEM VALUE" : "";
            var values = inserted.Values.Select(v => Literal(dialect, v));
            return $"INSERT{orAbort} INTO {target} ({string.Join(", ", names)}){overriding} VALUES ({string.Join(", ", values)})";
        }
    }

    /// <summary>Snapshot values are already SQL literals (quote_nullable / quote), so they go in as they are.</summary>
    private static string Literal(SqlDialect dialect, string? value) => value ?? "NULL";

    /// <summary>The undo statements for every change in this entry, most recently saved first.</summary>
    public string Sql(SqlDialect dialect) => string.Join(";\n",
        Changes.AsEnumerable().Reverse().Select(change => Sql(dialect, change))) + ";";
}
