/*
 * Tests the main window's rules through AppViewModel and its sessions over one LocalStore in a
 * temp folder. It covers deleting and reordering connections, auto-connect, closing tabs with
 * pending edits, history search and server activity. AppWith saves one SQLite connection per name,
 * in order, before building the app, so Sessions follows that order. Building a second
 * AppViewModel over the same store shows what was persisted.
 */
using EasyDB.App.ViewModels;
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>The rules behind the main window's own jobs, through the view models it binds.</summary>
public class WindowTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-window-").FullName;
    readonly LocalStore _store;
    public WindowTests() => _store = LocalStore.Open(Path.Combine(_dir, "easydb.sqlite"));
    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    AppViewModel AppWith(params string[] names)
    {
        foreach (var name in names)
        {
            var c = ConnectionConfig.Create(DatabaseKind.Sqlite, name);
            c.FilePath = Path.Combine(_dir, name + ".db");
            _store.Save(c);
        }
        return new AppViewModel(_store);
    }

    [Fact]
    public void Delete_forgets_the_session_its_workspace_and_secrets_and_reorder_persists()
    {
        var app = AppWith("a", "b", "c");
        var (a, b) = (app.Sessions[0], app.Sessions[1]);
        a.NewQueryTab("select 1");
        app.Secrets.Set(SecretAccount.DbPassword(a.Id), "pw");

        // Deleting a selects the next session, b, and clears a's workspace and stored password.
        app.DeleteSession(a);
        Assert.Equal(["b", "c"], app.Sessions.Select(s => s.DisplayName));
        Assert.Equal(b, app.SelectedSession);
        Assert.Empty(_store.WorkspaceJson(a.Id));
        Assert.Null(app.Secrets.Get(SecretAccount.DbPassword(a.Id)));

        // Moving c up once puts it first, and moving the first session up again changes nothing.
        // So the reload reads c, b and selects c.
        app.MoveSession(app.Sessions[1], -1);
        app.MoveSession(app.Sessions[0], -1);
        var again = new AppViewModel(_store);
        Assert.Equal(["c", "b"], again.Sessions.Select(s => s.DisplayName));
        Assert.Equal("c", again.SelectedSession?.DisplayName);
    }

    [Fact]
    public async Task Auto_connect_is_kept_and_connects_the_selected_session_after_its_countdown()
    {
        var app = AppWith("a", "b");
        app.SelectedSession = app.Sessions[1];
        // No countdown shows before auto-connect is on. AutoConnect is stored, so a new app over
        // the store starts one on the persisted selection, b.
        Assert.False(app.Sessions[1].HasCountdown);
        app.AutoConnect = true;

        var b = new AppViewModel(_store).SelectedSession!;
        Assert.Equal("Connecting in 3…", b.ConnectingText);
        // Polls up to 50 times at 100 ms, about five seconds, for the countdown to finish and
        // connect.
        for (var i = 0; i < 50 && !b.IsConnected; i++) await Task.Delay(100);
        Assert.True(b.IsConnected);
        b.Disconnect();
    }

    [Fact]
    public async Task Close_refuses_a_tab_with_pending_edits()
    {
        var app = AppWith("local");
        var session = app.Sessions[0];
        // The table is created through a separate SQLite connection before the session connects,
        // so the session's tab finds it.
        await using (var db = await SqliteDbConnection.OpenAsync(session.Config, default))
            await db.ExecuteAsync("CREATE TABLE t (id INTEGER PRIMARY KEY, v TEXT); INSERT INTO t (v) VALUES ('x')");
        await session.ConnectAsync();
        var tab = session.OpenTable(new TableRef("main", "t"));
        await tab.ReloadAsync();
        tab.OnCellEdited(tab.Rows[0], 1, "y");

        // With an edit pending, closing keeps the tab and sets an error mentioning "pending";
        // after a discard, the tab closes.
        session.CloseTab(tab);
        Assert.Contains(tab, session.Tabs);
        Assert.Contains("pending", tab.Error?.Message);
        tab.DiscardChanges();
        session.CloseTab(tab);
        Assert.DoesNotContain(tab, session.Tabs);
        session.Disconnect();
    }

    [Fact]
    public void History_search_filters_by_text_and_connection()
    {
        var app = AppWith("a", "b");
        var (a, b) = (app.Sessions[0], app.Sessions[1]);
        foreach (var (session, sql) in new[] { (a, "select name from users"), (a, "select 2"), (b, "select name from pets") })
            _store.AddHistory(new HistoryEntry(0, session.Id, sql, DateTimeOffset.UtcNow, 1, true, null, 1));
        var bottom = app.Bottom;
        // The list starts limited to the selected session, a, which owns two entries.
        bottom.Refresh();
        Assert.Equal(2, bottom.History.Count);
        bottom.HistorySearch = "name";
        Assert.Equal("select name from users", Assert.Single(bottom.History).Sql);
        // With the connection filter off, the search matches both "name" queries.
        bottom.ThisConnectionOnly = false;
        Assert.Equal(2, bottom.History.Count);
        app.SelectedSession = b;
        bottom.ThisConnectionOnly = true;
        Assert.Equal("select name from pets", Assert.Single(bottom.History).Sql);
    }

    [Fact]
    public async Task Server_activity_lists_another_backend_and_cancel_query_reaches_it()
    {
        var config = DriverTests.Config(DatabaseKind.Postgres, _dir);
        var app = new AppViewModel(_store);
        var session = await DriverTests.Connect(app, config);
        await using var other = (await ConnectionFactory.OpenAsync(config, app.Secrets, null, default)).Connection;
        var tag = "activity_" + Guid.NewGuid().ToString("N")[..8];
        // The unique column alias lets the loop find this query's row in the activity list.
        var sleeping = other.ExecuteAsync($"SELECT pg_sleep(30) AS {tag}");

        string? pid = null;
        // Polls up to 50 times, 100 ms apart, for the other backend's row; the first value of that
        // row is the process id.
        for (var i = 0; i < 50 && pid is null; i++, await Task.Delay(100))
        {
            var activity = (await session.ServerActivityAsync()).Single();
            var query = activity.Columns.First(c => c.Name == "query").Index;
            pid = activity.Rows.FirstOrDefault(r => r.Values[query]?.Contains(tag) == true)?.Values[0];
        }
        Assert.NotNull(pid);
        // With terminate: false, the sleeping call comes back with an error marked cancelled.
        await session.SignalServerAsync(pid, terminate: false);
        Assert.True((await sleeping).Single().Error?.Cancelled);
        session.Disconnect();
    }
}
