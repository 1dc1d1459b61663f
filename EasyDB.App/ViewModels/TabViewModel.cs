using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyDB.Core.Model;

namespace EasyDB.App.ViewModels;

/// <summary>
/// One workspace tab: a table (paged data, structure, indexes, DDL and staged edits), a query
/// editor with its results, or the query pad. The persisted part lives in <see cref="State"/>;
/// everything else is rebuilt when the tab is shown.
/// </summary>
public sealed partial class TabViewModel : ObservableObject
{
    private static readonly int[] OfferedPageSizes = [10, 50, 100, 500, 1000, 5000];

    /// <summary>Snapshots of <see cref="Pending"/> taken before each staged edit, newest on top.</summary>
    private readonly Stack<PendingChanges> _staged = new();
    private CancellationTokenSource? _loadCts;
    /// <summary>Positions of the row identifier's columns in <see cref="Result"/>; null when one is missing.</summary>
    private int[]? _keyIndexes;
    private bool _structureLoaded;
    private long? _total;
    private IReadOnlyList<GridRow> _selectedRows = [];
    private int? _selectedColumn;

    public SessionViewModel Session { get; }
    public TabState State { get; }
    public FilterBarViewModel Filters { get; }

    public TabViewModel(TabState state, SessionViewModel session)
    {
        State = state;
        Session = session;
        // Created last: the filter bar reads State, Session and WhereClause while it is built.
        Filters = new FilterBarViewModel(this);
    }

    public Guid Id => State.Id;
    public string Title => State.Title;
    public TableRef? TableRef => State.Kind.Table;
    public bool IsTable => TableRef is not null;
    public bool IsPad => State.Kind.IsPad;

    public bool IsPinned
    {
        get => State.IsPinned;
        set { if (State.IsPinned != value) { State.IsPinned = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// The editor text. The pad's text is also the shared "queryPad" setting, so every session's
    /// pad edits the same statements.
    /// </summary>
    public string Sql
    {
        get => State.Sql;
        set
        {
            if (State.Sql == value) return;
            State.Sql = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PadStatements));
            OnPropertyChanged(nameof(HasSavedQueries));
            if (IsPad) Session.App.Store.SetSetting("queryPad", value);
            Session.SchedulePersist();
        }
    }

    /// <summary>"data", "structure", "indexes" or "ddl". Leaving "data" loads the structure once.</summary>
    public string Segment
    {
        get => State.Segment;
        set
        {
            if (State.Segment == value) return;
            State.Segment = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsDataSegment));
            OnPropertyChanged(nameof(ShowNoIndexes));
            Session.SchedulePersist();
            if (value != "data" && !_structureLoaded) _ = LoadStructureAsync();
        }
    }

    public bool IsDataSegment => Segment == "data";

    // ---- Load and run state --------------------------------------------------

    /// <summary>A query, script or EXPLAIN of this tab is executing.</summary>
    [ObservableProperty] private bool _running;

    /// <summary>A table page is being read.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(CanPrevPage), nameof(CanNextPage))]
    private bool _loading;

    [ObservableProperty] private bool _isCounting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoIndexes))]
    private bool _isStructureLoading;

    /// <summary>False until the current page was read on this connection; a false tab reloads when shown.</summary>
    [ObservableProperty] private bool _hasLoaded;

    /// <summary>Set when a refresh was asked for during a load: the tab reloads once that load ends.</summary>
    public bool RefreshAfterLoad { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private DatabaseError? _error;

    public bool HasError => Error is not null;

    /// <summary>Editor offset of the last error: where its statement starts plus the error's position in it.</summary>
    [ObservableProperty] private int? _errorOffset;

    // ---- Results -------------------------------------------------------------

    /// <summary>The loaded page of a table tab, or the result selected among a query tab's results.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedResult), nameof(VisibleResult), nameof(StatusText), nameof(CanNextPage))]
    private QueryResult? _result;

    public ObservableCollection<QueryResult> Results { get; } = new();
    public QueryResult? SelectedResult => Result;

    /// <summary>
    /// A table tab's page as the grid shows it: the columns added only to identify rows (ctid,
    /// rowid) are left out. Null for query tabs, whose results are read through SelectedResult.
    /// </summary>
    public QueryResult? VisibleResult => IsTable && Result is { } r
        ? r with { Columns = r.Columns.Where(c => !HiddenColumns.Contains(c.Name)).ToList() }
        : null;

    public ObservableCollection<GridRow> Rows { get; private set; } = new();

    /// <summary>Result columns the grid doesn't show: the system columns the row identifier adds.</summary>
    public ISet<string> HiddenColumns { get; private set; } = new HashSet<string>();

    public event Action? CommitEditRequested;
    /// <summary>Raised after <see cref="Rows"/> (and maybe <see cref="Result"/>) was replaced.</summary>
    public event Action? RowsReplaced;
    /// <summary>Raised when rows changed their deleted mark, which the grid styles by hand.</summary>
    public event Action? GridRefreshRequested;

    // ---- Table metadata ------------------------------------------------------

    [ObservableProperty] private IReadOnlyList<ColumnInfo> _columnsInfo = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoIndexes))]
    private IReadOnlyList<IndexInfo> _indexes = [];

    [ObservableProperty] private string _ddl = "";

    public bool ShowNoIndexes => Segment == "indexes" && _structureLoaded && !IsStructureLoading && Indexes.Count == 0;

    public RowIdentifier Identifier { get; private set; } = RowIdentifier.None;

    /// <summary>Cells can be edited only when every identifier column came back with the page.</summary>
    public bool Editable => IsTable && !Session.Config.ReadOnly && Identifier.IsEditable && _keyIndexes is not null;

    /// <summary>
    /// Saved undo replays row images through RETURNING and catalog reads that exist on PostgreSQL
    /// and SQLite only, and it brings its own transaction, so it needs autocommit and none open.
    /// </summary>
    public bool SupportsSavedUndo => Editable && Session.Dialect is SqlDialect.Postgres or SqlDialect.Sqlite
        && Session.AutoCommit && !Session.InTransaction;

    // ---- Filters, paging and the SQL they make --------------------------------

    public string? WhereClause =>
        FilterSql.WhereClause(State.FilterGroups, State.GroupConjunction, State.RawWhere, Session.Dialect);

    private List<(string Column, bool Ascending)> OrderBy => State.Sort.Select(s => (s.Column, s.Ascending)).ToList();

    /// <summary>The page read: the known columns, the identifier's system columns, filters, sort and paging.</summary>
    public string PageSql => TableRef is { } table
        ? Session.Dialect.PageSql(table, ColumnsInfo.Select(c => c.Name).ToList(), Identifier.ExtraSelectColumns,
            WhereClause, OrderBy, State.PageSize, State.Page * State.PageSize)
        : "";

    /// <summary>Every row matching the filters, in the tab's sort.</summary>
    public string? ExportSql => TableRef is { } table ? Session.Dialect.ExportSql(table, WhereClause, OrderBy) : null;

    /// <summary>The offered sizes, plus the tab's own so the box can show it.</summary>
    public IReadOnlyList<int> PageSizes => OfferedPageSizes.Append(State.PageSize).Distinct().Order().ToList();

    public bool CanPrevPage => !Loading && State.Page > 0;

    /// <summary>A full page suggests more rows; a known count says for sure.</summary>
    public bool CanNextPage => !Loading && Result is { } r && r.Rows.Count >= State.PageSize
        && (_total is not { } total || (State.Page + 1L) * State.PageSize < total);

    public string PageLabel => _total is { } total
        ? $"Page {State.Page + 1:N0} of {Math.Max(1, (total + State.PageSize - 1) / State.PageSize):N0}"
        : $"Page {State.Page + 1:N0}";

    /// <summary>For example "Rows 11–20 of 1,234 · 8 ms"; the total shows once counted.</summary>
    public string StatusText
    {
        get
        {
            if (Result is not { } r) return Loading ? "Loading…" : "";
            if (r.Rows.Count == 0) return "No rows";
            var first = (long)State.Page * State.PageSize + 1;
            return $"Rows {first:N0}–{first + r.Rows.Count - 1:N0}{(_total is { } total ? $" of {total:N0}" : "")} · {QueryResult.FormatDuration(r.Duration)}";
        }
    }

    public string? CountHint => _total is { } total
        ? $"{total:N0} rows match the current filters"
        : "Count the rows that match the current filters";

    private void NotifyPaging()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(CountHint));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
    }

    // ---- Lifecycle -------------------------------------------------------------

    public async Task ActivatedAsync()
    {
        if (IsPad) SyncPadFromStore();
        if (!IsTable) return;
        if (!HasLoaded && !Loading) await LoadPageAsync();
        if (Segment != "data" && !_structureLoaded) await LoadStructureAsync();
    }

    /// <summary>Drops an unfinished page read; HasLoaded stays false, so it runs again when the tab is shown.</summary>
    public void Deactivate() => _loadCts?.Cancel();

    /// <summary>After a reconnect, an error from the previous connection no longer applies.</summary>
    public void ClearStaleError() => Error = null;

    /// <summary>Asks the view to commit the cell being edited, so its value is staged.</summary>
    public void CommitActiveEdit() => CommitEditRequested?.Invoke();

    public string SaveJson() => State.Save();

    // ---- Table pages -----------------------------------------------------------

    /// <summary>
    /// Reads the current page. The columns and row identifier are read first whenever the page is
    /// not loaded yet, since the table may have changed meanwhile. A newer read cancels this one.
    /// </summary>
    public async Task LoadPageAsync()
    {
        if (TableRef is not { } table) return;
        if (Session.Connection is not { } connection)
        {
            Error = new DatabaseError("Not connected");
            return;
        }
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        Loading = true;
        try
        {
            if (!HasLoaded || ColumnsInfo.Count == 0)
            {
                ColumnsInfo = await connection.ColumnsAsync(table, cts.Token);
                Identifier = await connection.RowIdentifierAsync(table, cts.Token);
                HiddenColumns = new HashSet<string>(Identifier.Kind is RowIdentifierKind.Ctid or RowIdentifierKind.RowId ? Identifier.Columns : []);
                Filters.RefreshColumns();
            }
            var result = (await Session.RunAsync(PageSql, null, false, cts.Token)).FirstOrDefault()
                ?? throw new DatabaseException(new DatabaseError("The database returned no result."));
            if (cts.IsCancellationRequested) return;
            if (result.Error is { } error) throw new DatabaseException(error);
            // A MongoDB find that returns no document has no fields, so the page takes the tab's columns.
            if (result.Columns.Count == 0) result = result with { Columns = ColumnsInfo.Select((c, i) => new ColumnMeta(i, c.Name, c.Type)).ToList() };
            var names = result.Columns.Select(c => c.Name).ToList();
            var keys = Identifier.Columns.Select(c => names.IndexOf(c)).ToArray();
            _keyIndexes = keys.Contains(-1) ? null : keys;
            Error = null;
            Result = result;
            HasLoaded = true;
            // Staged edits are keyed by row, so they survive paging and reloads and are laid over
            // the new rows.
            RebuildRows();
            OnPropertyChanged(nameof(Editable));
            OnPropertyChanged(nameof(SupportsSavedUndo));
        }
        catch (Exception) when (cts.IsCancellationRequested) { }
        catch (DatabaseException ex) { Error = ex.Error; }
        catch (Exception ex) { Error = new DatabaseError(ex.Message); }
        finally
        {
            if (_loadCts == cts) { _loadCts = null; Loading = false; }
            cts.Dispose();
            NotifyPaging();
        }
        if (RefreshAfterLoad && _loadCts is null)
        {
            RefreshAfterLoad = false;
            await ReloadAsync();
        }
    }

    /// <summary>Reads columns, identifier and page again, forgets the count, and reloads the structure if shown.</summary>
    public async Task ReloadAsync()
    {
        if (!IsTable) return;
        HasLoaded = false;
        _structureLoaded = false;
        _total = null;
        await LoadPageAsync();
        if (Segment != "data") await LoadStructureAsync();
    }

    public Task PrevPageAsync()
    {
        if (State.Page == 0) return Task.CompletedTask;
        State.Page--;
        return PageChangedAsync();
    }

    public Task NextPageAsync()
    {
        if (!CanNextPage) return Task.CompletedTask;
        State.Page++;
        return PageChangedAsync();
    }

    public Task SetPageSizeAsync(int size)
    {
        State.PageSize = size;
        State.Page = 0;
        return PageChangedAsync();
    }

    /// <summary>Sorts by one column: ascending, then descending, then unsorted.</summary>
    public Task ToggleSortAsync(string column)
    {
        var current = State.Sort.FirstOrDefault(s => s.Column == column);
        State.Sort = current is null ? [new SortKey(column, true)]
            : current.Ascending ? [new SortKey(column, false)]
            : [];
        State.Page = 0;
        return PageChangedAsync();
    }

    /// <summary>Called by the filter bar once State holds its filters.</summary>
    public Task ApplyFiltersAsync()
    {
        State.Page = 0;
        _total = null;
        return PageChangedAsync();
    }

    private Task PageChangedAsync()
    {
        Session.SchedulePersist();
        NotifyPaging();
        return LoadPageAsync();
    }

    /// <summary>Counts the rows matching the filters exactly.</summary>
    public async Task CountAsync()
    {
        if (TableRef is not { } table || IsCounting) return;
        IsCounting = true;
        try
        {
            var result = (await Session.RunAsync(Session.Dialect.CountSql(table, WhereClause), null, false)).FirstOrDefault();
            if (result?.Error is { } error) throw new DatabaseException(error);
            _total = long.TryParse(result?.Rows.FirstOrDefault()?.Values.FirstOrDefault(), out var total) ? total : null;
        }
        catch (DatabaseException ex) { Error = ex.Error; }
        catch (Exception ex) { Error = new DatabaseError(ex.Message); }
        finally
        {
            IsCounting = false;
            NotifyPaging();
        }
    }

    public async Task LoadStructureAsync()
    {
        if (TableRef is not { } table || Session.Connection is not { } connection || IsStructureLoading) return;
        IsStructureLoading = true;
        try
        {
            ColumnsInfo = await connection.ColumnsAsync(table);
            Indexes = await connection.IndexesAsync(table);
            Ddl = await connection.TableDdlAsync(table);
            _structureLoaded = true;
            Filters.RefreshColumns();
        }
        catch (DatabaseException ex) { Error = ex.Error; }
        catch (Exception ex) { Error = new DatabaseError(ex.Message); }
        finally { IsStructureLoading = false; }
    }

    // ---- Grid editing ----------------------------------------------------------

    public PendingChanges Pending { get; private set; } = new();
    public bool HasPending => !Pending.IsEmpty;
    public int PendingCount => Pending.Count;

    private void NotifyPending()
    {
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(PendingCount));
    }

    /// <summary>Remembers the staged edits as they are now, so the next change can be undone.</summary>
    private void Stage() => _staged.Push(Pending.Copy());

    private RowKey KeyFor(ResultRow row) => new(_keyIndexes?.Select(i => row.Values[i]!) ?? []);

    private string? ColumnName(int index) => Result?.Columns.FirstOrDefault(c => c.Index == index)?.Name;

    /// <summary>The page's rows with the staged edits laid over them, then the staged inserts.</summary>
    private void RebuildRows()
    {
        var rows = new ObservableCollection<GridRow>();
        if (Result is { } result)
        {
            var updates = Pending.Updates;
            rows = GridRows.Build(result, KeyFor);
            foreach (var row in rows)
            {
                if (updates.TryGetValue(row.Key!, out var cells))
                    foreach (var (column, value) in cells)
                        if (result.Columns.FirstOrDefault(c => c.Name == column) is { } meta)
                            row.SetCell(meta.Index, value);
                row.Deleted = Pending.Deletes.Contains(row.Key!);
            }
            foreach (var insert in Pending.Inserts)
            {
                var row = new GridRow(rows.Count, result.Columns.Count, insert.Id);
                foreach (var (column, value) in insert.Values)
                    if (result.Columns.FirstOrDefault(c => c.Name == column) is { } meta)
                        row.SetCell(meta.Index, value);
                rows.Add(row);
            }
        }
        Rows = rows;
        SetSelection([], null);
        RowsReplaced?.Invoke();
    }

    /// <summary>Writes a cell and stages it: an insert's value, or an update keyed by the row's identifier.</summary>
    private void SetCell(GridRow row, int index, string? value)
    {
        if (ColumnName(index) is not { } column) return;
        row.SetCell(index, value);
        if (row.InsertId is { } id)
        {
            // An insert cell set back to NULL counts as untouched, as GridRow marks it, so the
            // column keeps its DEFAULT.
            if (row.Edited[index]) Pending.SetInsert(id, column, value);
            else Pending.Inserts.FirstOrDefault(r => r.Id == id)?.Values.Remove(column);
        }
        else if (row.Edited[index]) Pending.Set(row.Key!, column, value);
        else Pending.Revert(row.Key!, column);
        NotifyPending();
    }

    public void OnCellEdited(GridRow row, int index, string? value)
    {
        // An editor opened on a NULL cell and left empty keeps the NULL; Set NULL is how NULL is
        // written, and this keeps a mere visit from staging an empty string.
        if (!Editable || row.Deleted || value == row.Cells[index] || (value == "" && row.Cells[index] is null)) return;
        Stage();
        SetCell(row, index, value);
    }

    public IReadOnlyList<GridRow> SelectedRows => _selectedRows;
    public string? SelectedColumnName => _selectedColumn is { } i ? ColumnName(i) : null;
    public string? SelectedValue => _selectedRows.FirstOrDefault() is { } row && _selectedColumn is { } i && i < row.Cells.Length
        ? row.Cells[i] : null;
    public bool CanDeleteRows => Editable && _selectedRows.Count > 0;

    public void SetSelection(IReadOnlyList<GridRow> rows, int? column)
    {
        _selectedRows = rows;
        _selectedColumn = column;
        OnPropertyChanged(nameof(SelectedRows));
        OnPropertyChanged(nameof(SelectedColumnName));
        OnPropertyChanged(nameof(SelectedValue));
        OnPropertyChanged(nameof(CanDeleteRows));
    }

    /// <summary>Sets the selected cell (first selected row, current column), e.g. to NULL or a referenced key.</summary>
    public void SetSelectedValue(string? value)
    {
        if (!Editable || _selectedRows.FirstOrDefault() is not { Deleted: false } row || _selectedColumn is not { } i
            || i >= row.Cells.Length || row.Cells[i] == value) return;
        Stage();
        SetCell(row, i, value);
        OnPropertyChanged(nameof(SelectedValue));
    }

    public void RevertSelectedCell()
    {
        if (!Editable || _selectedRows.FirstOrDefault() is not { } row || _selectedColumn is not { } i
            || i >= row.Cells.Length || !row.Edited[i]) return;
        Stage();
        SetCell(row, i, row.Original[i]);
        OnPropertyChanged(nameof(SelectedValue));
    }

    /// <summary>Filters the table to the selected cell's value (IS NULL for a NULL) and reloads.</summary>
    public void AddFilterFromSelection()
    {
        if (!IsTable || SelectedColumnName is not { } column || _selectedRows.Count == 0) return;
        var value = SelectedValue;
        Filters.AddCondition();
        var filter = Filters.Groups[0].Filters[^1];
        filter.Column = column;
        filter.Op = value is null ? FilterOp.IsNull : FilterOp.Eq;
        filter.Value = value ?? "";
        _ = Filters.ApplyAsync();
    }

    /// <summary>Adds an empty row to insert; columns left untouched keep their DEFAULT.</summary>
    public GridRow AddRow()
    {
        Stage();
        var insert = Pending.Insert();
        var row = new GridRow(Rows.Count, Result?.Columns.Count ?? 0, insert.Id);
        Rows.Add(row);
        NotifyPending();
        return row;
    }

    /// <summary>Marks the selected rows deleted; a row added in the grid is simply dropped.</summary>
    public void DeleteSelectedRows()
    {
        var rows = _selectedRows.Where(r => !r.Deleted).ToList();
        if (!Editable || rows.Count == 0) return;
        Stage();
        foreach (var row in rows)
        {
            if (row.InsertId is { } id)
            {
                Pending.RemoveInsert(id);
                Rows.Remove(row);
                continue;
            }
            // Deleting throws away the row's staged cell edits, so its cells show the loaded values again.
            Pending.Delete(row.Key!);
            for (var i = 0; i < row.Cells.Length; i++)
                if (row.Edited[i]) row.Revert(i);
            row.Deleted = true;
        }
        NotifyPending();
        GridRefreshRequested?.Invoke();
    }

    /// <summary>Undoes the latest staged change; false when nothing is staged to undo.</summary>
    public bool UndoStagedEdit()
    {
        if (_staged.Count == 0) return false;
        Pending = _staged.Pop();
        RebuildRows();
        NotifyPending();
        return true;
    }

    public void DiscardChanges()
    {
        Pending.Clear();
        _staged.Clear();
        RebuildRows();
        NotifyPending();
    }

    /// <summary>The staged edits as the statements (or MongoDB commands) that apply them; empty when none.</summary>
    public IReadOnlyList<string> ApplySql()
    {
        if (TableRef is not { } table || Pending.IsEmpty) return [];
        if (Session.Dialect != SqlDialect.Mongo) return Pending.Sql(table, Identifier, Session.Dialect);
        try
        {
            var types = (Result?.Columns ?? []).DistinctBy(c => c.Name).ToDictionary(c => c.Name, c => c.TypeName);
            return Pending.MongoCommands(table, types);
        }
        catch (InvalidOperationException ex)
        {
            // An edit MongoDB cannot take (a changed _id) is reported instead of applied.
            Error = new DatabaseError(ex.Message);
            return [];
        }
    }

    /// <summary>Applies the reviewed changes through the session; false (with Error set) when they failed.</summary>
    public async Task<bool> ApplyAsync(IReadOnlyList<string> sql, bool keepUndo)
    {
        Error = keepUndo && SupportsSavedUndo
            ? await Session.ApplyReversibleRowsAsync(this)
            : await Session.ApplyWithoutUndoAsync(this, sql);
        return Error is null;
    }

    // ---- Query tabs --------------------------------------------------------------

    public Task RunCurrentAsync(int caretOffset) =>
        SqlText.StatementAt(caretOffset, Sql) is { } statement
            ? RunTextAsync(statement.Sql, statement.Start)
            : Task.CompletedTask;

    public Task RunSelectionOrScriptAsync(string? selection, int selectionStart) =>
        string.IsNullOrWhiteSpace(selection) ? RunScriptAsync() : RunTextAsync(selection, selectionStart);

    public Task RunScriptAsync() => RunTextAsync(Sql, 0);

    /// <summary>Asks for the value of a query parameter (the view shows PromptDialog); null stops the run.</summary>
    public Func<string, Task<string?>>? AskParameter { get; set; }

    /// <summary>Shows the statements SqlText.IsUnsafe flags (the view shows ConfirmSqlDialog); true runs them anyway.</summary>
    public Func<string, Task<bool>>? ConfirmUnsafe { get; set; }

    /// <summary>
    /// Runs text that starts at <paramref name="start"/> in the editor, with every row returned.
    /// Its :name and ${name} parameters are asked for and written in first (not on MongoDB, whose
    /// documents use colons), and with WarnDestructive on an unsafe statement runs only once
    /// confirmed. The first failing result is selected and its position becomes ErrorOffset, unless
    /// parameters moved the text.
    /// </summary>
    private async Task RunTextAsync(string sql, int start)
    {
        if (Running || sql.Trim().Length == 0) return;
        Running = true;
        Error = null;
        ErrorOffset = null;
        try
        {
            var text = sql;
            if (Session.Dialect != SqlDialect.Mongo)
            {
                var values = new Dictionary<string, string>();
                foreach (var name in SqlText.Parameters(sql))
                {
                    if (AskParameter is null || await AskParameter(name) is not { } value) return;
                    values[name] = value;
                }
                text = SqlText.Substitute(sql, name => values[name]);
            }
            var unsafeSql = SqlText.Statements(text).Where(s => SqlText.IsUnsafe(s.Sql)).Select(s => s.Sql).ToList();
            if (Session.App.WarnDestructive && unsafeSql.Count > 0
                && (ConfirmUnsafe is null || !await ConfirmUnsafe(string.Join(";\n", unsafeSql)))) return;
            await Session.PrepareQueryTransactionAsync(text);
            var results = await Session.RunAsync(text, null, true);
            ShowResults(results);
            if (results.FirstOrDefault(r => r.Error is not null) is { Error: { } error } failed)
            {
                Error = error;
                if (error.Position is { } position && text == sql)
                    ErrorOffset = Math.Min(Sql.Length, start + (failed.Range?.Start ?? 0) + position);
            }
        }
        catch (Exception ex) { ShowFailure(sql, ex); }
        finally { Running = false; }
    }

    /// <summary>Shows the plan of the statement at the caret as a result: one row per plan step, indented by depth.</summary>
    public async Task ExplainAsync(int caretOffset)
    {
        if (Running || SqlText.StatementAt(caretOffset, Sql) is not { } statement) return;
        Running = true;
        Error = null;
        ErrorOffset = null;
        try
        {
            var dialect = Session.Dialect;
            var explain = ExplainPlan.Sql(dialect, statement.Sql, false);
            var result = (await Session.RunAsync(explain, null, true)).FirstOrDefault()
                ?? throw new InvalidOperationException("No plan returned.");
            var rows = new List<ResultRow>();
            void Add(PlanNode node, int depth)
            {
                rows.Add(new ResultRow(rows.Count, [new string(' ', depth * 2) + node.Title, node.Summary, node.Detail.Replace("\n", "; ")]));
                foreach (var child in node.Children ?? []) Add(child, depth + 1);
            }
            Add(ExplainPlan.Parse(dialect, result), 0);
            ShowResults([new QueryResult
            {
                Statement = explain,
                Columns = [new ColumnMeta(0, "Step", "text"), new ColumnMeta(1, "Estimate", "text"), new ColumnMeta(2, "Detail", "text")],
                Rows = rows,
                Duration = result.Duration,
                Notices = result.Notices,
            }]);
        }
        catch (Exception ex) { ShowFailure(statement.Sql, ex); }
        finally { Running = false; }
    }

    private void ShowResults(IReadOnlyList<QueryResult> results)
    {
        Results.Clear();
        foreach (var result in results) Results.Add(result);
        Result = results.FirstOrDefault(r => r.Error is not null) ?? results.LastOrDefault();
    }

    /// <summary>A failure to run at all shows as an error result, since query tabs show errors there.</summary>
    private void ShowFailure(string sql, Exception ex)
    {
        var error = ex is DatabaseException db ? db.Error : new DatabaseError(ex.Message);
        Error = error;
        ShowResults([new QueryResult { Statement = sql, Error = error }]);
    }

    /// <summary>Asks the server to stop this tab's running statement.</summary>
    public void Cancel()
    {
        if (Running) Session.Connection?.Cancel();
    }

    public void FormatSql() => Sql = SqlText.Format(Sql);

    // ---- Query pad ---------------------------------------------------------------

    /// <summary>The pad's statements, numbered from 1, each with a one-line preview.</summary>
    public IReadOnlyList<PadStatement> PadStatements => IsPad
        ? SqlText.Statements(Sql).Select((s, i) => new PadStatement(i + 1, s.Start, s.End, Preview(s.Sql))).ToList()
        : [];

    /// <summary>The pad's Queries button shows or hides its statement list, so it appears when there are statements.</summary>
    public bool HasSavedQueries => IsPad && PadStatements.Count > 0;

    private static string Preview(string sql)
    {
        var line = Regex.Replace(sql, "\\s+", " ").Trim();
        return line.Length <= 160 ? line : line[..160] + "…";
    }

    /// <summary>Takes up the shared pad text, which another session's pad may have changed.</summary>
    public void SyncPadFromStore()
    {
        if (IsPad && Session.App.Store.Setting("queryPad") is { } text) Sql = text;
    }
}
