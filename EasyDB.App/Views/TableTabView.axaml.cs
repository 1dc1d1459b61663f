using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using EasyDB.App.Controls;
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;
using EasyDB.Core.Model;

namespace EasyDB.App.Views;

/// <summary>State of a tab (Data / Structure / Indexes / DDL) plus its result grid.</summary>
public partial class TableTabView : UserControl
{
    private TabViewModel? _bound;
    private AppViewModel? _appForRowNumbers;

    public ResultGrid Grid => GridControl;
    private TabViewModel? Tab => DataContext as TabViewModel;

    public TableTabView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Bind();
        AttachedToVisualTree += (_, _) => ApplyRowNumbers();
        // The app's handler is released while the view is off screen, so a closed tab's view is
        // not kept alive by it; attaching again subscribes anew.
        DetachedFromVisualTree += (_, _) =>
        {
            if (_appForRowNumbers is { } app) app.PropertyChanged -= OnAppChanged;
            _appForRowNumbers = null;
        };

        GridControl.HeaderClicked += col => Tab?.ToggleSortAsync(col);
        GridControl.CellEdited += (row, i, v) => Tab?.OnCellEdited(row, i, v);
        GridControl.ColumnWidthChanged += () => Tab?.Session.SchedulePersist();
        GridControl.SelectionInfoChanged += () =>
            Tab?.SetSelection(GridControl.SelectedRows, GridControl.CurrentColumnIndex);
        GridControl.CellPointerPressed += (_, e) =>
        {
            // A right-click on an unselected row selects it first, and the clicked cell's column, so
            // the context menu acts on that cell; right-clicking inside an existing multi-selection
            // keeps the selection so copy and delete act on all selected rows.
            if (e.PointerPressedEventArgs.GetCurrentPoint(GridControl).Properties.IsRightButtonPressed
                && (e.Row as StyledElement)?.DataContext is GridRow row
                && !GridControl.SelectedItems.Contains(row))
            {
                GridControl.SelectedItem = row;
                GridControl.CurrentColumn = e.Column;
            }
        };
        GridControl.ContextFlyout = BuildCellMenu();
        GridControl.KeyDown += (_, e) =>
        {
            // Delete is ignored while a cell editor (TextBox) has focus so it deletes characters,
            // not rows, and it only deletes rows when the tab is editable.
            if (e.Key == Key.Delete && !(e.Source is TextBox) && Tab is { Editable: true })
            {
                Tab.DeleteSelectedRows();
                e.Handled = true;
            }
        };

        RawQueryButton.Click += (_, _) =>
        {
            if (Tab is not { } tab) return;
            tab.Filters.Visible = true;
            // the filter bar's where-input only exists once the bar is visible
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => this.GetVisualDescendants().OfType<FilterBar>().FirstOrDefault()?.FocusRawWhere(),
                Avalonia.Threading.DispatcherPriority.Input);
        };
        SegmentBox.SelectionChanged += (_, _) =>
        {
            if (Tab is { } tab && SegmentBox.SelectedItem is ListBoxItem item && item.Tag as string is { } tag)
                tab.Segment = tag;
        };
        // The structure / ddl strings can be illegible long lines – allow selecting and copying them.
        CopyDdlButton.Click += async (_, _) => await CopyAsync(Tab?.Ddl ?? "");
        NewQueryButton.Click += (_, _) => Tab?.Session.NewQueryTab();
        UndoRowsButton.Click += async (_, _) => await UndoRowsAsync();
        ReloadButton.Click += (_, _) => Tab?.ReloadAsync();
        RetryButton.Click += (_, _) => Tab?.LoadPageAsync();
        PrevButton.Click += (_, _) => Tab?.PrevPageAsync();
        NextButton.Click += (_, _) => Tab?.NextPageAsync();
        CountButton.Click += (_, _) => Tab?.CountAsync();
        PageSizeBox.SelectionChanged += (_, _) =>
        {
            // Skipped when the size equals the current one, so the initial OneTime binding does
            // not reload the page.
            if (Tab is { } tab && PageSizeBox.SelectedItem is int size && size != tab.State.PageSize)
                tab.SetPageSizeAsync(size);
        };

        AddRowButton.Click += (_, _) =>
        {
            if (Tab is not { } tab) return;
            var row = tab.AddRow();
            GridControl.ScrollIntoView(row, null);
            GridControl.SelectedItem = row;
        };
        DeleteRowsButton.Click += (_, _) => Tab?.DeleteSelectedRows();
        DiscardButton.Click += (_, _) => Tab?.DiscardChanges();
        ApplyButton.Click += async (_, _) => await ApplyPendingAsync();
        ExportButton.Click += async (_, _) =>
        {
            if (Tab is { } tab && TopLevel.GetTopLevel(this) is Window win)
                await ExportDialog.ShowTableAsync(win, tab);
        };

        // Selecting the tab already loads its page (TabViewModel.ActivatedAsync); this is the fallback
        // for tabs whose connection arrived late.
        AttachedToVisualTree += (_, _) =>
        {
            if (Tab is { HasLoaded: false, Session.IsConnected: true } tab)
                tab.LoadPageAsync();
        };
    }

    /// <summary>Applies the row-number settings to this tab's grid and keeps it in sync with later changes.</summary>
    private void ApplyRowNumbers()
    {
        if (Tab?.Session.App is not { } app) return;
        // The handler is attached once per AppViewModel instance until the view detaches; without
        // the reference check, each bind would add another handler and apply the settings again
        // for every earlier subscription.
        if (!ReferenceEquals(_appForRowNumbers, app))
        {
            _appForRowNumbers = app;
            app.PropertyChanged += OnAppChanged;
        }
        // Called on attach, on bind and on every ShowRowNumbers or RowHeight change, so it must
        // stay idempotent: it only overwrites the two grid properties.
        GridControl.RowHeight = app.RowHeight;
        GridControl.HeadersVisibility = app.ShowRowNumbers
            ? DataGridHeadersVisibility.Column | DataGridHeadersVisibility.Row
            : DataGridHeadersVisibility.Column;
    }

    private void OnAppChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AppViewModel.ShowRowNumbers) or nameof(AppViewModel.RowHeight))
            ApplyRowNumbers();
    }

    private void Bind()
    {
        // DataContextChanged can fire again with the same view model; returning early keeps the
        // event subscriptions below from being added twice. A different tab takes them over from
        // the one bound before, so the earlier tab no longer writes into this grid.
        if (Tab is not { } t || _bound == t) return;
        if (_bound is { } old)
        {
            old.CommitEditRequested -= CommitFocusedEdits;
            old.PropertyChanged -= OnTabChanged;
            old.RowsReplaced -= OnRowsReplaced;
            old.GridRefreshRequested -= GridControl.RefreshRows;
        }
        _bound = t;
        t.CommitEditRequested += CommitFocusedEdits;
        ApplyRowNumbers();

        // Falls back to the first item (Data) when the stored segment matches no tag.
        SegmentBox.SelectedItem = SegmentBox.Items.OfType<ListBoxItem>().FirstOrDefault(item => (string?)item.Tag == t.Segment)
                                  ?? SegmentBox.Items[0];
        // A tab restored on a non-data segment needs its structure loaded now, because no
        // selection change will trigger it.
        if (t.Segment != "data")
            t.LoadStructureAsync();
        t.PropertyChanged += OnTabChanged;
        t.RowsReplaced += OnRowsReplaced;
        t.GridRefreshRequested += GridControl.RefreshRows;
        // The view model may already hold a result when it is bound, and RowsReplaced will not
        // fire for it, so the grid is filled directly.
        if (t.Result is { } res)
        {
            GridControl.SetColumns(res.Columns, t.HiddenColumns, t.Editable, res.Rows, t.State.ResizedColumnWidths);
            GridControl.ItemsSource = t.Rows;
        }
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TabViewModel.Segment) && _bound is { } t)
            SegmentBox.SelectedItem = SegmentBox.Items.OfType<ListBoxItem>().FirstOrDefault(item => (string?)item.Tag == t.Segment)
                                      ?? SegmentBox.Items[0];
    }

    /// <summary>
    /// Columns are rebuilt before ItemsSource is replaced so the grid never shows new rows against
    /// the old column set.
    /// </summary>
    private void OnRowsReplaced()
    {
        if (_bound is not { } t) return;
        if (t.Result is { } result)
            GridControl.SetColumns(result.Columns, t.HiddenColumns, t.Editable, result.Rows, t.State.ResizedColumnWidths);
        GridControl.ItemsSource = t.Rows;
    }

    /// <summary>
    /// Ctrl+S in the main window must also save the cell that is still in edit mode – otherwise it would
    /// end up in neither the grid nor the save buffer.
    /// </summary>
    private void CommitFocusedEdits()
    {
        // The inspector commit only runs for the selected tab, so a background tab never commits
        // another tab's inspector edit.
        if (Tab is { } tab && tab.Session.SelectedTab == tab
            && TopLevel.GetTopLevel(this) is Window window)
            window.GetVisualDescendants().OfType<InspectorView>().FirstOrDefault()?.CommitFocusedEdit();

        // The cell is committed before the row; the row commit finishes a row edit that the cell
        // commit leaves open.
        GridControl.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        GridControl.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
    }

    public async Task ApplyPendingAsync()
    {
        if (Tab is not { } tab) return;
        // The commit and the focus move must come before ApplySql so the value being typed is in
        // the staged changes it reads.
        CommitFocusedEdits();
        ApplyButton.Focus();
        var statements = tab.ApplySql();
        // With nothing staged no dialog opens.
        if (statements.Count == 0)
            return;
        await ApplyChangesDialog.ShowAsync(TopLevel.GetTopLevel(this) as Window, tab, statements);
    }

    /// <summary>
    /// Undoes the last applied row change: the most recent staged cell edit if row edits are pending, otherwise
    /// the last row change committed in this session. Only available when the change is still verifiably in effect,
    /// so the entry is removed only once it has really been undone – retrying stays possible.
    /// </summary>
    public async Task UndoRowsAsync()
    {
        if (Tab is not { } tab) return;
        CommitFocusedEdits();
        UndoRowsButton.Focus();
        // A staged edit is undone locally first; only when none exists does it fall back to the
        // committed history, which needs the database.
        if (tab.UndoStagedEdit())
            return;
        if (!tab.Session.CanUndoRows)
        {
            tab.Error = new DatabaseError("No saved row change is available, or another tab has pending edits.");
            return;
        }
        // The last entry is shown, not removed; UndoLastRowChangeAsync decides whether it is
        // dropped, so a failed or declined undo can be retried.
        var last = tab.Session.RowUndoHistory[^1];
        var ok = await ConfirmSqlDialog.ShowAsync(TopLevel.GetTopLevel(this) as Window,
            "Undo changes to " + last.Table.DisplayName,
            "Restores the original values. If a row has changed since, nothing is undone.",
            last.Sql(tab.Session.Dialect), false);
        // A cancelled dialog leaves Error unchanged; otherwise the call's result replaces it, so a
        // null clears the bar.
        if (ok) tab.Error = await tab.Session.UndoLastRowChangeAsync();
    }

    private FluentAvalonia.UI.Controls.FAMenuFlyout BuildCellMenu()
    {
        var menu = new FluentAvalonia.UI.Controls.FAMenuFlyout();
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Copy Value", Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(() => CopyAsync(Tab?.SelectedValue ?? "NULL")) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Copy Row as CSV", Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(() => CopyRowsAsync(ExportFormat.Csv)) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Copy Row as JSON", Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(() => CopyRowsAsync(ExportFormat.Json)) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Copy Row as INSERT", Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(() => CopyRowsAsync(ExportFormat.Insert)) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutSeparator());
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
        {
            Text = "Choose referenced value…",
            Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(async () =>
            {
                if (Tab is { } tab && tab.SelectedColumnName is { } column && TopLevel.GetTopLevel(this) is Window win)
                    await DatabaseToolsDialog.ShowForeignKeyAsync(win, tab, column, tab.SetSelectedValue);
            })
        });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Set NULL", Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Tab?.SetSelectedValue(null)) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Revert Cell", Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Tab?.RevertSelectedCell()) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Filter by Value", Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Tab?.AddFilterFromSelection()) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutSeparator());
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Delete Row(s)", Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { if (Tab is { Editable: true } tab) tab.DeleteSelectedRows(); }) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutSeparator());
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Refresh", Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(() => Tab?.ReloadAsync() ?? Task.CompletedTask) });
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            { Text = "Undo Row Change", Command = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(UndoRowsAsync) });
        // Row heights are stored on the app view model, so picking one changes every tab through
        // ApplyRowNumbers.
        foreach (var (name, height) in new[] { ("Compact Rows", 22), ("Regular Rows", 26), ("Spacious Rows", 36) })
        {
            menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
            {
                Text = name,
                Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                {
                    if (Tab is { } tab)
                        tab.Session.App.RowHeight = height;
                })
            });
        }
        menu.Items.Add(new FluentAvalonia.UI.Controls.FAMenuFlyoutItem
        {
            Text = "Fit Columns to Data",
            Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            {
                if (Tab is not { } tab || tab.Result is not { } result) return;
                // Cleared before SetColumns because that call takes saved widths over the widths
                // fitted to the data.
                tab.State.ResizedColumnWidths.Clear(); // otherwise drag-resized widths would override the fit
                GridControl.SetColumns(result.Columns, tab.HiddenColumns, tab.Editable, result.Rows, tab.State.ResizedColumnWidths);
                // Persisted because the cleared widths are part of the saved tab state.
                tab.Session.SchedulePersist();
            })
        });
        return menu;
    }

    private async Task CopyAsync(string text)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    private Task CopyRowsAsync(ExportFormat format)
    {
        // Copying needs a visible result and at least one selected row; otherwise nothing is
        // written to the clipboard.
        if (Tab is not { VisibleResult: { } result } tab || tab.SelectedRows.Count == 0)
            return Task.CompletedTask;
        // Rows are renumbered from 0 in selection order, so exported indexes follow the selection,
        // not the page position.
        var rows = tab.SelectedRows.Select((row, i) => new ResultRow(i, row.Cells)).ToList();
        return CopyAsync(Exporters.Text(format, result.Columns, rows, tab.TableRef, tab.Session.Dialect));
    }
}
