/*
 * Opens a table tab for each engine on a fresh 25-row table and drives it as the window does. It
 * covers paging, counting, sorting, AND and OR filters, staged edits applied in one transaction,
 * and undo of applied changes. Open creates and fills the table, refreshes the schema, finds the
 * table's node and loads the first page. Each test drops the table and disconnects in finally, so
 * a failed assertion still cleans up. The Mongo test works on a MongoStandIn collection, then
 * truncates and drops it with TableActionsDialog's statements.
 */
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;
using EasyDB.Core.Model;
using EasyDB.Core.Store;
using EasyDB.Stubs;

namespace EasyDB.Tests;

/// <summary>
/// A table tab as the window joins it: a connected SessionViewModel opens the table and the tab
/// pages, sorts, filters and applies edits through it. PostgreSQL and SQLite tables have no primary
/// key, so their rows are found by ctid and rowid; MariaDB's by the key.
/// </summary>
public sealed class TableTabTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-tab-").FullName;
    /// <summary>
    /// Each test instance gets its own table name, so runs on shared servers don't clash.
    /// </summary>
    readonly string _table = "tab_" + Guid.NewGuid().ToString("N")[..8];
    readonly LocalStore _store;
    readonly AppViewModel _app;

    public TableTabTests()
    {
        _store = LocalStore.Open(Path.Combine(_dir, "store.sqlite"));
        _app = new AppViewModel(_store);
    }

    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>A table of 25 rows: id 1–25, name "n01"…, grp = id % 3.</summary>
    async Task<(SessionViewModel, TabViewModel)> Open(DatabaseKind kind)
    {
        var session = await DriverTests.Connect(_app, DriverTests.Config(kind, _dir));
        // Only MariaDB gets a primary key; the other engines find rows without one.
        var key = kind == DatabaseKind.Mysql ? " PRIMARY KEY" : "";
        // Rows look like (7, 'n07', 1): the name is zero-padded to two digits, and grp is id
        // modulo 3.
        var rows = string.Join(", ", Enumerable.Range(1, 25).Select(i => $"({i}, 'n{i:00}', {i % 3})"));
        await Run(session, $"CREATE TABLE {_table} (id INT{key}, name VARCHAR(20) NOT NULL, grp INT); INSERT INTO {_table} VALUES {rows}");
        await session.RefreshSchemaAsync();
        // The table may be listed in FlatTables or under a tree node, depending on the engine, so
        // both are searched for exactly one match.
        var node = session.FlatTables.Concat(session.TreeNodes.SelectMany(n => n.Tables)).Single(n => n.Name == _table);
        var tab = session.OpenTable(node.Ref);
        await tab.ReloadAsync();
        return (session, tab);
    }

    static async Task Run(SessionViewModel session, string sql) =>
        Assert.All(await session.RunAsync(sql), r => Assert.Null(r.Error));

    static async Task Drop(SessionViewModel session, TabViewModel tab)
    {
        await Run(session, $"DROP TABLE {Dialect.Qualified(session.Dialect, tab.TableRef!.Value)}");
        session.Disconnect();
    }

    /// <summary>
    /// The first cell of each loaded row is its id, as text.
    /// </summary>
    static string[] Ids(TabViewModel tab) => tab.Rows.Select(r => r.Cells[0]!).ToArray();

    static string[] Strings(params int[] ids) => ids.Select(i => i.ToString()).ToArray();

    public static TheoryData<DatabaseKind> Engines => DriverTests.Engines;

    [Theory, MemberData(nameof(Engines))]
    public async Task Table_pages_counts_sorts_and_filters(DatabaseKind kind)
    {
        var (session, tab) = await Open(kind);
        try
        {
            // A page holds 10 rows, so the 25-row table opens with 10.
            Assert.Equal(10, tab.Rows.Count);
            Assert.True(tab.Editable);
            // Sorting by one column cycles ascending, descending, then off.
            await tab.ToggleSortAsync("id");
            Assert.Equal(Strings(1, 2, 3), Ids(tab)[..3]);
            await tab.NextPageAsync();
            Assert.Equal(Enumerable.Range(11, 10).Select(i => i.ToString()), Ids(tab));
            await tab.CountAsync();
            // After counting, 25 rows at 10 a page gives 3 pages, and the second page shows rows
            // 11–20.
            Assert.Equal("Page 2 of 3", tab.PageLabel);
            Assert.StartsWith("Rows 11–20 of 25", tab.StatusText);
            await tab.ToggleSortAsync("id");
            Assert.Equal(Strings(25, 24), Ids(tab)[..2]);
            await tab.ToggleSortAsync("id");
            Assert.Empty(tab.State.Sort);

            // Two conditions: id > 20 and grp = 0, applied with AND and then with OR.
            tab.Filters.AddCondition();
            tab.Filters.AddCondition();
            var (first, second) = (tab.Filters.Groups[0].Filters[0], tab.Filters.Groups[0].Filters[1]);
            (first.Column, first.Op, first.Value) = ("id", FilterOp.Gt, "20");
            (second.Column, second.Op, second.Value) = ("grp", FilterOp.Eq, "0");
            await tab.ToggleSortAsync("id");
            await tab.Filters.ApplyAndAsync();
            // AND keeps ids above 20 with id % 3 == 0, which leaves 21 and 24.
            Assert.Equal(Strings(21, 24), Ids(tab));
            await tab.Filters.ApplyOrAsync();
            // OR keeps multiples of 3 up to 18 plus 21–25, which is 11 rows. The first page of 10
            // ends at 24 and 25 falls on page 2, so counting gives 2 pages.
            Assert.Equal(Strings(3, 6, 9, 12, 15, 18, 21, 22, 23, 24), Ids(tab));
            Assert.True(tab.CanNextPage);
            await tab.CountAsync();
            Assert.Equal("Page 1 of 2", tab.PageLabel);
        }
        finally { await Drop(session, tab); }
    }

    [Theory, MemberData(nameof(Engines))]
    public async Task Edits_apply_in_one_transaction_and_a_failure_changes_nothing(DatabaseKind kind)
    {
        var (session, tab) = await Open(kind);
        try
        {
            await tab.ToggleSortAsync("id");
            // This makes three pending changes: rename id 1, delete id 2, insert id 99.
            tab.OnCellEdited(tab.Rows[0], 1, "first");
            tab.SetSelection([tab.Rows[1]], 1);
            tab.DeleteSelectedRows();
            var added = tab.AddRow();
            tab.OnCellEdited(added, 0, "99");
            tab.OnCellEdited(added, 1, "new");
            Assert.Equal(3, tab.PendingCount);
            Assert.True(await tab.ApplyAsync(tab.ApplySql(), keepUndo: false), tab.Error?.Message);
            Assert.False(tab.HasPending);
            // Sorted by id, id 2 is gone, so id 3 follows id 1. The count stays 25 because one row
            // left and one came.
            Assert.Equal(["1|first", "3|n03"], tab.Rows.Take(2).Select(r => r.Cells[0] + "|" + r.Cells[1]));
            await tab.CountAsync();
            Assert.StartsWith("Rows 1–10 of 25", tab.StatusText);
            Assert.Equal("new", (await session.RunAsync($"SELECT name FROM {_table} WHERE id = 99")).Single().Rows.Single().Values[0]);

            // One statement breaks NOT NULL, so the other is rolled back with it.
            tab.OnCellEdited(tab.Rows[0], 1, "again");
            tab.SetSelection([tab.Rows[1]], 1);
            // Clearing the name of id 3 breaks NOT NULL, so the whole apply fails and both changes
            // stay pending.
            tab.SetSelectedValue(null);
            Assert.False(await tab.ApplyAsync(tab.ApplySql(), keepUndo: false));
            Assert.NotNull(tab.Error);
            Assert.Equal(2, tab.PendingCount);
            tab.DiscardChanges();
            await tab.ReloadAsync();
            // After discarding, the reload shows the values from the first apply, so the failed
            // apply changed nothing.
            Assert.Equal(["first", "n03"], tab.Rows.Take(2).Select(r => r.Cells[1]));
        }
        finally { await Drop(session, tab); }
    }

    /// <summary>
    /// Undo of applied rows is tested only on PostgreSQL and SQLite.
    /// </summary>
    public static TheoryData<DatabaseKind> UndoEngines => [DatabaseKind.Postgres, DatabaseKind.Sqlite];

    [Theory, MemberData(nameof(UndoEngines))]
    public async Task Undo_restores_applied_rows_and_refuses_when_a_row_changed_since(DatabaseKind kind)
    {
        var (session, tab) = await Open(kind);
        try
        {
            await tab.ToggleSortAsync("id");
            Assert.True(tab.SupportsSavedUndo);
            // The apostrophe checks that the value survives both the generated statements and the
            // undo.
            tab.OnCellEdited(tab.Rows[0], 1, "it's");
            tab.SetSelection([tab.Rows[1]], 0);
            tab.DeleteSelectedRows();
            // Undoing the staged delete of id 2 leaves only the rename pending.
            Assert.True(tab.UndoStagedEdit());
            Assert.Equal(1, tab.PendingCount);
            tab.SetSelection([tab.Rows[2]], 0);
            tab.DeleteSelectedRows();
            Assert.True(await tab.ApplyAsync(tab.ApplySql(), keepUndo: true), tab.Error?.Message);
            // Id 3 was deleted and id 2 kept, so 1, 2 and 4 lead the page.
            Assert.Equal(["1|it's", "2|n02", "4|n04"], tab.Rows.Take(3).Select(r => r.Cells[0] + "|" + r.Cells[1]));
            Assert.True(session.CanUndoRows);
            // Undo returns null on success; it restores id 1's name and brings back the deleted id
            // 3.
            Assert.Null(await session.UndoLastRowChangeAsync());
            Assert.Equal(["1|n01", "2|n02", "3|n03"], tab.Rows.Take(3).Select(r => r.Cells[0] + "|" + r.Cells[1]));

            tab.OnCellEdited(tab.Rows[0], 1, "later");
            Assert.True(await tab.ApplyAsync(tab.ApplySql(), keepUndo: true), tab.Error?.Message);
            // An outside update after the apply makes undo refuse, with a message containing
            // "changed". The row keeps the outside value.
            await Run(session, $"UPDATE {_table} SET name = 'other' WHERE id = 1");
            Assert.Contains("changed", (await session.UndoLastRowChangeAsync())?.Message);
            await tab.ReloadAsync();
            Assert.Equal("other", tab.Rows[0].Cells[1]);
        }
        finally { await Drop(session, tab); }
    }

    [Fact]
    public async Task Mongo_collection_pages_filters_and_applies_an_edit()
    {
        using var server = MongoStandIn.Start(0);
        var config = ConnectionConfig.Create(DatabaseKind.Mongo, "mongo");
        (config.Host, config.Port, config.Database) = ("127.0.0.1", server.Port, "shop");
        var session = await DriverTests.Connect(_app, config);
        // Twelve documents (_id 1–12, name p1…p12, w 0.3) fill one page of 10 and a second page of
        // 2.
        await Run(session, "db.people.insertMany([" + string.Join(",", Enumerable.Range(1, 12).Select(i => $"{{\"_id\":{i},\"name\":\"p{i}\",\"w\":0.3}}")) + "])");
        await session.RefreshSchemaAsync();
        // With shop selected, FlatTables holds exactly one entry, the people collection.
        await session.SelectDatabaseAsync("shop");
        var tab = session.OpenTable(session.FlatTables.Single().Ref);
        await tab.ReloadAsync();
        Assert.Equal(10, tab.Rows.Count);
        await tab.NextPageAsync();
        Assert.Equal(Strings(11, 12), Ids(tab));

        tab.Filters.AddCondition();
        // The condition set next, _id <= 2, keeps the first two documents.
        var filter = tab.Filters.Groups[0].Filters[0];
        (filter.Column, filter.Op, filter.Value) = ("_id", FilterOp.Lte, "2");
        await tab.Filters.ApplyAsync();
        Assert.Equal(Strings(1, 2), Ids(tab));
        // Column 1 is name, and the edit stores the text 42.
        tab.OnCellEdited(tab.Rows[1], 1, "42");
        Assert.True(await tab.ApplyAsync(tab.ApplySql(), keepUndo: false), tab.Error?.Message);
        Assert.Equal("42", tab.Rows[1].Cells[1]);
        // A double reads as the shortest text that round-trips.
        Assert.Equal("0.3", tab.Rows[1].Cells[2]);
        // The "string" column kept "42" a string, so the number 42 finds nothing.
        (filter.Column, filter.Op, filter.Value) = ("name", FilterOp.Eq, "42");
        await tab.Filters.ApplyAsync();
        Assert.Empty(tab.Rows);

        // Truncate, then drop, as the tree's menu runs them: the emptied collection's open tab
        // still adds a document, then the collection leaves the tree.
        var people = tab.TableRef!.Value;
        Assert.Null((await session.RunAsync(TableActionsDialog.OperationSql(session.Dialect, people, false, false), null, true)).Single().Error);
        await session.RefreshTablePagesAsync();
        await tab.Filters.ClearAsync();
        // A document with only _id 7 is added to the emptied collection and is the only row after
        // apply.
        tab.OnCellEdited(tab.AddRow(), 0, "7");
        Assert.True(await tab.ApplyAsync(tab.ApplySql(), keepUndo: false), tab.Error?.Message);
        Assert.Equal(["7"], Ids(tab));
        Assert.Null((await session.RunAsync(TableActionsDialog.OperationSql(session.Dialect, people, true, false), null, true)).Single().Error);
        Assert.Empty(session.FlatTables);
        session.Disconnect();
    }
}
