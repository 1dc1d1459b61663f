/*
 * Builds a dialog from the tab's columns: group-by check boxes, a summary function and a summary
 * column, and a read-only SQL preview. Every change calls Refresh, which rebuilds the SQL through
 * GroupQuery.Sql with the tab's WHERE clause and dialect, and enables Open only when that SQL is
 * not null. On Open, the SQL is built again and run in a new query tab of the same session.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

/// <summary>
/// Group &amp; summarize: one row per distinct combination of the chosen columns, with a count,
/// sum, average, minimum or maximum, over the rows the tab's filters let through. The query opens
/// and runs in a new query tab.
/// </summary>
public static class GroupQueryDialog
{
    private static WrapPanel GroupPanel(IEnumerable<CheckBox> boxes)
    {
        var panel = new WrapPanel();
        panel.Children.AddRange(boxes);
        return panel;
    }

    public static async Task ShowAsync(Window owner, TabViewModel tab)
    {
        // Only tabs bound to a table can be grouped; any other tab returns without showing a
        // dialog.
        if (tab.TableRef is not { } table) return;
        var names = tab.ColumnsInfo.Select(c => c.Name).ToList();
        var groups = names.Select(n => new CheckBox { Content = n }).ToList();
        var function = new ComboBox { ItemsSource = Enum.GetValues<SummaryFunction>(), SelectedIndex = 0, MinWidth = 140 };
        // With no columns, nothing is selected, so a null column is passed on.
        var column = new ComboBox { ItemsSource = names, SelectedIndex = names.Count > 0 ? 0 : -1, MinWidth = 180 };
        var preview = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, Height = 120, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Code,Consolas,Menlo,monospace"),
        };
        var dialog = new FAContentDialog
        {
            Title = "Group & summarize " + table.DisplayName,
            PrimaryButtonText = "Open in New Tab",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 8, MinWidth = 420,
                Children =
                {
                    new TextBlock { Text = "Group by" },
                    new ScrollViewer { MaxHeight = 180, Content = GroupPanel(groups) },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { new TextBlock { Text = "Summary", VerticalAlignment = VerticalAlignment.Center }, function, column },
                    },
                    preview,
                },
            },
        };
        // With nothing selected, the function falls back to Count. The group list is the checked
        // captions, in column order.
        string? Sql() => GroupQuery.Sql(table, names, groups.Where(g => g.IsChecked == true).Select(g => (string)g.Content!).ToList(),
            function.SelectedItem is SummaryFunction f ? f : SummaryFunction.Count, column.SelectedItem as string, tab.WhereClause, tab.Session.Dialect);
        void Refresh()
        {
            var sql = Sql();
            // Count needs no column, so the box is disabled, but its selection is still passed on.
            column.IsEnabled = function.SelectedItem is not SummaryFunction.Count;
            preview.Text = sql ?? "Choose at least one column to group by.";
            dialog.IsPrimaryButtonEnabled = sql is not null;
        }
        foreach (var g in groups) g.IsCheckedChanged += (_, _) => Refresh();
        function.SelectionChanged += (_, _) => Refresh();
        column.SelectionChanged += (_, _) => Refresh();
        // This first call fills the preview and sets the button state before the dialog opens.
        Refresh();
        // The SQL is built again from the final choices; Cancel or a null query leaves without
        // opening a tab.
        if (await dialog.ShowAsync(owner) != FAContentDialogResult.Primary || Sql() is not { } query) return;
        var grouped = tab.Session.NewQueryTab(query, "Grouped " + table.Name);
        await grouped.RunScriptAsync();
    }
}
