/*
 * Builds two export dialogs for query results. ShowAsync formats a result already in memory and
 * previews its first 20 rows, refreshing whenever the format or header choice changes. It can copy
 * the full text to the clipboard or write it to a file the user picks. ShowTableAsync streams a
 * table tab to disk, either the page on screen or every row matching the tab's filter and sort,
 * read in pages of 5,000. It writes to a temporary file that replaces the destination only after a
 * complete write. Both dialogs map each ExportFormat to a file extension through the shared
 * Extensions table.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using EasyDB.Core.Model;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

public static class ExportDialog
{
    /// <summary>
    /// Exports a result already in memory. The table and dialect are passed to the formatter,
    /// for formats such as SQL that need them.
    /// </summary>
    public static async Task ShowAsync(Window? owner, QueryResult result, TableRef? table, SqlDialect dialect)
    {
        ListBox format = new() { Classes = { "segments" }, SelectionMode = SelectionMode.Single, HorizontalAlignment = HorizontalAlignment.Left,
            ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal }) };
        // Each enum value becomes one segment, with the value kept in Tag so that Selected can
        // read it back.
        foreach (var item in Enum.GetValues<ExportFormat>())
            format.Items.Add(new ListBoxItem { Content = Exporters.Title(item), Tag = item });
        format.SelectedIndex = 0;
        CheckBox header = new() { Content = "Include header", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        TextBox preview = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, Height = 300, FontSize = 12,
            FontFamily = new FontFamily("Cascadia Code,Consolas,Menlo,monospace") };
        // If no item is selected, the format falls back to Csv.
        ExportFormat Selected() => format.SelectedItem is ListBoxItem { Tag: ExportFormat selected } ? selected : ExportFormat.Csv;
        // Copy and save use the full row set, while the preview formats at most 20 rows.
        string Content() => Exporters.Text(Selected(), result.Columns, result.Rows, table, dialect, header.IsChecked == true);
        void RefreshPreview()
        {
            var rows = result.Rows.Take(20).ToList();
            // With 125 rows, for example, the preview shows 20 formatted rows followed by the line
            // "… 105 more rows".
            preview.Text = Exporters.Text(Selected(), result.Columns, rows, table, dialect, header.IsChecked == true) + (result.Rows.Count > 20 ? $"\n… {result.Rows.Count - 20} more rows" : "");
        }
        format.SelectionChanged += (_, _) => RefreshPreview();
        header.IsCheckedChanged += (_, _) => RefreshPreview();
        // This first call fills the preview before any change event fires.
        RefreshPreview();
        Button copy = new() { Content = "Copy" }, save = new() { Content = "Save…", Classes = { "accent" } };
        TextBlock status = new() { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        TextBlock summary = new()
        {
            Text = $"{result.Rows.Count} row{(result.Rows.Count == 1 ? "" : "s")} · {result.Columns.Count} column{(result.Columns.Count == 1 ? "" : "s")}",
            Opacity = 0.6, FontSize = 12, VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel top = new() { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(header, Dock.Right);
        top.Children.Add(header);
        top.Children.Add(format);
        DockPanel footer = new() { Margin = new Thickness(0, 8, 0, 0) };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { status, copy, save } };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(summary);
        var content = new StackPanel { MinWidth = 640, Children = { top, preview, footer } };
        // Copying only happens when the owner window offers a clipboard, and does nothing
        // otherwise.
        copy.Click += async (_, _) => { if (owner?.Clipboard is { } clipboard) { await clipboard.SetTextAsync(Content()); status.Text = $"Copied {result.Rows.Count} rows"; } };
        save.Click += async (_, _) =>
        {
            // Saving needs an owner window for its storage provider.
            if (owner is null) return;
            var extension = Extensions[Selected()];
            // Without a table, the suggested name falls back to "result", such as "result.csv".
            var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = $"{table?.Name ?? "result"}.{extension}", DefaultExtension = extension });
            if (file is null) return;
            try
            {
                // Any failure while opening or writing is reported in the status text rather than
                // thrown.
                await using var stream = await file.OpenWriteAsync();
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(Content());
                status.Text = $"Saved {file.Name}";
            }
            catch (Exception e) { status.Text = DatabaseToolsDialog.Error(e); }
        };
        var dialog = new FAContentDialog { Title = "Export", Content = content, CloseButtonText = "Close" };
        if (owner is not null)
            await dialog.ShowAsync(owner);
        else
            await dialog.ShowAsync();
    }

    public static async Task ShowTableAsync(Window owner, EasyDB.App.ViewModels.TabViewModel tab)
    {
        // Exporting needs a tab bound to a table; for any other tab the method returns without
        // showing a window.
        if (tab.TableRef is not { } table) return;
        var panel = DatabaseToolsDialog.Form();
        var window = DatabaseToolsDialog.ToolWindow(owner, "Export " + table.DisplayName, panel, 620, 440);
        ComboBox scope = new() { ItemsSource = new[] { "All rows matching filters and sort", "Current page" }, SelectedIndex = 0 };
        var formats = Enum.GetValues<ExportFormat>();
        ComboBox format = new() { ItemsSource = formats.Select(Exporters.Title).ToList(), SelectedIndex = 0 };
        CheckBox header = new() { Content = "Include header", IsChecked = true };
        var status = DatabaseToolsDialog.Label("All-row export reads pages of 5,000 rows. Concurrent database writes may affect the export.");
        var save = new Button { Content = "Export…", Classes = { "accent" } };
        var cancel = new Button { Content = "Close" };
        CancellationTokenSource? cancellation = null;
        panel.Children.Add(DatabaseToolsDialog.Field("Rows", scope));
        panel.Children.Add(DatabaseToolsDialog.Field("Format", format));
        panel.Children.Add(header);
        panel.Children.Add(status);
        panel.Children.Add(DatabaseToolsDialog.Row(save, cancel));
        // The cancellation source is non-null exactly while an export runs, so this one button
        // either closes the window or cancels the export.
        cancel.Click += (_, _) => { if (cancellation is null) window.Close(); else cancellation.Cancel(); };
        // Closing the window during an export is blocked and becomes a cancellation; once the
        // finally block clears the source, the window can close.
        window.Closing += (_, eventArgs) => { if (cancellation is not null) { eventArgs.Cancel = true; cancellation.Cancel(); } };
        save.Click += async (_, _) =>
        {
            string? temporary = null;
            try
            {
                // The combo items were built from the same array in the same order, so the
                // selected index maps straight back to a format.
                var selectedFormat = formats[format.SelectedIndex];
                var destination = await DatabaseToolsDialog.PickPath(window, true, $"{table.Name}.{Extensions[selectedFormat]}");
                if (destination is null) return;
                // Writing goes to a unique ".partial" sibling file, so a failed or cancelled
                // export leaves any existing destination untouched.
                temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
                // The filter, sort and columns are captured before the loop, so every page uses
                // the same query.
                var where = tab.WhereClause;
                var sort = tab.State.Sort.Select(item => (item.Column, item.Ascending)).ToArray();
                var columns = tab.ColumnsInfo.Select(column => column.Name).ToArray();
                bool all = scope.SelectedIndex == 0;
                bool includeHeader = header.IsChecked == true;
                cancellation = new CancellationTokenSource();
                save.IsEnabled = false;
                cancel.Content = "Cancel export";
                // The output is UTF-8 without a byte order mark.
                await using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(false)))
                {
                    int exported = 0;
                    bool first = true;
                    // JSON pages are merged into one array: this line writes the opening bracket,
                    // each page adds its items separated by commas, and the closing bracket is
                    // written after the loop.
                    if (selectedFormat is ExportFormat.Json) await writer.WriteAsync("[\n");
                    for (int page = 0; ; page++)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        QueryResult result;
                        if (all)
                        {
                            var pageResult = await tab.Session.RunAsync(Dialect.PageSql(tab.Session.Dialect, table, columns,
                                null, where, sort, 5_000, checked(page * 5_000)), ct: cancellation.Token);
                            result = pageResult.FirstOrDefault() ?? throw new InvalidOperationException("The database returned no result.");
                        }
                        else
                        {
                            // In the current-page scope the visible result is exported once, and
                            // the loop ends after a single pass.
                            result = tab.VisibleResult ?? throw new InvalidOperationException("Load a page before exporting it.");
                        }
                        if (result.Error is { } error) throw new DatabaseException(error);
                        // Only the first chunk may carry a header.
                        string text = Exporters.Text(selectedFormat, result.Columns, result.Rows, table, tab.Session.Dialect, first && includeHeader);
                        if (selectedFormat is ExportFormat.Json)
                        {
                            // Removing the first and last characters leaves only the page's items;
                            // an empty page is skipped and does not reset first.
                            string items = text[1..^1];
                            if (items.Length > 0)
                            {
                                if (!first) await writer.WriteAsync(",\n");
                                await writer.WriteAsync(items);
                                first = false;
                            }
                        }
                        else
                        {
                            // The first two lines of later Markdown pages are dropped, so their
                            // rows continue the first page's table instead of starting a new one.
                            if (selectedFormat is ExportFormat.Markdown && !first)
                                text = string.Join("\n", text.Split('\n').Skip(2));
                            await writer.WriteAsync(text);
                            first = false;
                        }
                        exported += result.Rows.Count;
                        status.Text = $"Exported {exported:N0} rows…";
                        // A page shorter than 5,000 rows is the last; when the row count is an
                        // exact multiple of 5,000, one extra query returns no rows.
                        if (!all || result.Rows.Count < 5_000) break;
                    }
                    if (selectedFormat is ExportFormat.Json) await writer.WriteAsync("\n]\n");
                    // Checking the token after the flush means a cancellation during the final
                    // write still discards the file.
                    await writer.FlushAsync(cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    status.Text = $"Exported {exported:N0} rows to {Path.GetFileName(destination)}.";
                }
                // The move runs only after the writer is disposed, and it overwrites the
                // destination; clearing temporary stops the finally block from deleting the
                // finished file.
                File.Move(temporary, destination, true);
                temporary = null;
            }
            catch (OperationCanceledException) { status.Text = "Export cancelled. The destination file was preserved."; }
            catch (Exception e) { status.Text = DatabaseToolsDialog.Error(e); }
            finally
            {
                // On error or cancellation the partial file is removed.
                if (temporary is not null) File.Delete(temporary);
                cancellation?.Dispose(); cancellation = null;
                // The buttons are restored so another export can start.
                save.IsEnabled = true; cancel.Content = "Close";
            }
        };
        await window.ShowDialog(owner);
    }

    /// <summary>
    /// Every format needs an entry here, because both dialogs index this table directly and a
    /// missing key would throw.
    /// </summary>
    private static readonly Dictionary<ExportFormat, string> Extensions = new()
    {
        [ExportFormat.Csv] = "csv", [ExportFormat.Tsv] = "tsv", [ExportFormat.Json] = "json", [ExportFormat.Markdown] = "md", [ExportFormat.Insert] = "sql",
    };
}
