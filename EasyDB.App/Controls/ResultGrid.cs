using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using EasyDB.App.ViewModels;
using EasyDB.App.Views;
using EasyDB.Core.Model;

namespace EasyDB.App.Controls;

/// <summary>
/// The results table — a DataGrid with a tag per column. Content binds to the
/// cells array with indexers. Long text is truncated by the control.
/// </summary>
public sealed class ResultGrid : DataGrid
{
    int? _currentColumn;

    /// <summary>
    /// Reuses the stock DataGrid theme; without this override the subclass would look for a style
    /// keyed to ResultGrid and render unstyled.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(DataGrid);

    /// <summary>Index of the selected column — null if none.</summary>
    public int? CurrentColumnIndex => _currentColumn;

    /// <summary>Fires after a cell edit is committed.</summary>
    public event Action<GridRow, int, string?>? CellEdited;

    /// <summary>Fired when a column header is clicked to sort; carries the column name.</summary>
    public event Action<string>? HeaderClicked;

    /// <summary>Fires when the current cell or selection rows change.</summary>
    public event Action? SelectionInfoChanged;

    /// <summary>Currently selected rows.</summary>
    public IReadOnlyList<GridRow> SelectedRows => [.. SelectedItems.OfType<GridRow>()];

    public ResultGrid()
    {
        AutoGenerateColumns = false;
        CanUserReorderColumns = true;
        CanUserResizeColumns = true;
        CanUserSortColumns = true;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
        SelectionMode = DataGridSelectionMode.Extended;
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        HeadersVisibility = DataGridHeadersVisibility.All;
        RowHeight = 26;
        FontSize = 12;
        IsReadOnly = true;

        // Sorting handled by host via event. Suppress DataGrid's built-in sort.
        Sorting += (_, e) =>
        {
            // Marking the event handled keeps DataGrid from sorting on its own. The host re-sorts
            // using the header text, which is the column name.
            e.Handled = true;
            if (e.Column?.Header is string key)
                HeaderClicked?.Invoke(key);
        };

        // Track the current cell's column.
        CurrentCellChanged += (_, _) =>
        {
            // Columns not built by SetColumns carry no int tag, so this resets to null.
            _currentColumn = CurrentColumn?.Tag as int?;
            SelectionInfoChanged?.Invoke();
        };
        CellPointerPressed += (_, e) =>
        {
            if (e.Column?.Tag is int i)
                _currentColumn = i;
            SelectionInfoChanged?.Invoke();
        };
        SelectionChanged += (_, _) => SelectionInfoChanged?.Invoke();
        CellEditEnding += OnEdited;
        // Row number in the header gutter, plus the deleted-row class.
        LoadingRow += (_, e) =>
        {
            e.Row.Header = (e.Row.Index + 1).ToString();
            // Rows are recycled, so the class is set both ways on every load. Otherwise a reused
            // row could keep a stale deleted style.
            e.Row.Classes.Set("deleted", (e.Row.DataContext as GridRow)?.Deleted ?? false);
        };
    }

    /// <summary>
    /// Estimated width for a column: measured widest cell (capped at 480) + header padding.
    /// Used when no saved width is available.
    /// </summary>
    public static double WidthFor(ColumnMeta c, IReadOnlyList<ResultRow>? sample)
    {
        double HeaderW() => MeasureText(c.Name, FontWeight.SemiBold) + 52;
        double CellW(ResultRow r) => c.Index < r.Values.Length ? MeasureText(r.Values[c.Index] ?? "NULL", FontWeight.Normal) : 0;
        // An empty sample yields 0 through DefaultIfEmpty, so Max never throws. Rows shorter than
        // the column index count as width 0.
        var cellMax = sample is null ? 0 : sample.Select(CellW).DefaultIfEmpty(0).Max();
        // Example: a header measuring 60 gives 112, and a widest cell of 500 gives min(480, 540) =
        // 480, so the width is 480. The result is never below 44.
        return Math.Max(44, Math.Max(HeaderW(), Math.Min(480, cellMax + 40)));
    }

    /// <summary>
    /// One-shot layout: tags each column with its index, wires the indexers.
    /// Skips <paramref name="hidden"/> columns; read-only when not editable.
    /// Pre-fills widths from <paramref name="widths"/> (per-source autofit cache).
    /// </summary>
    public void SetColumns(
        IReadOnlyList<ColumnMeta> columns, ISet<string> hidden, bool editable,
        IReadOnlyList<ResultRow>? sample = null, Dictionary<string, double>? widths = null)
    {
        _currentColumn = null;
        IsReadOnly = !editable;
        Columns.Clear();

        foreach (var c in columns)
        {
            if (hidden.Contains(c.Name))
                continue;
            var i = c.Index;
            var column = new DataGridTemplateColumn
            {
                Header = c.Name,
                Tag = i,
                IsReadOnly = !editable,
                CanUserSort = true,
                MinWidth = 44,
                Width = new DataGridLength(Math.Max(44, widths?.GetValueOrDefault(c.Name) is { } saved and > 0 ? saved : WidthFor(c, sample))),
                CellTemplate = new FuncDataTemplate<GridRow>((_, _) =>
                {
                    // Indexer bindings into the row; the TextBlock trims long text.
                    var tb = new TextBlock
                    {
                        FontSize = 12,
                        FontFamily = FontFamily.Default,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(6, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    // Captures the column's own index i, not its position in the grid, so hidden
                    // columns and reordering leave bindings pointing at the right cell.
                    tb[!TextBlock.TextProperty] = new Binding($"Cells[{i}]") { Converter = Converters.NullText };
                    tb[!TextBlock.OpacityProperty] = new Binding($"Cells[{i}]") { Converter = Converters.NullOpacity };
                    // Edited-cell tint comes from the row's Edited[i] array.
                    tb[!TextBlock.BackgroundProperty] = new Binding($"Edited[{i}]") { Converter = Converters.EditedBrush };
                    return tb;
                }),
                CellEditingTemplate = new FuncDataTemplate<GridRow>((_, _) =>
                {
                    var tb = new TextBox
                    {
                        FontSize = 12,
                        FontFamily = FontFamily.Default,
                        Margin = new Thickness(0),
                        VerticalAlignment = VerticalAlignment.Stretch,
                    };
                    // One-way binding, so typing never writes into the row. The committed text is
                    // read from the TextBox in OnEdited instead.
                    tb[!TextBox.TextProperty] = new Binding($"Cells[{i}]") { Mode = BindingMode.OneWay };
                    return tb;
                }),
            };

            // Record width after user drag and let the host refresh + persist.
            column.PropertyChanged += (_, e) =>
            {
                // Only absolute widths are stored, so auto or star sizing never overwrites a saved
                // pixel width. Widths are keyed by column name, and the dictionary belongs to the
                // caller.
                if (e.Property == DataGridColumn.WidthProperty && widths is not null
                    && column.Width.IsAbsolute)
                {
                    widths[c.Name] = column.Width.Value;
                    ColumnWidthChanged?.Invoke();
                }
            };

            Columns.Add(column);
        }
    }

    /// <summary>Fires after the user resizes a column, so the host can persist widths.</summary>
    public event Action? ColumnWidthChanged;

    /// <summary>Cheap visual refresh after a pending edit/delete change.</summary>
    public void RefreshRows()
    {
        // Touches only realized rows. Rows scrolled out of view are restyled when LoadingRow fires
        // for them.
        foreach (var row in this.GetVisualDescendants().OfType<DataGridRow>())
            row.Classes.Set("deleted", (row.DataContext as GridRow)?.Deleted ?? false);
    }

    void OnEdited(object? _, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits and cells without a GridRow or int tag are ignored.
        if (e.EditAction != DataGridEditAction.Commit || e.Row.DataContext is not GridRow r || e.Column.Tag is not int i)
            return;
        var value = (e.EditingElement as TextBox)?.Text;
        // With no subscriber the edit is written straight to the row. With a subscriber, the
        // handler decides and the row is left unchanged here.
        if (CellEdited is null)
            r.SetCell(i, value);
        else
            CellEdited(r, i, value);
    }

    // TextBlock width for autofit; close enough without external layout calc.
    internal static double MeasureText(string text, FontWeight weight)
        => new FormattedText(text.Replace("\n", "↵"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: weight), 12, Brushes.Black).Width;
}
