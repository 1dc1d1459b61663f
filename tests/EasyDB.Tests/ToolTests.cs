using System.Diagnostics;
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>
/// The database tools through connected sessions on the test servers. The dialogs' static helpers
/// are called as they are; what a dialog does inside a click handler (the designer's columns, the
/// import's and the transfer's script, the backup tools' command lines) is repeated step by step,
/// then run through the session the way the dialog runs it.
/// </summary>
public sealed class ToolTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-tools-").FullName;
    readonly string _id = Guid.NewGuid().ToString("N")[..8];
    readonly AppViewModel _app;
    public ToolTests() => _app = new AppViewModel(LocalStore.Open(Path.Combine(_dir, "store.sqlite")));
    public void Dispose()
    {
        foreach (var s in _app.Sessions) s.Disconnect();
        _app.Store.Dispose();
        Directory.Delete(_dir, true);
    }

    async Task<SessionViewModel> Connect(DatabaseKind kind, string? database = null, bool readOnly = false)
    {
        var c = DriverTests.Config(kind, _dir);
        (c.Database, c.ReadOnly) = (database ?? c.Database, readOnly);
        return await DriverTests.Connect(_app, c);
    }

    /// <summary>Runs a script; every statement must pass, and the last one's rows come back.</summary>
    static async Task<string?[][]> Rows(SessionViewModel s, string sql)
    {
        var results = await s.RunAsync(sql);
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
            Assert.Equal([["1", @"O'Brien \ x"], ["2", null]], await Rows(s, $"SELECT id, name FROM {d.Qualified(parent)} ORDER BY id"));
            // SQLite's key names no column: it refers to the parent's primary key.
            await Rows(s, $"CREATE TABLE {d.Qualified(child)} (id INTEGER PRIMARY KEY, parent_id INTEGER, note VARCHAR(20), gone INTEGER, "
                + (kind == DatabaseKind.Sqlite ? $"FOREIGN KEY (parent_id) REFERENCES {parent.Name})" : $"FOREIGN KEY (parent_id) REFERENCES {d.Qualified(parent)} (id))"));
            var keys = await DatabaseToolsDialog.ForeignKeys(s, child);
            Assert.Equal(("parent_id", parent.Name, "id"), keys.Select(k => (k.Column, k.RefTable.Name, k.RefColumn)).Single());

            // As the designer edits it: rename note, drop gone, add a column and an index; on
            // PostgreSQL and MySQL also change a type and nullability and replace the foreign key.
            var original = await s.Connection!.ColumnsAsync(child);
            var columns = original.Select(c => new DesignColumn
            {
                Original = c, Name = c.Name, Type = c.Type, Nullable = c.Nullable, Default = c.DefaultValue ?? "", PrimaryKey = c.PkPosition is > 0,
            }).Where(c => c.Name != "gone").ToList();
            columns[2].Name = "remark";
            columns.Add(new() { Name = "added", Type = "INTEGER", Nullable = false, Default = "7" });
            var design = keys.Select(k => new DesignForeignKey { Original = k, Name = k.Name, Column = k.Column, Schema = k.RefTable.Schema ?? "", Table = k.RefTable.Name, RefColumn = k.RefColumn }).ToList();
            string Sql() => TableDesign.Sql(d, child, child, columns, original,
                [new() { Name = "ix_" + _id, Columns = "remark" }], [], design, keys);
            (columns[2].Type, columns[2].Nullable, columns[2].Default) = ("VARCHAR(80)", false, "");
            if (kind == DatabaseKind.Sqlite)
            {
                Assert.Throws<NotSupportedException>(Sql);
                (columns[2].Type, columns[2].Nullable) = (columns[2].Original!.Type, true);
            }
            else design = [new() { Name = "fk_" + _id, Column = "parent_id", Schema = parent.Schema!, Table = parent.Name, RefColumn = "id" }];
            await s.ExecuteAtomicAsync(Sql());

            var after = await s.Connection!.ColumnsAsync(child);
            Assert.Equal(["id", "parent_id", "remark", "added"], after.Select(c => c.Name));
            Assert.Equal(kind != DatabaseKind.Sqlite, after[2].Type.Contains("80") && !after[2].Nullable);
            Assert.Contains(await s.Connection.IndexesAsync(child), i => i.Name == "ix_" + _id && i.Columns.SequenceEqual(["remark"]));
            Assert.Equal(kind == DatabaseKind.Sqlite ? keys[0].Name : "fk_" + _id, (await DatabaseToolsDialog.ForeignKeys(s, child)).Single().Name);
        }
        finally { await s.RunAsync($"DROP TABLE IF EXISTS {d.Qualified(child)}; DROP TABLE IF EXISTS {d.Qualified(parent)}"); }
    }

    [Fact]
    public async Task Csv_with_quotes_and_an_empty_field_imports_into_a_new_table()
    {
        var s = await Connect(DatabaseKind.Postgres);
        var d = s.Dialect;
        var text = "\uFEFFname,price,ok,day,at,note\r\n\"Smith, \"\"J\"\"\",2.5,true,2024-01-31,2024-01-31 10:00:00,\r\nLee,3,FALSE,2024-02-01,2024-02-01 11:30:00,x\r\n";
        var rows = Csv.Parse(text.TrimStart('\uFEFF'), ',');
        var data = rows.Skip(1).ToList();
        var types = rows[0].Select((_, i) => DatabaseTools.InferType(d, data.Select(r => r[i]))).ToList();
        Assert.Equal(["TEXT", "NUMERIC", "BOOLEAN", "DATE", "TIMESTAMP", "TEXT"], types);
        // As the import builds it: an id primary key first, then the mapped columns; empty is NULL.
        var table = new TableRef("public", "imp_" + _id);
        var columns = rows[0].Select((h, i) => new DesignColumn { Name = h, Type = types[i] }).Prepend(
            new() { Name = "id", Type = "BIGSERIAL", PrimaryKey = true, Nullable = false }).ToList();
        try
        {
            await s.ExecuteAtomicAsync(TableDesign.Sql(d, table, null, columns, [], [], [], [], []) + "\n"
                + DatabaseTools.InsertSql(d, table, rows[0], data.Select(r => r.Select(v => v.Length == 0 ? null : v).ToArray())));
            Assert.Equal([["1", "Smith, \"J\"", "2.5", "true", "2024-01-31", null], ["2", "Lee", "3", "false", "2024-02-01", "x"]],
                await Rows(s, $"SELECT id, name, price, ok, day, note FROM {d.Qualified(table)} ORDER BY id"));
        }
        finally { await s.RunAsync($"DROP TABLE IF EXISTS {d.Qualified(table)}"); }
    }

    [Fact]
    public async Task Transfer_copies_a_sqlite_table_to_postgres()
    {
        var source = await Connect(DatabaseKind.Sqlite);
        var target = await Connect(DatabaseKind.Postgres);
        var table = new TableRef("main", "src");
        var copy = new TableRef("public", "tx_" + _id);
        await Rows(source, "CREATE TABLE src (id INTEGER PRIMARY KEY, name TEXT, price REAL, flag BOOLEAN, born DATE);"
            + "INSERT INTO src VALUES (2, 'b''s', NULL, 0, '2001-02-03'), (1, 'a', 1.5, 1, NULL)");
        Assert.Throws<NotSupportedException>(() => DatabaseTools.TransferType(SqlDialect.Postgres, "BLOB"));
        // As the transfer reads it: pages ordered by the primary key, booleans normalised.
        var metadata = await source.Connection!.ColumnsAsync(table);
        var names = metadata.Select(c => c.Name).ToArray();
        var page = (await source.RunAsync(Dialect.PageSql(source.Dialect, table, names,
            orderBy: [("id", true)], limit: 5000, offset: 0))).Single();
        var rows = page.Rows.Select(r => metadata.Select((c, i) => c.Type.Contains("bool", StringComparison.OrdinalIgnoreCase)
            && r.Values[i] is { } v ? v is "1" or "t" or "true" ? "true" : "false" : r.Values[i]).ToArray()).ToList();
        var create = TableDesign.Sql(target.Dialect, copy, null, metadata.Select(c => new DesignColumn
        {
            Name = c.Name, Type = DatabaseTools.TransferType(target.Dialect, c.Type), Nullable = true,
        }).ToList(), [], [], [], [], []);
        Assert.Contains("\"price\" DOUBLE PRECISION", create);
        try
        {
            await target.ExecuteAtomicAsync(create + "\n" + DatabaseTools.InsertSql(target.Dialect, copy, names, rows));
            Assert.Equal([["1", "a", "1.5", "true", null], ["2", "b's", null, "false", "2001-02-03"]],
                await Rows(target, $"SELECT * FROM {target.Dialect.Qualified(copy)} ORDER BY id"));
        }
        finally { await target.RunAsync($"DROP TABLE IF EXISTS {target.Dialect.Qualified(copy)}"); }
    }

    /// <summary>The backup dialog's command line for a server engine, with its environment.</summary>
    static ProcessStartInfo Command(SessionViewModel s, bool restore, string path)
    {
        var pg = s.Dialect == SqlDialect.Postgres;
        var info = new ProcessStartInfo(pg ? DatabaseToolsDialog.FindDatabaseTool(restore ? "pg_restore" : "pg_dump")!
            : restore ? DatabaseToolsDialog.FindDatabaseTool("mariadb", "mysql")! : DatabaseToolsDialog.FindDatabaseTool("mariadb-dump", "mysqldump")!)
        { RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = !pg && restore };
        var password = s.App.Secrets.Get(SecretAccount.DbPassword(s.Id)) ?? "";
        var database = s.SelectedDatabase ?? s.Config.Database;
        string[] args = pg
            ? ["-h", s.ToolHost, "-p", s.ToolPort.ToString(), "-U", s.Config.User, "-d", database,
                .. restore ? new[] { "--no-owner", "--exit-on-error", "--single-transaction", "--clean", "--if-exists", path } : ["--format=custom", "--file=" + path]]
            : ["-h", s.ToolHost, "-P", s.ToolPort.ToString(), "-u", s.Config.User, .. restore ? new string[0] : ["--single-transaction", "--routines", "--triggers"], database];
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment[pg ? "PGPASSWORD" : "MYSQL_PWD"] = password;
        if (pg) info.Environment["PGSSLMODE"] = "prefer";
        return info;
    }

    static async Task RunTool(ProcessStartInfo info, string path)
    {
        using var p = Process.Start(info)!;
        var error = p.StandardError.ReadToEndAsync();
        if (info.RedirectStandardInput)
        {
            await using (var input = File.OpenRead(path)) await input.CopyToAsync(p.StandardInput.BaseStream);
            p.StandardInput.Close();
        }
        if (Path.GetFileName(info.FileName).EndsWith("dump") && !info.ArgumentList.Any(a => a.StartsWith("--file")))
            await using (var output = File.Create(path)) await p.StandardOutput.BaseStream.CopyToAsync(output);
        await p.WaitForExitAsync();
        Assert.True(p.ExitCode == 0, await error);
    }

    [Theory, MemberData(nameof(DriverTests.Engines), MemberType = typeof(DriverTests))]
    public async Task Backup_then_restore_round_trips_a_database(DatabaseKind kind)
    {
        var name = "easydb_bk_" + _id;
        var admin = kind == DatabaseKind.Sqlite ? null : await Connect(kind);
        if (admin is not null) await Rows(admin, $"CREATE DATABASE {name}");
        try
        {
            var s = await Connect(kind, name);
            await Rows(s, "CREATE TABLE kept (id INT PRIMARY KEY, v VARCHAR(9)); INSERT INTO kept VALUES (1, 'a'), (2, 'b')");
            var path = Path.Combine(_dir, name + (kind == DatabaseKind.Sqlite ? ".sqlite" : ".dump"));
            if (kind == DatabaseKind.Sqlite)
            {
                // VACUUM INTO, then the restored copy checked read-only and opened as a new connection.
                await Rows(s, "VACUUM INTO " + s.Dialect.QuoteLiteral(path));
                var probe = ConnectionConfig.Create(DatabaseKind.Sqlite, "probe");
                (probe.FilePath, probe.ReadOnly) = (path, true);
                await using (var check = await SqliteDbConnection.OpenAsync(probe, default))
                    Assert.Equal("ok", (await check.ExecuteAsync("PRAGMA quick_check")).Single().Rows[0].Values[0]);
                var config = ConnectionConfig.Create(DatabaseKind.Sqlite, name + " (restored)");
                config.FilePath = path;
                s = new SessionViewModel(config, _app);
                _app.Sessions.Add(s);
                await s.ConnectAsync();
            }
            else
            {
                await RunTool(Command(s, false, path), path);
                await Rows(s, "DELETE FROM kept WHERE id = 1");
                await s.ExecuteExclusiveAsync(() => RunTool(Command(s, true, path), path));
            }
            Assert.Equal([["1", "a"], ["2", "b"]], await Rows(s, "SELECT id, v FROM kept ORDER BY id"));
            if (admin is not null) s.Disconnect();
        }
        finally
        {
            if (admin is not null) await Rows(admin, $"DROP DATABASE IF EXISTS {name}" + (kind == DatabaseKind.Postgres ? " WITH (FORCE)" : ""));
        }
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
            var readOnly = await Connect(kind, null, true);
            await Assert.ThrowsAsync<InvalidOperationException>(() => DatabaseToolsDialog.Apply(null!, readOnly, "x", TableActionsDialog.OperationSql(d, t, true, false)));
            Assert.Null((await s.RunAsync(TableActionsDialog.OperationSql(d, t, false, true), null, true)).Single().Error);
            Assert.Equal([["0"]], await Rows(s, d.CountSql(t)));
            Assert.Null((await s.RunAsync(TableActionsDialog.OperationSql(d, t, true, true), null, true)).Single().Error);
            Assert.DoesNotContain(s.Schemas.SelectMany(x => x.Tables), x => x.Ref.Name == t.Name);
        }
        finally { await s.RunAsync($"DROP TABLE IF EXISTS {d.Qualified(t)}"); }
    }
}
