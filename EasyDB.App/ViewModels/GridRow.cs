using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyDB.Core.Model;

namespace EasyDB.App.ViewModels;

/// <summary>
/// A grid row with edit state. For an existing row, `Cells` holds the current (possibly edited)
/// values and `Original` the values as loaded; a cell is "edited" when they differ. For an
/// insert row, `Original` is all null. `Deleted` marks a row for deletion.
/// </summary>
public sealed partial class GridRow : ObservableObject
{
    [ObservableProperty] private bool _deleted;

    public int Id { get; }
    /// <summary>Primary-key identity for this row; null for an insert row.</summary>
    public RowKey? Key { get; }
    /// <summary>Client-generated identity for an inserted row. Null for existing rows.</summary>
    public Guid? InsertId { get; }
    /// <summary>True for a row added in the grid and not yet inserted.</summary>
    public bool IsInsert => InsertId is not null;
    public string?[] Cells { get; private set; }
    public string?[] Original { get; }
    public bool[] Edited { get; private set; }

    public GridRow(ResultRow row, RowKey key)
    {
        Id = row.Id;
        Key = key;
        // Separate clones keep Cells, Original and row.Values independent, so an edit never
        // changes the loaded baseline.
        Cells = (string?[])row.Values.Clone();
        Original = (string?[])row.Values.Clone();
        Edited = new bool[row.Values.Length];
    }

    /// <summary>Creates an empty row to be inserted into the table (not yet persisted).</summary>
    public GridRow(int id, int columnCount, Guid insertId)
    {
        Id = id;
        InsertId = insertId;
        Cells = new string?[columnCount];
        Original = new string?[columnCount];
        Edited = new bool[columnCount];
    }

    public void SetCell(int index, string? value)
    {
        // Builds new arrays instead of mutating in place. Bindings then see a new reference on
        // each change; the same array instance would not refresh them.
        var cells = (string?[])Cells.Clone();
        var edited = (bool[])Edited.Clone();
        cells[index] = value;
        // An insert row counts any non-null value as edited. An existing row compares against
        // Original, so setting the loaded value back clears the flag, which is what Revert relies
        // on.
        edited[index] = IsInsert ? value != null : value != Original[index];
        Cells = cells;
        Edited = edited;
        NotifyCells();
    }

    public void Revert(int index) => SetCell(index, Original[index]);

    /// <summary>Accepts the current values as the new baseline (after a successful save).</summary>
    public void AcceptEdits()
    {
        // Original has no setter, so it is overwritten in place. Cells is then cloned so the two
        // never share one array.
        Array.Copy(Cells, Original, Cells.Length);
        Cells = (string?[])Cells.Clone();
        // A fresh all-false array: after a save, nothing counts as edited.
        Edited = new bool[Cells.Length];
        NotifyCells();
    }

    private void NotifyCells()
    {
        OnPropertyChanged(nameof(Cells));
        OnPropertyChanged(nameof(Edited));
    }
}

public static class GridRows
{
    public static ObservableCollection<GridRow> Build(QueryResult r, Func<ResultRow, RowKey> keyFor)
        => new(r.Rows.Select(row => new GridRow(row, keyFor(row))));
}
