using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyDB.Core.Drivers;
using EasyDB.App.Services;
using EasyDB.Core.Model;
using EasyDB.Core.Ssh;
using EasyDB.Core.Store;

namespace EasyDB.App.ViewModels;

/// <summary>A connection and all of its state, shared by its tabs, tree and status bar.</summary>
public sealed partial class SessionViewModel : ObservableObject
{
    /// <summary>
    /// Gates operations that decide about, or replace, the connection as a whole (a
    /// refresh between applying changes and reloading their tables, switch of
    /// database, restore), so they never overlap.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    /// <summary>Whether a transaction is open on this connection.</summary>
    [ObservableProperty] private bool _inTransaction;

    /// <summary>Whether this session is autocommitting.</summary>
    [ObservableProperty] private bool _autoCommit = true;

    /// <summary>True while pending changes are being applied or discarded.</summary>
    [ObservableProperty] private bool _changingRows;

    public ObservableCollection<SchemaInfo> Schemas { get; } = new();
    public ObservableCollection<TabViewModel> Tabs { get; } = new();
    public ObservableCollection<LogLine> Messages { get; } = new();

    /// <summary>Objects in the current browse scope.</summary>
    public ObservableCollection<DbObject> Objects { get; } = new();
    /// <summary>Ordered, bounded history of reversible row operations for this session.</summary>
    public List<RowUndoEntry> RowUndoHistory { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConnected), nameof(IsConnecting), nameof(ConnectingText), nameof(StatusLine))]
    private SessionState _state;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConnectingText))]
    private string? _failure;
    [ObservableProperty] private HostKeyPrompt? _hostKeyPrompt;

    public AppViewModel App { get; }
    public ConnectionConfig Config { get; set; }
    public Guid Id => Config.Id;
    public string DisplayName => Config.DisplayName;

    /// <summary>
    /// For example, User "app", Host "db1" and Database "sales" give "app@db1/sales". An empty user
    /// drops the "app@" part.
    /// </summary>
    public string ServerText => Config.Kind != DatabaseKind.Sqlite
        ? (Config.User.Length > 0 ? Config.User + "@" : "") + Config.Host + "/" + Config.Database
        : Path.GetFileName(Config.FilePath);

    /// <summary>What the rail puts before the name and server: a star for a favourite and the
    /// folder, e.g. "★ Reports · ".</summary>
    public string RailNote => (Config.IsFavorite ? "★ " : "") + (Config.Folder.Length > 0 ? Config.Folder + " · " : "");

    public SqlDialect Dialect => EasyDB.Core.Model.Dialect.For(Config.Kind);

    public bool IsConnected => State == SessionState.Connected;
    public bool IsConnecting => State == SessionState.Connecting;

    /// <summary>Large environment marker for the status bar.</summary>
    public string EnvironmentLabel => Config.Color != EnvironmentColor.None
        ? EnvironmentColors.Label(Config.Color).ToUpperInvariant()
        : "UNTAGGED";
    public bool HasEnvironment => Config.Color != EnvironmentColor.None;

    /// <summary>Server, connection, database or file, and the open table.</summary>
    public string StatusLine
    {
        get
        {
            // When the server reports no version text, the database kind's title is used instead.
            var parts = new List<string> { Connection?.ServerInfo is { Length: > 0 } info ? info : Config.Kind.Title() };
            parts.Add(DisplayName);
            if (Config.Kind == DatabaseKind.Sqlite)
            {
                if (Config.FilePath.Length > 0)
                    parts.Add(Path.GetFileName(Config.FilePath));
            }
            else if ((SelectedDatabase ?? Config.Database) is { Length: > 0 } database)
                parts.Add(database);
            if (SelectedTab?.TableRef is { } table)
                parts.Add(table.DisplayName);
            return string.Join(" : ", parts);
        }
    }

    public string ConnectingText => State switch
    {
        SessionState.Connecting => "Connecting to " + DisplayName + "…",
        SessionState.Failed => "Could not connect.",
        _ => HasCountdown ? $"Connecting in {ConnectCountdown}…" : "Not connected.",
    };

    public IDatabaseConnection? Connection => _opened?.Connection;

    /// <summary>Where external tools reach the server: through the SSH tunnel when there is one.</summary>
    public string ToolHost => _opened?.Tunnel is null ? Config.Host : "127.0.0.1";
    public int ToolPort => _opened?.Tunnel?.LocalPort ?? Config.Port;

    /// <summary>True while rows are changed, the database is switched or a tab runs a statement.</summary>
    public bool HasActiveWork => ChangingRows || SwitchingDatabase || Tabs.Any(t => t.Running);

    [ObservableProperty] private bool _schemaLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLine))]
    private TabViewModel? _selectedTab;

    private OpenedConnection? _opened;
    private DispatcherTimer? _persistTimer;

    /// <summary>Fired when history was added; the window refreshes its list if open.</summary>
    public event Action? HistoryChanged;
    /// <summary>Fired when saved queries were added or removed.</summary>
    public event Action? SavedQueriesChanged;

    public void RaiseSavedQueriesChanged() => SavedQueriesChanged?.Invoke();

    public SessionViewModel(ConnectionConfig config, AppViewModel app)
    {
        Config = config;
        App = app;
        RestoreWorkspace();
    }

    /// <summary>Raised after the connection's settings were edited.</summary>
    public void NotifyConfigChanged()
    {
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(EnvironmentLabel));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ServerText));
        OnPropertyChanged(nameof(RailNote));
        OnPropertyChanged(nameof(Dialect));
    }

    /// <summary>
    /// Whitespace and comments are skipped. A statement with no other tokens gives "", which
    /// matches none of the keyword checks.
    /// </summary>
    private static string FirstWord(string sql) =>
        SqlText.Tokens(sql).FirstOrDefault(t => t.Kind is not (SqlText.Kind.Whitespace or SqlText.Kind.Comment)).Text?.ToUpperInvariant() ?? "";

    /// <summary>
    /// Any keyword token anywhere in the statement counts, not just the leading keyword, so a
    /// statement that only mentions one of these words still leads to a refresh.
    /// </summary>
    private static bool Mutates(string sql) =>
        SqlText.Tokens(sql).Any(t => t.Kind == SqlText.Kind.Keyword &&
            t.Text.ToUpperInvariant() is "INSERT" or "UPDATE" or "DELETE" or "CREATE" or "ALTER" or "DROP" or "TRUNCATE" or "REPLACE");

    // ---- Connection --------------------------------------------------------

    [RelayCommand]
    public async Task ConnectAsync()
    {
        // Re-entry while connecting or connected is ignored. A Failed session may try again.
        if (State is SessionState.Connecting or SessionState.Connected)
            return;
        if (App.License?.AllowConnection() == false) return;
        CancelAutoConnect();

        // The previous source is replaced on every attempt. Disconnect cancels whichever one is
        // current.
        _connectCts?.Dispose();
        _connectCts = new CancellationTokenSource();
        var token = _connectCts.Token;
        State = SessionState.Connecting;
        Failure = null;
        HostKeyPrompt = null;

        try
        {
            var opened = await Task.Run(
                () => ConnectionFactory.OpenAsync(Config, App.Secrets, App.KnownHosts, token),
                token);
            // A Disconnect during the open leaves the new connection unowned, so it is disposed
            // here instead of being stored in _opened.
            if (token.IsCancellationRequested)
            {
                await opened.DisposeAsync();
                return;
            }
            _opened = opened;
            State = SessionState.Connected;
            Log($"Connected to {Connection!.ServerInfo}");

            // The schema is loaded before RestoreDatabaseAsync, which checks the stored database
            // name against Schemas.
            await RefreshSchemaAsync();
            await RestoreDatabaseAsync();
            foreach (var keptTab in Tabs)
                keptTab.ClearStaleError();

            if (SelectedTab is { } tab)
                await tab.ActivatedAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Deliberate disconnect.
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // A canceled in-flight connection: expected, and not worth reporting,
            // whether the cancellation or something it landed on surfaces first.
        }
        catch (HostKeyException hostKey)
        {
            // The user may trust the key and connect again.
            State = SessionState.Failed;
            Failure = hostKey.Message;
            HostKeyPrompt = new HostKeyPrompt(hostKey.Host, hostKey.Port, hostKey.Fingerprint);
        }
        catch (Exception ex)
        {
            State = SessionState.Failed;
            Failure = ex.Message;
            Log(ex.Message, isError: true);
            // A failure after the open (a database that cannot be selected, say) releases the
            // connection, so a retry does not leave it behind.
            var opened = _opened;
            _opened = null;
            _ = opened?.DisposeAsync();
        }
    }

    [RelayCommand]
    public async Task TrustHostAndConnectAsync()
    {
        var prompt = HostKeyPrompt;
        if (prompt is null) return;
        App.KnownHosts.Trust(prompt.Host, prompt.Port, prompt.Fingerprint);
        HostKeyPrompt = null;
        await ConnectAsync();
    }

    [RelayCommand]
    public void Disconnect()
    {
        CancelAutoConnect();
        _connectCts?.Cancel();
        foreach (var tab in Tabs)
            tab.Deactivate();
        var opened = _opened;
        _opened = null;
        // Disposal is not awaited, so Disconnect stays synchronous. _opened is cleared first, so
        // nothing new picks up the old connection.
        _ = opened?.DisposeAsync();
        RowUndoHistory.Clear();
        InTransaction = false;
        // The next session must not inherit autocommit=false or whatever state a
        // transaction statement typed into a SQL tab had left this one in.
        AutoCommit = true;
        Schemas.Clear();
        Objects.Clear();
        NotifyObjects();
        // Reconnect goes through the database picker again rather than using its
        // own memory: a database deleted while the session was up must not leave
        // the status bar and tab chrome asserting it existed.
        SelectedDatabase = null;
        DatabasePickerRequested = false;
        RebuildTree();
        foreach (var tab in Tabs)
            tab.HasLoaded = false;       // reload pages next time they're shown
        State = SessionState.Disconnected;
        Log("Disconnected");
    }

    // ---- Schema ------------------------------------------------------------

    [RelayCommand]
    public async Task RefreshSchemaAsync()
    {
        var connection = Connection;
        if (connection is null) return;

        SchemaLoading = true;
        try
        {
            var tree = await Task.Run(() => connection.SchemaTreeAsync());
            // If the session reconnected or disconnected during the load, the tree is discarded
            // rather than shown against the wrong connection.
            if (Connection != connection) return;
            Schemas.Clear();
            foreach (var schema in tree)
                Schemas.Add(schema);
            await RefreshObjectsAsync();
        }
        catch (Exception ex)
        {
            Log($"Schema load failed: {ex.Message}", isError: true);
        }
        finally
        {
            SchemaLoading = false;
            // The tree is rebuilt in finally, so a failed load still clears the loading state and
            // shows whatever Schemas now holds.
            RebuildTree();
        }
    }

    /// <summary>
    /// Executes against this connection and handles the things that are the same
    /// wherever a statement comes from: server messages, history and a lost connection.
    /// A failure to execute surfaces as a <see cref="DatabaseException"/>.
    /// </summary>
    private async Task<IReadOnlyList<QueryResult>> RunCoreAsync(string sql, int? rowLimit, bool record, CancellationToken ct = default)
    {
        // Captured once: FailFromLostConnection below clears _opened.
        var connection = Connection
            ?? throw new DatabaseException(new DatabaseError("Not connected"));

        var started = DateTimeOffset.Now;
        IReadOnlyList<QueryResult> results;
        try
        {
            results = await Task.Run(() => connection.ExecuteAsync(sql, rowLimit, ct), ct);
        }
        catch (DatabaseException ex)
        {
            // If the provider throws, the session is gone whether or not this call knows it.
            if (State == SessionState.Connected && _opened?.Connection == connection)
                FailFromLostConnection(sql, started, record, ex);
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // RunAsync promises DatabaseException, which is what the grid catches.
            var wrapped = new DatabaseException(new DatabaseError(ex.Message));
            if (State == SessionState.Connected && _opened?.Connection == connection)
                FailFromLostConnection(sql, started, record, wrapped);
            throw wrapped;
        }

        foreach (var result in results)
        {
            if (result.Error is { } error)
                Log(error.Message + (error.Position is { } p ? $" (at {p})" : ""), isError: true);
            foreach (var notice in result.Notices)
                Log(notice);
            // One history entry is written per statement result. The count is rows returned for a
            // row set, and affected rows otherwise.
            if (record)
                App.Store.AddHistory(new HistoryEntry(0, Id, result.Statement, started,
                    (int) result.Duration.TotalMilliseconds, result.Error is null, result.Error?.Message,
                    result.IsRowSet ? result.Rows.Count : result.AffectedRows));
        }

        // A lost connection can surface through a statement that produced its own
        // result rather than throwing (a MySQL packet read, say). Without this,
        // a plain SELECT that hit a dropped connection would leave the status
        // bar saying connected.
        if (results.FirstOrDefault(r => r.Error?.IsConnectionLost == true)?.Error is { } lost
            && Connection == connection)   // not if the session moved on meanwhile
            FailFromLostConnection(sql, started, record: false, new DatabaseException(lost));

        if (record)
            HistoryChanged?.Invoke();

        return results;
    }

    /// <summary>Marks the session failed after its connection was lost and drops the connection.</summary>
    private void FailFromLostConnection(string sql, DateTimeOffset started, bool record, DatabaseException error)
    {
        Log(error.Message, isError: true);
        if (record)
        {
            App.Store.AddHistory(new HistoryEntry(0, Id, sql, started,
                (int) (DateTimeOffset.Now - started).TotalMilliseconds, false, error.Message, null));
            HistoryChanged?.Invoke();
        }
        Failure = error.Message;
        State = SessionState.Failed;
        // The server ended any open transaction with the connection.
        InTransaction = false;
        var opened = _opened;
        _opened = null;
        _ = opened?.DisposeAsync();
        Schemas.Clear();
    }

    /// <summary>
    /// Executes against this connection, records statements in history and writes server
    /// notices to the log. Transaction keywords that succeed update the banner, so BEGIN
    /// can be typed as SQL instead of a toolbar button.
    /// </summary>
    public async Task<IReadOnlyList<QueryResult>> RunAsync(string sql, int? rowLimit = null, bool record = false,
        CancellationToken ct = default)
    {
        // This is checked before waiting on the gate, so a statement fails at once during a
        // database switch instead of queueing behind it.
        if (SwitchingDatabase)
            throw new InvalidOperationException("Wait for the database switch to finish.");
        await _operationGate.WaitAsync(ct);
        IReadOnlyList<QueryResult> results;
        try
        {
            results = await RunCoreAsync(sql, rowLimit, record, ct);
            // A USE typed in a tab moves the MySQL session; follow the server's answer.
            if (Dialect == SqlDialect.Mysql && results.Any(r => r.Error is null && FirstWord(r.Statement) == "USE")
                && Connection is { } connection)
            {
                var database = (await connection.ExecuteAsync("SELECT DATABASE()", 1, ct))
                    .FirstOrDefault()?.Rows.FirstOrDefault()?.Values.FirstOrDefault();
                if (database is not null)
                {
                    SelectedDatabase = database;
                    App.Store.SetSetting($"database.{Id}", database);
                }
            }
            foreach (var result in results.Where(r => r.Error is null))
            {
                var keyword = FirstWord(result.Statement);
                // START is taken as the start of a transaction, as in START TRANSACTION.
                if (keyword is "BEGIN" or "START")
                    InTransaction = true;
                // ROLLBACK TO only returns to a savepoint and the transaction stays open, so only
                // a plain ROLLBACK clears the flag.
                if (keyword is "COMMIT" or "END" ||
                    (keyword == "ROLLBACK" && !SqlText.Tokens(result.Statement).Any(t => t.Text.Equals("TO", StringComparison.OrdinalIgnoreCase))))
                    InTransaction = false;
            }
        }
        finally { _operationGate.Release(); }
        // This runs after the gate is released. The refresh reloads pages without this gate, and
        // failed statements change nothing, so they do not trigger a refresh.
        if (record && results.Any(r => r.Error is null && (Mutates(r.Statement)
            || FirstWord(r.Statement) is "COMMIT" or "ROLLBACK" or "END")))
        {
            // Autocommit, COMMIT and ROLLBACK all change what tables hold;
            // refreshing their grids is what Reload and the apply path do, and
            // every other place changing data is a typed statement, so this is
            // the one consistent point to cover them. Page queries don't come
            // through here, so the refresh cannot loop on itself.
            await RefreshSchemaAsync();
            await RefreshTablePagesAsync();
        }
        return results;
    }

    public async Task PrepareQueryTransactionAsync(string script)
    {
        // A BEGIN is issued only when autocommit is off, no transaction is open yet, and the
        // script does not manage its own transaction. With autocommit on, nothing is started.
        if (AutoCommit || InTransaction || SqlText.Statements(script).Any(s => FirstWord(s.Sql) is "BEGIN" or "START" or "COMMIT" or "ROLLBACK" or "END"))
            return;
        var error = (await RunAsync("BEGIN", null, false)).FirstOrDefault()?.Error;
        if (error is not null) throw new DatabaseException(error);
    }

    /// <summary>Commits or rolls back the open transaction.</summary>
    public async Task EndTransactionAsync(bool rollback)
    {
        if (!InTransaction) return;
        try { await RunAsync(rollback ? "ROLLBACK" : "COMMIT", null, true); }
        catch (Exception error) { Log(error.Message, isError: true); }
    }

    /// <summary>
    /// Applies pending changes in one transaction (or a savepoint inside an open one)
    /// without recording undo. MongoDB commands run as a plain batch, which is not atomic.
    /// </summary>
    public async Task<DatabaseError?> ApplyWithoutUndoAsync(TabViewModel tab, IReadOnlyList<string> sql)
    {
        var connection = Connection;
        if (connection is null || Config.ReadOnly)
            return new DatabaseError("This connection is read-only or disconnected.");
        if (Dialect == SqlDialect.Mongo)
        {
            // The commands must still equal what the tab would generate now. Edits made after
            // review are refused rather than sent unreviewed.
            if (!sql.SequenceEqual(tab.ApplySql()))
                return new DatabaseError("The document edits changed. Review them again.");
            await _operationGate.WaitAsync();
            ChangingRows = true;
            try
            {
                var mongoError = (await RunCoreAsync(string.Join(";\n", sql), null, true)).FirstOrDefault(r => r.Error is not null)?.Error;
                if (mongoError is not null)
                    return mongoError with { Hint = "MongoDB batches are not atomic. Earlier commands may have succeeded; inspect the collection before retrying." };
                tab.DiscardChanges();
            }
            catch (Exception changeError)
            {
                return changeError is DatabaseException mongoFailure ? mongoFailure.Error :
                    new DatabaseError(changeError.Message, Hint: "Inspect the collection before retrying. Commands are never replayed automatically.");
            }
            finally { ChangingRows = false; _operationGate.Release(); }
            await RefreshTablePagesAsync();
            return null;
        }
        // This runs before the gate is taken. It calls RunAsync, which waits on the same
        // non-reentrant SemaphoreSlim, so holding the gate here would deadlock.
        try { await PrepareQueryTransactionAsync(string.Join(";", sql)); }
        catch (Exception prepareError)
        {
            return prepareError is DatabaseException failed ? failed.Error : new DatabaseError(prepareError.Message);
        }
        await _operationGate.WaitAsync();
        ChangingRows = true;
        // With a transaction already open, the edits go inside a savepoint. A failure then undoes
        // only this batch and leaves the user's transaction open.
        bool nested = InTransaction;
        var started = DateTimeOffset.Now;
        try
        {
            // Checked again after the gate, because a reconnect or a read-only change may have
            // happened while waiting.
            if (Connection != connection || Config.ReadOnly)
                return new DatabaseError("The connection changed. Review your edits before applying again.");
            // Through ExecuteChecked, not RunAsync: the gate is already held here.
            await ExecuteChecked(connection, nested ? "SAVEPOINT easydb_apply" : "BEGIN");
            await ExecuteChecked(connection, string.Join(";\n", sql));
            await ExecuteChecked(connection, nested ? "RELEASE SAVEPOINT easydb_apply" : "COMMIT");
            tab.DiscardChanges();
            RecordAppliedSql(string.Join(";\n", sql), started);
            Log($"Applied {sql.Count} changes without saved undo.");
        }
        catch (Exception applyError)
        {
            // Rolling back to the savepoint does not remove it, so it is also released to leave
            // the outer transaction as it was before the apply.
            try { await ExecuteChecked(connection, nested ? "ROLLBACK TO SAVEPOINT easydb_apply; RELEASE SAVEPOINT easydb_apply" : "ROLLBACK"); }
            catch { }   // connection already unusable either way
            return applyError is DatabaseException failed ? failed.Error : new DatabaseError(applyError.Message);
        }
        finally { ChangingRows = false; _operationGate.Release(); }
        await RefreshTablePagesAsync();
        return null;
    }

    /// <summary>Reloads table tabs that have no pending changes.</summary>
    public async Task RefreshTablePagesAsync()
    {
        // A snapshot of the list is taken because reloading can change Tabs. The active cell edit
        // is committed first, so a half-typed value counts as pending and its tab is left alone.
        foreach (var tab in Tabs.Where(t => t.IsTable).ToList())
        {
            tab.CommitActiveEdit();
            if (!tab.HasPending)
            {
                tab.HasLoaded = false;
                // A tab that is already loading reloads when it finishes. Unselected tabs only
                // lose HasLoaded and reload when next shown.
                if (tab.Loading) tab.RefreshAfterLoad = true;
                else if (tab == SelectedTab) await tab.ReloadAsync();
            }
        }
    }

    private void RecordAppliedSql(string sql, DateTimeOffset started)
    {
        App.Store.AddHistory(new HistoryEntry(0, Id, sql, started,
            (int) (DateTimeOffset.Now - started).TotalMilliseconds, true, null, null));
        HistoryChanged?.Invoke();
    }

    public TabViewModel? TabFor(TableRef table) => Tabs.FirstOrDefault(t => t.TableRef == table);

    /// <summary>Opens tabs for the same table, but switches instead of duplicating.</summary>
    public TabViewModel OpenTable(TableRef table, bool forceNew = false)
    {
        if (!forceNew && TabFor(table) is { } existing)
        {
            SelectedTab = existing;
            SyncSelectionFromTab();
            return existing;
        }

        // Connections with a database picker title the tab with the qualified name.
        var tab = new TabViewModel(new TabState
        {
            Kind = TabKind.ForTable(table),
            Title = UsesDatabasePicker ? table.DisplayName : table.Name,
            PageSize = App.PageSize,
        }, this);
        Tabs.Add(tab);
        SelectedTab = tab;
        PersistWorkspace();
        SyncSelectionFromTab();
        return tab;
    }

    /// <summary>New query tab, optionally pre-filled (used by "Generate SELECT").</summary>
    public TabViewModel NewQueryTab(string? sql = null, string? title = null)
    {
        // Prefilled with a paged SELECT against the selected tab's table, when
        // there is one — a starting point to edit.
        sql ??= SelectedTab?.TableRef is { } table
            ? Dialect.PageSql(table, Array.Empty<string>(), null, null, null, 100, 0) + ";"
            : "";

        // The number counts the query tabs already open, plus one. For example, with two open the
        // next is "Query 3".
        var index = Tabs.Count(t => !t.IsTable && !t.IsPad) + 1;
        var tab = new TabViewModel(new TabState
        {
            Kind = TabKind.Query,
            Title = title ?? $"Query {index}",
            Sql = sql,
        }, this);
        Tabs.Add(tab);
        SelectedTab = tab;
        PersistWorkspace();
        SyncSelectionFromTab();
        return tab;
    }

    public TabViewModel OpenPad()
    {
        var existing = Tabs.FirstOrDefault(t => t.IsPad);
        if (existing is not null)
        {
            SelectedTab = existing;
            SyncSelectionFromTab();
            return existing;
        }

        var tab = new TabViewModel(new TabState
        {
            Kind = TabKind.Pad,
            Title = "Query Pad",
            Sql = App.Store.Setting("queryPad") ?? "",
        }, this);
        Tabs.Add(tab);
        SelectedTab = tab;
        PersistWorkspace();
        SyncSelectionFromTab();
        return tab;
    }

    public void TogglePin(TabViewModel tab)
    {
        tab.IsPinned = !tab.IsPinned;
        SortPinnedTabs();
        SelectedTab = tab;
        PersistWorkspace();
    }

    /// <summary>Pinned tabs are the leftmost block, preserving relative order in each group.</summary>
    public void SortPinnedTabs()
    {
        // OrderByDescending is a stable sort, so pinned tabs move to the front and each group
        // keeps its order. The loop then moves each tab into place.
        var ordered = Tabs.OrderByDescending(t => t.IsPinned).ToList();
        // Move can change the selection. While reordering, the flag stops OnSelectedTabChanged
        // from starting a page load.
        SuppressActivation = true;
        try
        {
            for (int i = 0; i < ordered.Count; i++)
                Tabs.Move(Tabs.IndexOf(ordered[i]), i);
        }
        finally { SuppressActivation = false; }
    }

    /// <summary>Suppresses tab activation while tabs are reordered.</summary>
    public bool SuppressActivation { get; set; }

    /// <summary>Closes every non-pinned tab without pending changes except one.</summary>
    public void CloseOtherTabs(TabViewModel keep)
    {
        // The list is copied first because CloseTab removes from Tabs.
        foreach (var tab in Tabs.Where(t => t != keep && !t.IsPinned && !t.HasPending).ToList())
            CloseTab(tab);
    }

    public void CloseTab(TabViewModel tab)
    {
        AppDiagnostics.Shared.Record(DiagnosticAction.CloseRequested, tab.Id);
        if (tab.IsPinned) return;
        if (tab.Running) { SelectedTab = tab; tab.Error = new DatabaseError("Cancel or finish the running statement before closing this tab."); return; }
        if (tab.HasPending) { SelectedTab = tab; tab.Error = new DatabaseError("Apply or discard pending changes before closing this tab."); return; }
        int index = Tabs.IndexOf(tab);
        if (index < 0) return;

        tab.Deactivate();
        Tabs.RemoveAt(index);
        AppDiagnostics.Shared.Record(DiagnosticAction.CloseCompleted, tab.Id);
        if (SelectedTab == tab)
            SelectedTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];

        PersistWorkspace();
        SyncSelectionFromTab();
    }

    // ---- Messages ----------------------------------------------------------

    public void Log(string text, bool isError = false)
    {
        var line = new LogLine(DateTimeOffset.Now, text, isError);
        FileLog.Write($"[{DisplayName}] {(isError ? "ERROR " : "")}{text}");
        // Log may be called from worker threads, and the collection is bound to the UI, so adds
        // are posted to the UI thread there.
        if (Dispatcher.UIThread.CheckAccess())
            Messages.Add(line);
        else
            Dispatcher.UIThread.Post(() => Messages.Add(line));
    }

    // ---- Workspace persistence --------------------------------------------

    public void SchedulePersist()
    {
        // The save is debounced. Every call restarts a 500 ms timer, so a burst of edits writes
        // the workspace once.
        _persistTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) =>
        {
            _persistTimer!.Stop();
            PersistWorkspace();
        });
        _persistTimer.Stop();
        _persistTimer.Start();
    }

    public void PersistWorkspace()
    {
        // Stopping the timer keeps a pending debounced save from repeating this one.
        _persistTimer?.Stop();
        App.Store.SaveWorkspaceJson(Tabs.Select(t => t.SaveJson()).ToList(), Id);
    }

    private void RestoreWorkspace()
    {
        foreach (var json in App.Store.WorkspaceJson(Id))
        {
            try
            {
                // A tab whose saved JSON cannot be loaded is logged and skipped, so the other tabs
                // still open.
                Tabs.Add(new TabViewModel(TabState.Load(json), this));
            }
            catch (Exception ex)
            {
                Log($"Dropped an unreadable tab: {ex.Message}", isError: true);
            }
        }
        SortPinnedTabs();
        var selected = App.Store.Setting($"selectedTab.{Id}");
        // If the stored selection is missing or not found, the first tab is selected.
        SelectedTab = Tabs.FirstOrDefault(t => t.Id.ToString() == selected) ?? Tabs.FirstOrDefault();
    }

    // ---- Database picker (MySQL / MongoDB) — browsing UI ------------------

    /// <summary>Only MySQL and MongoDB have a server-wide database list.</summary>
    public bool UsesDatabasePicker => Config.Kind is DatabaseKind.Mysql or DatabaseKind.Mongo;

    public bool HasDatabase => !UsesDatabasePicker || SelectedDatabase is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DatabaseLabel), nameof(HasDatabase), nameof(StatusLine))]
    private string? _selectedDatabase;
    [ObservableProperty] private bool _databasePickerRequested;
    [ObservableProperty] private bool _switchingDatabase;
    public string DatabaseLabel => SelectedDatabase ?? "Open database…";
    /// <summary>
    /// The schema assumed for names without one: the browsed database, otherwise
    /// "main" on SQLite and "public" elsewhere.
    /// </summary>
    public string DefaultSchema => SelectedDatabase ?? (Dialect != SqlDialect.Sqlite ? "public" : "main");

    [RelayCommand]
    public void OpenDatabasePicker() => DatabasePickerRequested = true;

    public async Task SelectDatabaseAsync(string name, CancellationToken ct = default)
    {
        if (!UsesDatabasePicker || !Schemas.Any(s => s.Name == name)) throw new InvalidOperationException("Choose a database from this connection.");
        if (HasActiveWork || InTransaction) throw new InvalidOperationException("Finish the running operation or transaction before switching databases.");
        var connection = Connection ?? throw new InvalidOperationException("Not connected.");
        SwitchingDatabase = true;
        try
        {
            // Pages still on screen belong to the previous database. SwitchingDatabase,
            // raised first and held across all of this, keeps a new page from starting
            // against it.
            foreach (var open in Tabs)
                open.Deactivate();
            // The gate is awaited only after the tabs are deactivated. The flag set above already
            // refuses new RunAsync calls while this waits.
            await _operationGate.WaitAsync(ct);
            try
            {
                // Re-checked after winning the gate: a transaction, a row change or a
                // reconnect may have happened while waiting.
                if (InTransaction || ChangingRows || Connection != connection)
                    throw new InvalidOperationException("The connection changed. Try opening the database again.");
                if (Dialect == SqlDialect.Mysql)
                {
                    // MongoDB selection is only recorded on the client. Only MySQL moves the
                    // server session, and a failed USE leaves SelectedDatabase unchanged.
                    var failed = (await RunCoreAsync("USE " + Dialect.QuoteIdentifier(name), null, record: false, ct)).FirstOrDefault()?.Error;
                    if (failed is not null) throw new DatabaseException(failed);
                }
                SelectedDatabase = name;
                App.Store.SetSetting($"database.{Id}", name);
                DatabasePickerRequested = false;
            }
            finally { _operationGate.Release(); }
        }
        finally { SwitchingDatabase = false; }
        // Reactivation happens after the gate and the flag are both released, so the page load is
        // not refused by the switch.
        if (SelectedTab is { } tab && IsConnected) await tab.ActivatedAsync();
    }

    private async Task RestoreDatabaseAsync()
    {
        if (!UsesDatabasePicker) return;
        var desired = App.Store.Setting($"database.{Id}") ?? Config.Database;
        // A stored or configured name that no longer exists falls back to the only database when
        // there is exactly one. Otherwise the picker is shown.
        if (!Schemas.Any(s => s.Name == desired)) desired = Schemas.Count == 1 ? Schemas[0].Name : null;
        if (desired is not null) await SelectDatabaseAsync(desired);
        else DatabasePickerRequested = true;
    }

    // ---- Auto-connect countdown -------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConnectingText), nameof(HasCountdown))]
    private int _connectCountdown;
    public bool HasCountdown => ConnectCountdown > 0;

    private CancellationTokenSource? _autoConnectCts;
    private CancellationTokenSource? _connectCts;

    public void StartAutoConnect()
    {
        // Only one countdown can run at a time, and only from Disconnected, so a Failed session is
        // not retried automatically.
        if (_autoConnectCts is not null || State != SessionState.Disconnected) return;
        _autoConnectCts = new CancellationTokenSource();
        _ = CountdownAsync(_autoConnectCts);
    }

    private async Task CountdownAsync(CancellationTokenSource cts)
    {
        try
        {
            // The countdown shows 3, 2, 1, one second apart, then connects.
            for (int left = 3; left > 0; left--)
            {
                // Re-checked every tick: the user may switch sessions, turn
                // auto-connect off or connect by hand meanwhile.
                if (App.SelectedSession != this || !App.AutoConnect || State != SessionState.Disconnected)
                    return;
                ConnectCountdown = left;
                await Task.Delay(1000, cts.Token);
            }
            // Checked again after the last delay, in case the user connected or switched sessions
            // during it.
            if (App.SelectedSession == this && State == SessionState.Disconnected)
                await ConnectAsync();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Cleared only while this countdown still owns the flag; a newer one
            // may have replaced it since.
            if (_autoConnectCts == cts) { _autoConnectCts = null; ConnectCountdown = 0; }
            cts.Dispose();
        }
    }

    [RelayCommand]
    public void CancelAutoConnect()
    {
        _autoConnectCts?.Cancel();
        _autoConnectCts = null;
        ConnectCountdown = 0;
    }

    /// <summary>Runs a schema-changing operation only when the shared connection is quiet.</summary>
    public async Task ExecuteExclusiveAsync(Func<Task> operation, CancellationToken ct = default)
    {
        // This early check gives a clear message. The same conditions are checked again under the
        // gate, since they can change while waiting.
        if (!IsConnected || Config.ReadOnly || InTransaction || HasActiveWork)
            throw new InvalidOperationException("Finish running operations and transactions before restoring to a writable connection.");
        var connection = Connection;
        await _operationGate.WaitAsync(ct);
        ChangingRows = true;
        try
        {
            if (!IsConnected || Config.ReadOnly || InTransaction || Connection != connection)
                throw new InvalidOperationException("The connection changed before the operation started.");
            await operation();
        }
        finally
        {
            ChangingRows = false;
            _operationGate.Release();
            // The refresh runs even when the operation throws, and only after the gate is
            // released.
            if (IsConnected) { await RefreshSchemaAsync(); await RefreshTablePagesAsync(); }
        }
    }

    /// <summary>Executes as one committed unit or rolls back; restricted to direct SQL connections.</summary>
    public async Task<IReadOnlyList<QueryResult>> ExecuteAtomicAsync(string sql, bool record = true, CancellationToken ct = default)
    {
        if (Config.ReadOnly || InTransaction || HasActiveWork || Dialect == SqlDialect.Mongo)
            throw new InvalidOperationException("Finish the current operation and use a writable SQL connection with no open transaction.");
        // BEGIN, COMMIT, ROLLBACK or USE inside the batch would end or move the transaction opened
        // below, so such batches are refused.
        if (SqlText.Statements(sql).Any(s => FirstWord(s.Sql) is "BEGIN" or "START" or "COMMIT" or "ROLLBACK" or "END" or "USE"))
            throw new InvalidOperationException("The reviewed batch must not contain transaction or database switching commands.");
        var connection = Connection ?? throw new InvalidOperationException("Not connected.");
        await _operationGate.WaitAsync(ct);
        ChangingRows = true;
        bool began = false;
        try
        {
            if (InTransaction || Config.ReadOnly || Connection != connection) throw new InvalidOperationException("The connection changed before the batch started.");
            await ExecuteChecked(connection, "BEGIN");
            began = true;
            // RunCoreAsync is used, not RunAsync, because the gate is already held. History is
            // still written as requested.
            var result = await RunCoreAsync(sql, null, record, ct);
            var error = result.FirstOrDefault(r => r.Error is not null)?.Error;
            if (error is not null) throw new DatabaseException(error);
            await ExecuteChecked(connection, "COMMIT");
            return result;
        }
        catch
        {
            // ROLLBACK is sent only if our BEGIN succeeded. A failed rollback is swallowed so the
            // original error is what propagates.
            if (began) { try { await ExecuteChecked(connection, "ROLLBACK"); } catch { } }
            throw;
        }
        finally { ChangingRows = false; _operationGate.Release(); if (IsConnected) { await RefreshSchemaAsync(); await RefreshTablePagesAsync(); } }
    }

    // ---- Objects explorer --------------------------------------------------

    /// <summary>Objects in the browsed scope (view, routine, function),
    /// filtered by the same text box that filters the table tree.</summary>
    public IEnumerable<DbObject> BrowsedObjects => Objects.Where(o =>
        (!UsesDatabasePicker || o.Schema == SelectedDatabase) &&
        (TreeFilter.Length == 0 || o.Name.Contains(TreeFilter, StringComparison.OrdinalIgnoreCase)));

    public bool HasObjects => BrowsedObjects.Any();

    private async Task RefreshObjectsAsync(CancellationToken ct = default)
    {
        var connection = Connection;
        if (connection is null) return;
        try
        {
            var list = await Task.Run(() => connection.ObjectsAsync(ct), ct);
            if (connection != Connection) return;
            Objects.Clear();
            foreach (var item in list) Objects.Add(item);
            NotifyObjects();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"Object metadata: {ex.Message}", isError: true);
        }
    }

    private void NotifyObjects()
    {
        OnPropertyChanged(nameof(BrowsedObjects));
        OnPropertyChanged(nameof(HasObjects));
    }

    /// <summary>Opens an object's definition in a new query tab.</summary>
    public async Task OpenObjectAsync(DbObject item)
    {
        var connection = Connection;
        if (connection is null) return;
        try
        {
            var sql = await Task.Run(() => connection.ObjectDdlAsync(item));
            NewQueryTab(sql, item.DisplayName);
        }
        catch (Exception ex)
        {
            Log(ex.Message, isError: true);
        }
    }

    /// <summary>Snapshot of the server's current sessions; the relational catalog query runs
    /// through the ordinary result-set path, while MongoDB's command result is reshaped to match.</summary>
    public async Task<IReadOnlyList<QueryResult>> ServerActivityAsync() => Dialect switch
    {
        SqlDialect.Postgres => await RunAsync(
            "SELECT pid,usename AS \"user\",application_name AS app,client_addr::text AS client,state,to_char(now()-query_start,'HH24:MI:SS') AS duration,wait_event_type AS wait,left(query,300) AS query FROM pg_stat_activity WHERE datname=current_database() AND pid<>pg_backend_pid() ORDER BY query_start NULLS LAST", null, false),
        SqlDialect.Mysql => await RunAsync(
            "SELECT id AS pid,user,'' AS app,host AS client,command AS state,SEC_TO_TIME(time) AS duration,state AS wait,LEFT(COALESCE(info,''),300) AS query FROM information_schema.processlist WHERE id<>CONNECTION_ID() ORDER BY time DESC", null, false),
        SqlDialect.Mongo => await MongoServerActivityAsync(),
        _ => throw new InvalidOperationException("SQLite has no server sessions.")
    };

    /// <summary>Shape MongoDB's admin `currentOp` command result into the same grid rows.</summary>
    private async Task<IReadOnlyList<QueryResult>> MongoServerActivityAsync()
    {
        var raw = await RunAsync("db.getSiblingDB(\"admin\").runCommand({\"currentOp\":1})", null, false);
        var result = raw.FirstOrDefault();
        // On an error, or when the result has an unexpected shape, the raw result is shown
        // unchanged.
        if (result?.Error is not null) return raw;
        var column = result?.Columns.FirstOrDefault(c => c.Name == "inprog")?.Index;
        if (column is not int idx) return raw;
        if (result!.Rows.FirstOrDefault()?.Values[idx] is not { } document) return raw;
        // The "inprog" cell is expected to hold a JSON array with one object per operation. Each
        // becomes a row, and a missing field becomes a null cell.
        using var parsed = JsonDocument.Parse(document);
        var fields = new[] { "opid", "client", "desc", "active", "secs_running", "ns", "command" };
        var rows = parsed.RootElement.EnumerateArray().Select((process, row) => new ResultRow(row,
            fields.Select(field => process.TryGetProperty(field, out var value) ? value.ToString() : null).ToArray())).ToArray();
        return [result with
        {
            Columns = fields.Select((field, column) => new ColumnMeta(column, field, "text")).ToArray(),
            Rows = rows,
        }];
    }

    /// <summary>Cancel (SIGINT / KILL) or terminate one session by its server id.</summary>
    public async Task SignalServerAsync(string pid, bool terminate)
    {
        // The id must parse as a positive long, so only a number is ever placed into the generated
        // command text.
        if (!long.TryParse(pid, out var id) || id <= 0) throw new ArgumentException("Select a valid server session.");
        var sql = Dialect switch
        {
            SqlDialect.Postgres => $"SELECT pg_{(terminate ? "terminate" : "cancel")}_backend({id})",
            SqlDialect.Mysql => $"KILL {(terminate ? "" : "QUERY ")}{id}",
            SqlDialect.Mongo => $"db.getSiblingDB(\"admin\").runCommand({{\"killOp\":1,\"op\":{id}}})",
            _ => throw new InvalidOperationException("SQLite has no server sessions.")
        };
        var error = (await RunAsync(sql, null, record: false)).FirstOrDefault(r => r.Error is not null)?.Error;
        if (error is not null) throw new DatabaseException(error);
    }

    // ---- Row undo ----------------------------------------------------------

    public bool CanUndoRows => RowUndoHistory.Count > 0 && IsConnected && !Config.ReadOnly && AutoCommit
        && !InTransaction && !ChangingRows && !Tabs.Any(t => t.HasPending || t.Running);

    /// <summary>Runs SQL on a session connection, throws on any error and returns the last result.</summary>
    private static async Task<QueryResult> ExecuteChecked(IDatabaseConnection connection, string sql)
    {
        var result = await connection.ExecuteAsync(sql);
        var error = result.FirstOrDefault(r => r.Error is not null)?.Error;
        // An empty result list counts as an error, so callers that read Rows never get null.
        return error is not null ? throw new DatabaseException(error) : result.LastOrDefault() ?? throw new InvalidOperationException("Empty statement.");
    }

    /// <summary>Applies generated + pending edits atomically and records undo history.</summary>
    public async Task<DatabaseError?> ApplyReversibleRowsAsync(TabViewModel tab)
    {
        var connection = Connection;
        // Undo is recorded only when nothing else holds the connection and no user transaction is
        // open, because this method issues its own BEGIN and COMMIT.
        if (connection is null || tab.TableRef is not { } table || !tab.SupportsSavedUndo || Config.ReadOnly || ChangingRows || InTransaction) return new DatabaseError("Finish the current transaction before applying changes with undo.");
        await _operationGate.WaitAsync();
        ChangingRows = true;
        var started = DateTimeOffset.Now;
        try
        {
            if (Connection != connection || !tab.SupportsSavedUndo || Config.ReadOnly || !tab.HasPending)
                return new DatabaseError("The connection or pending changes changed. Review your edits before applying again.");
            var reviewedSql = string.Join(";\n", tab.ApplySql());
            // On SQLite, BEGIN IMMEDIATE takes the write lock at once, so no other writer can slip
            // in between the snapshots and the changes.
            await ExecuteChecked(connection, Dialect == SqlDialect.Sqlite ? "BEGIN IMMEDIATE" : "BEGIN");
            await LockUndoTable(table, connection);
            var entry = new RowUndoEntry(table, tab.Identifier, await UndoColumns(table, connection), await connection.TableDdlAsync(table), new List<RowChange>());
            var batch = new List<(RowKey? key, PendingChanges pending)>();
            // Each pending edit becomes its own PendingChanges holding one row, so Sql(...)[0] is
            // a single statement and every RowChange pairs exactly one before image with one after
            // image. The order is deletes, then updates, then inserts.
            foreach (var key in tab.Pending.Deletes) { var p = new PendingChanges(); p.Delete(key); batch.Add((key, p)); }
            foreach (var (key, values) in tab.Pending.Updates)
            {
                var p = new PendingChanges(); foreach (var (c, v) in values) p.Set(key, c, v); batch.Add((key, p));
            }
            foreach (var row in tab.Pending.Inserts)
            {
                var p = new PendingChanges(); p.Insert(row.Values); batch.Add((null, p));
            }
            foreach (var (key, pending) in batch)
            {
                // The before image is read inside the transaction, after the lock. A keyed row
                // that is already gone aborts the apply, so no change is made against a stale
                // grid.
                var before = key is null ? null : await Snapshot(entry, key, connection);
                if (key is not null && before is null) throw new InvalidOperationException("A row no longer exists. Refresh the table before applying changes.");
                var sql = pending.Sql(table, tab.Identifier, Dialect)[0];
                // SQLite: state the ABORT conflict resolution explicitly.
                if (Dialect == SqlDialect.Sqlite && (sql.StartsWith("INSERT ") || sql.StartsWith("UPDATE "))) sql = sql[..6] + " OR ABORT" + sql[6..];
                // RETURNING yields the identifier of the changed row. For an insert, or an update
                // that changes the key, that is the only way to know which row to snapshot
                // afterwards.
                var result = await ExecuteChecked(connection, $"{sql} RETURNING {string.Join(", ", entry.Identifier.Columns.Select(c => Dialect.QuoteIdentifier(c)))}");
                // Each batch item targets one row. Zero or several affected rows throws, and the
                // catch rolls back the whole transaction.
                if (result.Rows.Count != 1) throw new InvalidOperationException("Expected to change exactly one row. Your changes were rolled back.");
                // For deletes the after image stays null; undo then treats the change as
                // "re-create this row".
                var after = pending.Deletes.Count > 0 ? null : await Snapshot(entry, new RowKey(result.Rows[0].Values), connection);
                if (pending.Deletes.Count == 0 && after is null) throw new InvalidOperationException("Could not record the changed row. Your changes were rolled back.");
                entry.Changes.Add(new RowChange(before, after));
            }
            await ExecuteChecked(connection, "COMMIT"); RowUndoHistory.Add(entry);
            // History is capped at 50 entries, and the oldest is dropped first. Entries live only
            // in memory and are cleared on disconnect.
            if (RowUndoHistory.Count > 50) RowUndoHistory.RemoveAt(0);
            tab.DiscardChanges(); RecordAppliedSql(reviewedSql, started);
            Log($"Applied {entry.Changes.Count} row changes to {table.DisplayName}. Undo is available until disconnect.");
        }
        catch (Exception ex)
        {
            try { await ExecuteChecked(connection, "ROLLBACK"); } catch { }
            return ex is DatabaseException failed ? failed.Error : new DatabaseError(ex.Message);
        }
        finally { ChangingRows = false; _operationGate.Release(); }
        await RefreshTablePagesAsync(); return null;
    }

    /// <summary>Applies a recorded reverse operation only if surviving rows match those the change produced.</summary>
    public async Task<DatabaseError?> UndoLastRowChangeAsync()
    {
        if (!CanUndoRows || Connection is not { } connection) return new DatabaseError("Finish pending edits or transactions before undoing a saved change.");
        var entry = RowUndoHistory[^1];
        await _operationGate.WaitAsync();
        // The checks are repeated after the gate is won, because another operation may have run or
        // the history may have changed while waiting. The gate is released by hand here because
        // the try/finally that would release it has not started yet.
        if (Connection != connection || !CanUndoRows || RowUndoHistory.LastOrDefault() != entry) { _operationGate.Release(); return new DatabaseError("The connection or undo history changed. Review the latest action before undoing again."); }
        ChangingRows = true;
        try
        {
            await ExecuteChecked(connection, Dialect == SqlDialect.Sqlite ? "BEGIN IMMEDIATE" : "BEGIN");
            await LockUndoTable(entry.Table, connection);
            // An undo is refused when the restorable columns or the table DDL differ from what was
            // recorded at apply time, because the stored value images would no longer line up with
            // the table.
            if (!(await UndoColumns(entry.Table, connection)).SequenceEqual(entry.Columns) || await connection.TableDdlAsync(entry.Table) != entry.Definition)
                throw new InvalidOperationException("The table structure changed. This saved change cannot be undone safely.");
            var restored = new List<(RowKey oldKey, RowKey newKey)>();
            // Changes are replayed newest first, so a row touched twice in one entry ends at its
            // oldest image. Any failure throws before COMMIT and the catch rolls back, so an entry
            // is undone completely or not at all.
            foreach (var change in entry.Changes.AsEnumerable().Reverse())
            {
                // A row changed after the recorded operation means a newer edit exists.
                // Restoring an old image would silently discard that newer information.
                if (change.After is { } expected && (await Snapshot(entry, expected.Key, connection) is not { } current || !current.Values.SequenceEqual(expected.Values)))
                    throw new InvalidOperationException("A row changed or was removed since this action. Nothing was undone. Refresh and review the row.");
                // A row whose values did not change needs no restoring; only its key is carried over.
                if (change is { After: { } knownAfter, Before: { } knownBefore } && knownBefore.Values.SequenceEqual(knownAfter.Values)) { restored.Add((knownBefore.Key, knownAfter.Key)); continue; }
                // RETURNING gives the identifier of the row the reverse statement touched. For a
                // re-inserted row that may be a new key, and the key is needed to read the row
                // back.
                var undone = await ExecuteChecked(connection, $"{entry.Sql(Dialect, change)} RETURNING {string.Join(", ", entry.Identifier.Columns.Select(c => Dialect.QuoteIdentifier(c)))}");
                if (undone.Rows.Count != 1) throw new InvalidOperationException("The original row could not be restored. Nothing was undone.");
                // Before is null only for an inserted row. Its reverse removes the row, so there
                // is no old image to compare against and no key to carry over.
                if (change.Before is { } original)
                {
                    var key = new RowKey(undone.Rows[0].Values);
                    var restoredRow = await Snapshot(entry, key, connection);
                    if (restoredRow is null || !restoredRow.Values.SequenceEqual(original.Values))
                        throw new InvalidOperationException("The restored values did not match the original row. Nothing was undone.");
                    restored.Add((original.Key, key));
                }
            }
            await ExecuteChecked(connection, "COMMIT");
            RowUndoHistory.RemoveAt(RowUndoHistory.Count - 1);
            // Physical row ids can change when an undo deletes and re-inserts a row. Older history
            // entries for the same table still point at the old ids, so each After key that
            // matches an old id is moved to the id the restore produced. Otherwise a later undo of
            // those entries would look for rows that no longer carry that id.
            if (entry.Identifier.Kind == RowIdentifierKind.Ctid)
                foreach (var prior in RowUndoHistory.Where(h => h.Table == entry.Table))
                    for (int i = 0; i < prior.Changes.Count; i++)
                        foreach (var (oldKey, newKey) in restored)
                            if (prior.Changes[i].After is { } after && after.Key.Equals(oldKey)) prior.Changes[i] = prior.Changes[i] with { After = after with { Key = newKey } };
            Log($"Undid {entry.Changes.Count} row changes in {entry.Table.DisplayName}.");
        }
        catch (Exception ex)
        {
            try { await ExecuteChecked(connection, "ROLLBACK"); } catch { }
            return ex is DatabaseException failed ? failed.Error : new DatabaseError(ex.Message);
        }
        finally { ChangingRows = false; _operationGate.Release(); }
        await RefreshTablePagesAsync(); return null;
    }

    /// <summary>
    /// On PostgreSQL the SET LOCAL settings fix how floats, dates, intervals and bytea are rendered
    /// as text for the rest of this transaction. This makes snapshots taken now compare equal to
    /// snapshots taken at undo time. The lock keeps other writers off the table until COMMIT or
    /// ROLLBACK, and the 3-second lock_timeout turns a long wait into an error.
    /// </summary>
    private Task LockUndoTable(TableRef table, IDatabaseConnection connection) => Dialect == SqlDialect.Postgres
        ? ExecuteChecked(connection, "SET LOCAL lock_timeout = '3s'; SET LOCAL extra_float_digits = 3; SET LOCAL DateStyle = 'ISO, YMD'; SET LOCAL IntervalStyle = 'postgres'; SET LOCAL bytea_output = 'hex'; LOCK TABLE " + Dialect.Qualified(table) + " IN SHARE ROW EXCLUSIVE MODE")
        : Task.CompletedTask;
    private async Task<List<string>> UndoColumns(TableRef table, IDatabaseConnection connection)
    {
        var name = Dialect.QuoteLiteral(table.Name);
        var reg = Dialect.QuoteLiteral(Dialect.Qualified(table)) + "::regclass";
        // Replaying the value image through an UPDATE cannot reproduce an operation
        // that a writable trigger, FK action, partition/child, or row-level rule could
        // alter or veto, so such tables are refused rather than promising a faithful undo.
        var hazard = Dialect == SqlDialect.Sqlite
            ? $"SELECT 1 FROM sqlite_schema WHERE tbl_name = {name} COLLATE NOCASE AND (type = 'trigger' OR sql LIKE 'CREATE VIRTUAL%')\r\nUNION ALL SELECT 1 FROM sqlite_temp_schema WHERE tbl_name = {name} COLLATE NOCASE AND type = 'trigger'\r\nUNION ALL SELECT 1 FROM sqlite_schema s JOIN pragma_foreign_key_list(s.name) f\r\n  WHERE s.type = 'table' AND f.\"table\" = {name} COLLATE NOCASE AND (f.on_update NOT IN ('NO ACTION','RESTRICT') OR f.on_delete NOT IN ('NO ACTION','RESTRICT')) LIMIT 1"
            : $"SELECT 1 FROM pg_trigger WHERE tgrelid = {reg} AND NOT tgisinternal\r\nUNION ALL SELECT 1 FROM pg_constraint WHERE confrelid = {reg} AND contype = 'f' AND (confupdtype IN ('c','n','d') OR confdeltype IN ('c','n','d'))\r\nUNION ALL SELECT 1 FROM pg_class WHERE oid = {reg} AND (relkind <> 'r' OR relhassubclass OR relrowsecurity OR relhasrules) LIMIT 1";
        // Any hit from the hazard query refuses undo for the whole table before anything is
        // recorded.
        if ((await ExecuteChecked(connection, hazard)).Rows.Count > 0) throw new InvalidOperationException("Safe row undo is unavailable for tables with triggers, cascading relationships, or special table rules. Use a SQL transaction and Rollback, or explicitly apply without undo.");
        var sql = Dialect == SqlDialect.Sqlite
            ? "SELECT name FROM pragma_table_xinfo(" + name + ") WHERE hidden = 0 ORDER BY cid"
            : "SELECT attname FROM pg_attribute WHERE attrelid = " + reg + " AND attnum > 0 AND NOT attisdropped AND attgenerated = '' ORDER BY attnum";
        var result = await ExecuteChecked(connection, sql);
        var columns = result.Rows.Select(r => r.Values[0]).ToList();
        // A SQLite table keyed by its implicit rowid has no visible column for that key, so rowid
        // is added so snapshots and restores can reach it.
        if (Dialect == SqlDialect.Sqlite && (await connection.RowIdentifierAsync(table)).Kind == RowIdentifierKind.RowId && !columns.Contains("rowid")) columns.Add("rowid");
        if (columns.Count == 0) throw new InvalidOperationException("No restorable columns were found.");
        return columns;
    }

    private async Task<RowSnapshot?> Snapshot(RowUndoEntry entry, RowKey key, IDatabaseConnection connection)
    {
        string Image(string column)
        {
            var quoted = Dialect.QuoteIdentifier(column);
            if (Dialect == SqlDialect.Postgres) return "quote_nullable(" + quoted + ")";
            // SQLite's quote() output is a SQL literal for the value. Text containing a NUL
            // character is instead written as a hex blob cast back to TEXT, so the whole value
            // survives in the snapshot. PostgreSQL's quote_nullable already yields a literal or
            // NULL.
            return $"CASE WHEN typeof({quoted}) = 'text' AND instr({quoted}, char(0)) > 0 THEN 'CAST(X''' || hex({quoted}) || ''' AS TEXT)' ELSE quote({quoted}) END";
        }
        // LIMIT 2 is enough to tell "exactly one row" from "more than one" without reading every
        // match.
        var result = await ExecuteChecked(connection, $"SELECT {string.Join(", ", entry.Columns.Select(Image))} FROM {Dialect.Qualified(entry.Table)} WHERE {RowUndoEntry.Predicate(entry.Identifier, key, Dialect)} LIMIT 2");
        if (result.Rows.Count > 1) throw new InvalidOperationException("The row cannot be identified uniquely. No changes were made.");
        // A SQL NULL becomes the text "NULL". The other values are already quoted literals, so the
        // two cannot collide when images are compared.
        return result.Rows.Count == 0 ? null : new RowSnapshot(key, result.Rows[0].Values.Select(v => v ?? "NULL").ToArray());
    }

    // ---- Structure tree ----------------------------------------------------

    public bool IsSingleSchema => BrowsedSchemas.Count() == 1;
    public IEnumerable<SchemaInfo> BrowsedSchemas => UsesDatabasePicker
        ? Schemas.Where(s => s.Name == SelectedDatabase)
        : Schemas;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BrowsedObjects), nameof(HasObjects))]
    private string _treeFilter = "";

    public ObservableCollection<SchemaNode> TreeNodes { get; } = new();
    public ObservableCollection<TableNode> FlatTables { get; } = new();

    /// <summary>Rebuilds visible tree nodes from schemas and the current filter.</summary>
    public void RebuildTree()
    {
        var filter = TreeFilter.Trim();
        SeedCollapsed();
        TreeNodes.Clear();
        FlatTables.Clear();
        var scope = BrowsedSchemas.ToList();
        foreach (var schema in scope)
        {
            var tables = schema.Tables
                .Where(t => filter.Length == 0 || t.Ref.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(t => new TableNode(t) { Tab = TabFor(t.Ref) })
                .ToList();
            // With one schema in scope, the tables are listed flat, without a schema node.
            if (scope.Count == 1)
            {
                foreach (var table in tables) FlatTables.Add(table);
                continue;
            }
            // While filtering, schemas with no matching tables are hidden. While filtering, every
            // shown schema is expanded.
            if (tables.Count > 0 || filter.Length == 0)
                TreeNodes.Add(new SchemaNode(schema.Name, tables,
                    isExpanded: filter.Length > 0 || !_collapsedSchemas.Contains(schema.Name), SchemaExpansionChanged));
        }
        OnPropertyChanged(nameof(IsSingleSchema));
        SyncSelectionFromTab();
    }

    /// <summary>Schemas start collapsed on big servers, open on small ones.</summary>
    private readonly HashSet<string> _collapsedSchemas = new();
    private bool _collapsedSeeded;

    private void SeedCollapsed()
    {
        // Collapsed schemas are seeded once per session, the first time schemas are present. Later
        // expand and collapse choices are then kept across rebuilds.
        if (_collapsedSeeded || Schemas.Count == 0) return;
        _collapsedSeeded = true;

        // With more than three schemas, all but "public" and "main" start collapsed.
        if (Schemas.Count > 3)
            foreach (var schema in Schemas)
                if (schema.Name != "public" && schema.Name != "main")
                    _collapsedSchemas.Add(schema.Name);
    }

    private void SchemaExpansionChanged(SchemaNode node)
    {
        if (node.IsExpanded) _collapsedSchemas.Remove(node.Name);
        else _collapsedSchemas.Add(node.Name);
    }

    // ---- Selection sync with tabs -----------------------------------------

    private IEnumerable<TableNode> AllNodes() => FlatTables.Concat(TreeNodes.SelectMany(n => n.Tables));

    [ObservableProperty] private TableNode? _selectedTableNode;
    private bool _syncingSelection;

    public void SyncSelectionFromTab()
    {
        foreach (var node in AllNodes())
            node.Tab = TabFor(node.Ref);

        // The flag stops OnSelectedTableNodeChanged from treating this programmatic selection as a
        // click that opens a table.
        _syncingSelection = true;
        SelectedTableNode = SelectedTab?.TableRef is { } table
            ? AllNodes().FirstOrDefault(n => n.Ref == table)
            : null;
        _syncingSelection = false;
    }

    /// <summary>
    /// The outgoing tab is deactivated before the selection changes.
    /// </summary>
    partial void OnSelectedTabChanging(TabViewModel? value) => SelectedTab?.Deactivate();

    partial void OnSelectedTabChanged(TabViewModel? value)
    {
        AppDiagnostics.Shared.Record(DiagnosticAction.SelectTab, value?.Id);
        App.Store.SetSetting($"selectedTab.{Id}", value?.Id.ToString());
        if (value is not null && IsConnected && !SuppressActivation)
            _ = value.ActivatedAsync();
        SyncSelectionFromTab();
    }

    partial void OnSelectedDatabaseChanged(string? value)
    {
        // A filter typed for one database is cleared when another is chosen.
        TreeFilter = "";
        RebuildTree();
        NotifyObjects();
    }

    partial void OnTreeFilterChanged(string value)
    {
        RebuildTree();
        NotifyObjects();
    }

    partial void OnSelectedTableNodeChanged(TableNode? value)
    {
        if (_syncingSelection || value is null) return;
        OpenTable(value.Ref);
    }
}

