/*
 * Shows a SQL editor next to a list of statements and keeps the two linked. Picking a statement
 * selects its text range in the editor, and double-tapping it runs that range through the tab in
 * the DataContext. The list's placement is recomputed on every resize or toggle from the shared
 * _showQueries flag.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using EasyDB.App.ViewModels;

namespace EasyDB.App.Views;

public partial class QueryPadView : UserControl
{
    public QueryTabView Query => PadQuery;
    public ListBox Statements => StatementList;

    private TabViewModel? Tab => DataContext as TabViewModel;
    private bool _showQueries = true;

    public QueryPadView()
    {
        InitializeComponent();

        PadQuery.QueriesRequested += (_, _) =>
        {
            _showQueries = !_showQueries;
            LayoutQueries();
        };

        CloseQueriesButton.Click += (_, _) =>
        {
            _showQueries = false;
            LayoutQueries();
        };

        SizeChanged += (_, _) => LayoutQueries();

        StatementList.SelectionChanged += (_, _) =>
        {
            if (StatementList.SelectedItem is PadStatement s) SelectInEditor(s);
        };

        // The task is discarded, so the run is fire-and-forget and nothing here awaits or observes
        // its errors.
        StatementList.DoubleTapped += (_, _) => _ = RunSelectedAsync();

        AttachedToVisualTree += (_, _) => Tab?.SyncPadFromStore();
    }

    private void LayoutQueries()
    {
        // Below 640 px the list stacks under the editor in a 150 px row; otherwise it sits in a
        // 220 px column beside the editor.
        var compact = Bounds.Width < 640;
        PadLayout.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,4,220");
        PadLayout.RowDefinitions = new RowDefinitions(compact && _showQueries ? "*,150" : "*");

        Grid.SetColumn(PadQuery, 0);
        Grid.SetColumn(QueryListPanel, compact ? 0 : 2);
        Grid.SetRow(QueryListPanel, compact ? 1 : 0);
        QueryListPanel.IsVisible = _showQueries;
        QueryListSplitter.IsVisible = !compact && _showQueries;

        // In the wide layout with the list hidden, the splitter and list columns collapse to zero
        // so the editor fills the width; the next call rebuilds the columns.
        if (!compact && !_showQueries)
        {
            PadLayout.ColumnDefinitions[1].Width = new GridLength(0);
            PadLayout.ColumnDefinitions[2].Width = new GridLength(0);
        }
    }

    private void SelectInEditor(PadStatement s)
    {
        var editor = PadQuery.SqlEditor;
        // Both offsets are clamped to the current text. For example, start 10 and end 50 in 30
        // characters selects 10 with length 20, and start 40 gives length 0.
        editor.Select(Math.Min(s.Start, editor.Document.TextLength),
                      Math.Max(0, Math.Min(s.End, editor.Document.TextLength) - s.Start));
        editor.TextArea.Caret.BringCaretToView();
    }

    public Task RunSelectedAsync()
    {
        if (Tab is null || StatementList.SelectedItem is not PadStatement s) return Task.CompletedTask;
        SelectInEditor(s);
        // The selected text and its start offset are passed to the tab.
        return Tab.RunSelectionOrScriptAsync(PadQuery.SqlEditor.SelectedOrNull, PadQuery.SqlEditor.SelectionStart);
    }
}
