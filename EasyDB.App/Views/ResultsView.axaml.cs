/*
 * Shows a query result as one pane per result: the selector builds and caches a ResultPane for
 * each QueryResult. The pane stacks a summary bar over either an error bar or a read-only grid.
 * For row sets, the bar also gets Export and Copy buttons. The pane looks up its tab on each use
 * by walking up to the enclosing ResultsView and reading its DataContext, so the buttons and grid
 * selection only act while the pane sits inside that view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using EasyDB.App.Controls;
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;
using EasyDB.Core.Model;

namespace EasyDB.App.Views;

public partial class ResultsView : UserControl
{
    public ResultsView() => InitializeComponent();
}

/// <summary>Builds the content pane for a tab's query result.</summary>
public sealed class ResultPaneSelector : IDataTemplate
{
    // One pane per result, kept for its whole lifetime, so switching tabs does not rebuild
    // the grid. A weak table keeps a closed pane's result from being held for the rest of the session.
    private readonly ConditionalWeakTable<QueryResult, Control> _panes = new();

    /// <summary>
    /// Build below returns null for anything this rejects.
    /// </summary>
    public bool Match(object? data) => data is QueryResult;

    /// <summary>
    /// GetValue runs the factory only the first time a result is seen; later calls return that same
    /// pane.
    /// </summary>
    public Control? Build(object? data) => data is QueryResult result
        ? _panes.GetValue(result, x => new ResultPane(x))
        : null;
}

public sealed class ResultPane : UserControl
{
    private readonly QueryResult _result;

    // The tab this pane belongs to, taken from the enclosing results view.
    private TabViewModel? Tab => this.FindAncestorOfType<ResultsView>()?.DataContext as TabViewModel;

    public ResultPane(QueryResult result)
    {
        _result = result;

        var dock = new DockPanel();

        var meta = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        meta.Children.Add(new TextBlock { Text = result.Summary, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Opacity = 0.75 });
        // One notice reads "1 notice" and three read "3 notices"; with zero notices no text is
        // added.
        if (result.Notices.Count > 0)
            meta.Children.Add(new TextBlock
            {
                Text = $"{result.Notices.Count} notice{(result.Notices.Count == 1 ? "" : "s")}",
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Opacity = 0.6,
                FontSize = 11
            });
        // Export and Copy are only offered when the result carries rows.
        if (result.IsRowSet)
        {
            var export = new Button { Content = "Export…" };
            export.Click += async (_, _) =>
            {
                if (Tab is { } t)
                    await ExportDialog.ShowAsync(TopLevel.GetTopLevel(this) as Window, result, t.TableRef, t.Session.Dialect);
            };
            meta.Children.Add(export);

            var copy = new Button { Content = "Copy" };
            copy.Click += async (_, _) =>
            {
                // Copy does nothing unless both the tab and a clipboard are available; it writes
                // tab-separated text with a header row.
                if (Tab is { } t && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                    await clipboard.SetTextAsync(Exporters.Text(ExportFormat.Tsv, result.Columns, result.Rows, t.TableRef, t.Session.Dialect, header: true));
            };
            meta.Children.Add(copy);
        }
        DockPanel.SetDock(meta, Dock.Top);
        dock.Children.Add(meta);

        if (result.Error is { } err)
        {
            dock.Children.Add(new FluentAvalonia.UI.Controls.FAInfoBar
            {
                Severity = FluentAvalonia.UI.Controls.FAInfoBarSeverity.Error,
                IsOpen = true,
                IsClosable = false,
                Message = err.Explanation,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
            });
        }
        else
        {
            // Row height follows the application setting through a binding on the results view's
            // tab, so changing it later resizes existing grids.
            var grid = new ResultGrid
            {
                [!DataGrid.RowHeightProperty] = new Avalonia.Data.Binding("DataContext.Session.App.RowHeight")
                    { RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(ResultsView) } }
            };
            // Columns are set up with editable: false before ItemsSource is assigned.
            grid.SetColumns(result.Columns, new HashSet<string>(), editable: false, result.Rows);
            grid.ItemsSource = GridRows.Build(result, _ => null);
            grid.SelectionInfoChanged += () =>
            {
                if (Tab is { } t)
                {
                    // The tab's result is set before its selection, so the tab pairs the selected
                    // rows and column with the result this grid shows.
                    t.Result = result;
                    t.SetSelection(grid.SelectedRows, grid.CurrentColumnIndex);
                }
            };
            dock.Children.Add(grid);
        }

        Content = dock;
    }
}
