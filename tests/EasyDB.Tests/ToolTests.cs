/*
 * Each test instance gets its own temporary directory and local store, and connects sessions
 * through the DriverTests helpers. Tests create tables named with a per-instance suffix, run
 * generated SQL through those sessions, and check the result by reading it back through the
 * connection's metadata or queries. Cleanup runs in each test's finally block, and Dispose then
 * closes the sessions, the store and the directory.
 */
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;
using EasyDB.Core.Model;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>
/// The database tools' own members (TableDesign, DatabaseTools and the dialogs' static helpers),
/// their SQL run through sessions on the test servers the way the dialogs run it.
/// </summary>
public sealed class ToolTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-tools-").FullName;
    /// <summary>
    /// The first eight hex digits of a fresh GUID give every table, index and key name in this
    /// instance a suffix, so names from separate runs on the same server don't clash.
    /// </summary>
    readonly string _id = Guid.NewGuid().ToString("N")[..8];
    readonly AppViewModel _app;
    public ToolTests() => _app = new AppViewModel(LocalStore.Open(Path.Combine(_dir, "store.sqlite")));
    public void Dispose()
    {
        // Sessions and the store are closed before the recursive delete, so nothing still holds
        // files inside the directory while it is removed.
        foreach (var s in _app.Sessions) s.Disconnect();
        _app.Store.Dispose();
        Directory.Delete(_dir, true);
    }

    async Task<SessionViewModel> Connect(DatabaseKind kind, bool readOnly = false)
    {
        var c = DriverTests.Config(kind, _dir);
        // The flag is set on the configuration before connecting, so the whole session is
        // read-only from the start.
        c.ReadOnly = readOnly;
        return await DriverTests.Connect(_app, c);
    }

    /// <summary>Runs a script; every statement must pass, and the last one's rows come back.</summary>
    static async Task<string?[][]> Rows(SessionViewModel s, string sql)
    {
        var results = await s.RunAsync(sql);
        // A result passes when its Error is null or has no Explanation; only the last result's
        // rows are returned, each as an array of nullable strings.
        Assert.All(results, r => Assert.Null(r.Error?.Explanation));
        return results[^1].Rows.Select(x => x.Values.ToArray()).ToArray();
    }

    [Theory, MemberData(nameof(DriverTests.Engines), MemberType = typeof(DriverTests))]
    public async Task Designer_alters_a_table_and_its_keys_read_back(DatabaseKind kind)
    {
        var s = await Connect(kind);
        var d = s.Dialect;
        TableRef parent = new(s.DefaultSchema, "tp_" + _id), child = new(s.DefaultSchema, "tc_" + _id);
        try
        {
            // A new table from the designer, then rows with a quote, a backslash and a NULL.
            await s.ExecuteAtomicAsync(TableDesign.Sql(d, parent, null, [
                    new() { Name = "id", Type = "INTEGER", Nullable = false, PrimaryKey = true }, new() { Name = "name", Type = "VARCHAR(40)" }],
                [], [], [], [], []) + "\n" + DatabaseTools.InsertSql(d, parent, ["id", "name"], [["1", @"O'Brien \ x"], ["2", null]]));
            // The quote and the backslash read back unchanged, and the null value is returned as a
            // C# null rather than as text.
            Assert.Equal([["1", @"O'Brien \ x"], ["2", null]], await Rows(s, $"SELECT id, name FROM {d.Qualified(parent)} ORDER BY id"));
            // SQLite's key names no column: it refers to the parent's primary key.
            await Rows(s, $"CREATE TABLE {d.Qualified(child)} (id INTEGER PRIMARY KEY, parent_id INTEGER, note VARCHAR(20), gone INTEGER, "
                + (kind == DatabaseKind.Sqlite ? $"FOREIGN KEY (parent_id) REFERENCES {parent.Name})" : $"FOREIGN KEY (parent_id) REFERENCES {d.Qualified(parent)} (id))"));
            var keys = await DatabaseToolsDialog.ForeignKeys(s, child);
            Assert.Equal(("parent_id", parent.Name, "id"), keys.Select(k => (k.Column, k.RefTable.Name, k.RefColumn)).Single());

            // As the designer edits it: rename note, drop gone, add a column and an index; on
            // PostgreSQL and MySQL also change a type and nullability and replace the foreign key.
            var original = await s.Connection!.ColumnsAsync(child);
            // Each existing column becomes an editable design row tied back through Original to
            // the column it was read from. A null default becomes "", and PkPosition above zero
            // marks a key column. Leaving "gone" out of the list is what drops it.
            var columns = original.Select(c => new DesignColumn
            {
                Original = c, Name = c.Name, Type = c.Type, Nullable = c.Nullable, Default = c.DefaultValue ?? "", PrimaryKey = c.PkPosition is > 0,
            }).Where(c => c.Name != "gone").ToList();
            // After the filter the order is id, parent_id, note, so index 2 is note.
            columns[2].Name = "remark";
            columns.Add(new() { Name = "added", Type = "INTEGER", Nullable = false, Default = "7" });
            var design = keys.Select(k => new DesignForeignKey { Original = k, Name = k.Name, Column = k.Column, Schema = k.RefTable.Schema ?? "", Table = k.RefTable.Name, RefColumn = k.RefColumn }).ToList();
            // This is a local function, so it builds SQL from whatever columns and design hold at
            // the moment it is called.
            string Sql() => TableDesign.Sql(d, child, child, columns, original,
                [new() { Name = "ix_" + _id, Columns = "remark" }], [], design, keys);
            (columns[2].Type, columns[2].Nullable, columns[2].Default) = ("VARCHAR(80)", false, "");
            // On SQLite the type and nullability change is expected to throw
            // NotSupportedException. The column is then put back to its original type and made
            // nullable, so the rename, drop, add and index can still be applied.
            if (kind == DatabaseKind.Sqlite)
            {
                Assert.Throws<NotSupportedException>(Sql);
                (columns[2].Type, columns[2].Nullable) = (columns[2].Original!.Type, true);
            }
            else design = [new() { Name = "fk_" + _id, Column = "parent_id", Schema = parent.Schema!, Table = parent.Name, RefColumn = "id" }];
            await s.ExecuteAtomicAsync(Sql());

            var after = await s.Connection!.ColumnsAsync(child);
            Assert.Equal(["id", "parent_id", "remark", "added"], after.Select(c => c.Name));
            // Only the server engines should report the new VARCHAR(80) type and NOT NULL.
            Assert.Equal(kind != DatabaseKind.Sqlite, after[2].Type.Contains("80") && !after[2].Nullable);
            Assert.Contains(await s.Connection.IndexesAsync(child), i => i.Name == "ix_" + _id && i.Columns.SequenceEqual(["remark"]));
            // SQLite keeps the key it read back; the others show the replacement key's name.
            Assert.Equal(kind == DatabaseKind.Sqlite ? keys[0].Name : "fk_" + _id, (await DatabaseToolsDialog.ForeignKeys(s, child)).Single().Name);
        }
        finally { await s.RunAsync($"DROP TABLE IF EXISTS {d.Qualified(child)}; DROP TABLE IF EXISTS {d.Qualified(parent)}"); }
    }

    [Fact]
    public void Transfer_maps_each_source_type_and_refuses_binary()
    {
        // REAL maps to DOUBLE PRECISION, and the other four types pass through unchanged.
        Assert.Equal(["INTEGER", "TEXT", "DOUBLE PRECISION", "BOOLEAN", "DATE"],
            new[] { "INTEGER", "TEXT", "REAL", "BOOLEAN", "DATE" }.Select(t => DatabaseTools.TransferType(SqlDialect.Postgres, t)));
        Assert.Throws<NotSupportedException>(() => DatabaseTools.TransferType(SqlDialect.Postgres, "BLOB"));
    }

    [Theory, MemberData(nameof(DriverTests.Engines), MemberType = typeof(DriverTests))]
    public async Task Table_info_truncate_and_drop(DatabaseKind kind)
    {
        var s = await Connect(kind);
        var d = s.Dialect;
        var t = new TableRef(s.DefaultSchema, "tt_" + _id);
        await Rows(s, $"CREATE TABLE {d.Qualified(t)} (id INT); INSERT INTO {d.Qualified(t)} VALUES (1), (2)");
        try
        {
            var info = await TableActionsDialog.InfoAsync(s, t);
            Assert.Contains("Rows: 2", info);
            Assert.Contains("Database: ", info);
            // The bundled SQLite has no dbstat table, so only the server engines give the table's size.
            Assert.Equal(kind != DatabaseKind.Sqlite, info.Contains("Table and indexes: "));
            // A read-only connection is refused before anything is shown or run.
            var readOnly = await Connect(kind, true);
            await Assert.ThrowsAsync<InvalidOperationException>(() => DatabaseToolsDialog.Apply(null!, readOnly, "x", TableActionsDialog.OperationSql(d, t, true, false)));
            // The false, true form empties the table, which the count of 0 then confirms.
            Assert.Null((await s.RunAsync(TableActionsDialog.OperationSql(d, t, false, true), null, true)).Single().Error);
            Assert.Equal([["0"]], await Rows(s, d.CountSql(t)));
            // The true, true form removes the table itself.
            Assert.Null((await s.RunAsync(TableActionsDialog.OperationSql(d, t, true, true), null, true)).Single().Error);
            // The session's schema tree no longer lists the table after the drop.
            Assert.DoesNotContain(s.Schemas.SelectMany(x => x.Tables), x => x.Ref.Name == t.Name);
        }
        finally { await s.RunAsync($"DROP TABLE IF EXISTS {d.Qualified(t)}"); }
    }
}
