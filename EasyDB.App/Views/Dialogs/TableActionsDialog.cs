/*
 * Offers two table-level actions. One empties or drops a table or collection behind a confirmation
 * dialog, and the other shows a read-only summary of row count and storage size. ChangeAsync
 * builds the statement with OperationSql, shows it in a preview and runs exactly the preview text
 * through the session. InfoAsync issues one count query and two size queries, each in its own try
 * block, so one failure does not hide the others. ShowInfoAsync displays that text, loading it
 * when the dialog opens and again on Refresh.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using System.Linq;
using System.Threading.Tasks;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;
public static class TableActionsDialog
{
    /// <summary>
    /// Builds the statement shown in the preview and run as is. CASCADE is added only for
    /// PostgreSQL; SQLite empties a table with DELETE because it has no TRUNCATE. MongoDB empties a
    /// collection with deleteMany and removes it with the drop command in its own database; the
    /// bare drop key is the keyword on which RunAsync refreshes the tree.
    /// </summary>
    public static string OperationSql(SqlDialect dialect, TableRef table, bool drop, bool cascade) => dialect == SqlDialect.Mongo
        ? drop
            ? $"db{(table.Schema is null ? "" : $".getSiblingDB({Dialect.JsonString(table.Schema)})")}.runCommand({{drop: {Dialect.JsonString(table.Name)}}});"
            : $"{Dialect.MongoCollection(dialect, table)}.deleteMany({{}});"
        : drop
        ? $"DROP {(table.IsView ? "VIEW" : "TABLE")} {Dialect.Qualified(dialect, table)}{(cascade && dialect == SqlDialect.Postgres ? " CASCADE" : "")};"
        : dialect == SqlDialect.Sqlite
        ? $"DELETE FROM {Dialect.Qualified(dialect, table)};"
        : $"TRUNCATE TABLE {Dialect.Qualified(dialect, table)}{(cascade && dialect == SqlDialect.Postgres ? " CASCADE" : "")};";

    public static async Task ChangeAsync(Window owner, SessionViewModel session, TableRef table, bool drop)
    {
        // Read-only configurations and disconnected sessions return without showing anything.
        if (session.Config.ReadOnly || !session.IsConnected) return;
        // Any open tab of this table with unapplied edits blocks the action until those edits are
        // applied or discarded.
        if (session.Tabs.Any(t => t.TableRef == table && t.HasPending))
        {
            await new FAContentDialog { Title = "Pending changes", Content = "Apply or discard this table’s edits first.", CloseButtonText = "Close" }.ShowAsync(owner); return;
        }
        // Shown only for PostgreSQL. On other dialects it stays unchecked, and OperationSql
        // ignores the flag there anyway.
        var cascade = new CheckBox { Content = drop ? "CASCADE — also drop dependent objects" : "CASCADE — also empty referencing tables", IsChecked = false, IsVisible = session.Dialect == SqlDialect.Postgres };
        var preview = new TextBox { IsReadOnly = true, AcceptsReturn = true, MinHeight = 90, MaxHeight = 180, FontFamily = new Avalonia.Media.FontFamily("Cascadia Code,Consolas,monospace") };
        void Update() => preview.Text = OperationSql(session.Dialect, table, drop, cascade.IsChecked == true);
        cascade.IsCheckedChanged += (_, _) => Update();
        Update();
        var error = new FAInfoBar { Severity = FluentAvalonia.UI.Controls.FAInfoBarSeverity.Error, IsOpen = false, IsClosable = false };
        // Close is the default button, so the default response cancels instead of running the
        // statement.
        var dialog = new FAContentDialog
        {
            Title = (drop ? "Drop" : "Truncate") + " " + table.DisplayName + "?",
            Content = new StackPanel { Spacing = 12, Children = {
                new TextBlock { Text = "This removes data and is not recorded in row undo history. Review the SQL before continuing.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                cascade, preview, error } },
            PrimaryButtonText = drop ? "Drop" : "Truncate", CloseButtonText = "Cancel", DefaultButton = FAContentDialogButton.Close
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral keeps the dialog waiting while the statement runs. Setting e.Cancel
            // keeps it open so a failure can be shown in the info bar.
            var deferral = e.GetDeferral();
            try
            {
                // Runs exactly the text in the preview. The first result carrying an error decides
                // failure, and its Explanation becomes the info bar message.
                var failed = (await session.RunAsync(preview.Text!, null, true)).FirstOrDefault(r => r.Error is not null)?.Error;
                e.Cancel = failed is not null;
                error.Message = failed?.Explanation; error.IsOpen = e.Cancel;
                // After a successful drop, every tab of the dropped table is unpinned and then
                // closed. The matches are copied to a list first so that closing tabs does not
                // alter the sequence being walked.
                if (!e.Cancel && drop) foreach (var t in session.Tabs.Where(t => t.TableRef == table).ToList()) { t.IsPinned = false; session.CloseTab(t); }
                // deleteMany carries no keyword on which RunAsync reloads the pages, so a MongoDB
                // collection's open tabs are reloaded here.
                if (!e.Cancel && !drop && session.Dialect == SqlDialect.Mongo) await session.RefreshTablePagesAsync();
            }
            catch (System.Exception ex) { e.Cancel = true; error.Message = ex.Message; error.IsOpen = true; }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync(owner);
    }

    public static async Task<string> InfoAsync(SessionViewModel session, TableRef table)
    {
        // Runs one query and returns the first column of its first row as text, or null when there
        // is no result or no row. A failed result is rethrown as DatabaseException so the caller's
        // catch adds its message.
        async Task<string?> Scalar(string sql)
        {
            var r = (await session.RunAsync(sql, null, false)).FirstOrDefault(); if (r?.Error is not null) throw new DatabaseException(r.Error);
            return r?.Rows.FirstOrDefault()?.Values.FirstOrDefault();
        }
        var lines = new System.Collections.Generic.List<string> { table.DisplayName };
        // A null count is shown as Unavailable. A failed count adds its message and does not stop
        // the size queries.
        try { lines.Add("Rows: " + (await Scalar(Dialect.CountSql(session.Dialect, table, null)) ?? "Unavailable")); } catch (System.Exception ex) { lines.Add("Rows unavailable: " + ex.Message); }
        var dialect = session.Dialect;
        var nameLiteral = Dialect.QuoteLiteral(dialect, table.Name);
        // Without a schema, the connection's configured database name is used as the table_schema
        // for the information_schema query below.
        var schemaLiteral = Dialect.QuoteLiteral(dialect, table.Schema ?? session.Config.Database);
        // PostgreSQL casts the quoted qualified name to regclass and reports total relation size
        // including indexes. SQLite sums page sizes from dbstat for the table and every object
        // whose tbl_name is the table, which takes in its indexes. Other dialects add data_length
        // and index_length from information_schema.
        var objectSql = dialect == SqlDialect.Postgres
            ? "SELECT pg_total_relation_size(" + Dialect.QuoteLiteral(dialect, Dialect.Qualified(dialect, table)) + "::regclass)"
            : dialect == SqlDialect.Sqlite
            ? $"SELECT sum(pgsize) FROM dbstat WHERE name = {nameLiteral} OR name IN (SELECT name FROM sqlite_schema WHERE tbl_name = {nameLiteral})"
            : "SELECT data_length + index_length FROM information_schema.tables WHERE table_schema = " + schemaLiteral + " AND table_name = " + nameLiteral;
        var databaseSql = dialect switch
        {
            SqlDialect.Postgres => "SELECT pg_database_size(current_database())",
            SqlDialect.Sqlite => "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()",
            _ => "SELECT SUM(data_length + index_length) FROM information_schema.tables WHERE table_schema = DATABASE()",
        };
        // Each size must parse as a whole number of bytes; a null or non-integer result prints
        // unavailable. 1048576 is 1024 times 1024, so 5242880 bytes reads as 5,242,880 bytes (5.00
        // MB) under an en-US culture.
        foreach (var (label, sql) in new[] { ("Table and indexes", objectSql), ("Database", databaseSql) })
            try { if (long.TryParse(await Scalar(sql), out var bytes)) lines.Add($"{label}: {bytes:N0} bytes ({bytes / 1048576.0:N2} MB)"); else lines.Add(label + ": unavailable"); }
            catch (System.Exception ex) { lines.Add(label + " size unavailable: " + ex.Message); }
        // The lines are separated by blank lines.
        return string.Join("\n\n", lines);
    }

    public static async Task ShowInfoAsync(Window owner, SessionViewModel session, TableRef table)
    {
        var text = new SelectableTextBlock { Text = "Loading table information…", TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 560 };
        var dialog = new FAContentDialog { Title = "Table Info", Content = text, PrimaryButtonText = "Refresh", CloseButtonText = "Close" };
        // Errors from InfoAsync replace the text with their message instead of escaping the event
        // handler.
        async Task Load() { try { text.Text = await InfoAsync(session, table); } catch (System.Exception ex) { text.Text = ex.Message; } }
        dialog.Opened += async (_, _) => await Load();
        // Refresh sets e.Cancel so the dialog stays open, and holds a deferral until the reload
        // ends.
        dialog.PrimaryButtonClick += async (_, e) => { var d = e.GetDeferral(); e.Cancel = true; try { await Load(); } finally { d.Complete(); } };
        await dialog.ShowAsync(owner);
    }
}
