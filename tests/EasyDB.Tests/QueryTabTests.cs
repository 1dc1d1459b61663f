/*
 * Drives query tabs through the view models the window uses. Each test builds an app over a fresh
 * local store, a session for one engine with its password saved, and a tab over a two-row table
 * made for that test. Tab must be called once per test before anything else, because it sets _app
 * and _session. DisposeAsync uses them to drop the table, disconnect and close the store. The
 * tests cover running at the caret, scripts, errors, explain, parameters, unsafe-statement
 * confirmation, transactions, cancel and the saved query pad.
 */
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>
/// Query tabs as QueryTabView joins them: a TabViewModel of a SessionViewModel connected to the
/// test servers. The view's dialogs are the tab's AskParameter and ConfirmUnsafe.
/// </summary>
public class QueryTabTests : IAsyncLifetime
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-query-").FullName;
    /// <summary>
    /// A random eight-hex-digit suffix gives each test its own table name on the shared servers.
    /// </summary>
    readonly string _t = "qt_" + Guid.NewGuid().ToString("N")[..8];
    AppViewModel? _app;
    SessionViewModel? _session;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Only a connected session can drop the table; a tab built with connect: false never
        // created one.
        if (_session?.IsConnected == true)
        {
            await _session.RunAsync("DROP TABLE " + _t);
            _session.Disconnect();
        }
        _app?.Store.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>A session as the window opens it, over a fresh table of two rows, and a query tab of <paramref name="sql"/>.</summary>
    async Task<TabViewModel> Tab(DatabaseKind kind, string sql, bool connect = true)
    {
        var config = DriverTests.Config(kind, _dir);
        _app = new AppViewModel(LocalStore.Open(Path.Combine(_dir, "store.sqlite")));
        _app.Secrets.Set(SecretAccount.DbPassword(config.Id), "easydb");
        _session = new SessionViewModel(config, _app);
        _app.Sessions.Add(_session);
        _app.SelectedSession = _session;
        if (connect)
        {
            await _session.ConnectAsync();
            Assert.True(_session.IsConnected, _session.Failure);
            await _session.RunAsync($"CREATE TABLE {_t} (id INT PRIMARY KEY, v VARCHAR(20)); INSERT INTO {_t} VALUES (1, 'a'), (2, 'b')");
        }
        return _session.NewQueryTab(sql);
    }

    [Theory, MemberData(nameof(DriverTests.Engines), MemberType = typeof(DriverTests))]
    public async Task Runs_the_statement_at_the_caret_a_script_an_error_and_explain(DatabaseKind kind)
    {
        var tab = await Tab(kind, $"SELECT v FROM {_t} WHERE id = 1;\nSELECT v FROM {_t} WHERE id = 2;\nSELECT nope FROM {_t}");
        // The caret sits on the newline that ends the first statement. So only the id = 1 select
        // runs, yielding the single value "a".
        await tab.RunCurrentAsync(tab.Sql.IndexOf('\n'));
        Assert.Equal("a", tab.Results.Single().Rows.Single().Values[0]);

        await tab.RunScriptAsync();
        // Each summary is cut at " ·" to keep its first part: two one-row selects, then the
        // failing third statement.
        Assert.Equal(["1 row", "1 row", "Error"], tab.Results.Select(r => r.Summary.Split(" ·")[0]));
        Assert.Same(tab.Results[2], tab.Result);
        Assert.Contains("nope", tab.Error!.Message);
        // Only PostgreSQL reports an error position here. It is an offset into the tab's whole
        // text, not into the failing statement.
        Assert.Equal(kind == DatabaseKind.Postgres ? tab.Sql.LastIndexOf("nope") : (int?)null, tab.ErrorOffset);
        Assert.Equal(4, _app!.Store.History(null, _session!.Id).Count);

        // Caret 0 explains the first statement, and its plan replaces the script's three results
        // with one.
        await tab.ExplainAsync(0);
        Assert.Null(tab.Results.Single().Error);
        Assert.NotEmpty(tab.Results.Single().Rows);
    }

    [Fact]
    public async Task A_parameter_is_asked_for_and_substituted()
    {
        var tab = await Tab(DatabaseKind.Sqlite, $"SELECT v FROM {_t} WHERE id=:id OR id = ${{id}}");
        // The :id and ${id} forms name the same parameter, answered with 2; any other name gets
        // null.
        tab.AskParameter = name => Task.FromResult<string?>(name == "id" ? "2" : null);
        await tab.RunScriptAsync();
        Assert.Equal($"SELECT v FROM {_t} WHERE id=2 OR id = 2", tab.Result!.Statement);
        Assert.Equal("b", tab.Result.Rows.Single().Values[0]);
        // Formatting works on the editor text, which still holds both placeholders; only the
        // executed Statement had them replaced.
        tab.FormatSql();
        Assert.Equal($"SELECT v\nFROM {_t}\nWHERE id = :id\n  OR id = ${{id}}", tab.Sql);
    }

    [Theory, MemberData(nameof(DriverTests.Engines), MemberType = typeof(DriverTests))]
    public async Task A_refused_unsafe_delete_and_a_rolled_back_one_leave_the_table(DatabaseKind kind)
    {
        var tab = await Tab(kind, $"DELETE FROM {_t}");
        string? shown = null;
        // Refusing the confirmation runs nothing, so no result is added; the dialog receives the
        // statement text.
        tab.ConfirmUnsafe = sql => { shown = sql; return Task.FromResult(false); };
        await tab.RunScriptAsync();
        Assert.Equal($"DELETE FROM {_t}", shown);
        Assert.Empty(tab.Results);

        var session = tab.Session;
        // With auto-commit off, the filtered delete leaves a transaction open, and the rollback
        // brings both rows back.
        session.AutoCommit = false;
        await session.NewQueryTab($"DELETE FROM {_t} WHERE id = 1").RunScriptAsync();
        Assert.True(session.InTransaction);
        await session.EndTransactionAsync(rollback: true);
        Assert.False(session.InTransaction);
        Assert.Equal(2, (await session.RunAsync($"SELECT id FROM {_t}")).Single().Rows.Count);
    }

    [Fact]
    public async Task A_lost_connection_ends_the_transaction_typed_as_BEGIN()
    {
        var tab = await Tab(DatabaseKind.Postgres, "BEGIN");
        await tab.RunScriptAsync();
        var session = tab.Session;
        Assert.True(session.InTransaction);
        // Ending its own backend fails the session; reconnecting gives a session with no
        // transaction.
        await session.NewQueryTab("SELECT pg_terminate_backend(pg_backend_pid())").RunScriptAsync();
        Assert.Equal(SessionState.Failed, session.State);
        await session.ConnectAsync();
        Assert.True(session.IsConnected, session.Failure);
        Assert.False(session.InTransaction);
    }

    [Theory, MemberData(nameof(DriverTests.Engines), MemberType = typeof(DriverTests))]
    public async Task Cancel_ends_a_long_statement_cancelled(DatabaseKind kind)
    {
        // Each engine gets a statement that outlasts the cancel loop. PostgreSQL gets a 30-second
        // sleep, MariaDB a triple cross join of the columns catalog, and the rest a recursive CTE
        // with no stop condition.
        var tab = await Tab(kind, kind switch
        {
            DatabaseKind.Postgres => "SELECT pg_sleep(30)",
            DatabaseKind.Mysql => "SELECT count(*) FROM information_schema.columns a, information_schema.columns b, information_schema.columns c",
            _ => "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c) SELECT count(*) FROM c",
        });
        var run = tab.RunScriptAsync();
        // Cancel reaches only a statement already sent, so it is repeated until the run ends.
        while (!run.IsCompleted) { tab.Cancel(); await Task.Delay(100); }
        await run;
        Assert.Equal("Cancelled", tab.Result!.Summary);
        // After the cancel, the same session still runs a plain query without error.
        Assert.Null((await tab.Session.RunAsync("SELECT 1")).Single().Error);
    }

    [Fact]
    public async Task The_pad_text_is_kept_in_the_store_and_split_into_statements()
    {
        var tab = await Tab(DatabaseKind.Sqlite, "SELECT 1", connect: false);
        // The pad needs no connection. Setting its text saves it at once under the queryPad
        // setting, and its statements are numbered from 1.
        var pad = tab.Session.OpenPad();
        pad.Sql = "SELECT 1;\nSELECT 2";
        Assert.Equal(pad.Sql, _app!.Store.Setting("queryPad"));
        Assert.Equal([(1, "SELECT 1"), (2, "SELECT 2")], pad.PadStatements.Select(s => (s.Index, s.Preview)));
    }
}
