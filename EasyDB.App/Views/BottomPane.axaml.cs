/*
 * Code-behind for the bottom panel that routes its buttons and list gestures to the pane's view
 * model, and loads the server's session list itself. LoadActivityAsync asks the current session
 * for its activity, shows it in a read-only grid and keeps the result in _activity. SignalAsync
 * then uses that result's id column and the selected grid row to cancel a query or end a session,
 * and reloads afterwards. The list reloads when the pane switches to Activity, or switches
 * connection while Activity shows.
 */
using System.ComponentModel;
using Avalonia.Controls;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using EasyDB.Core.Store;

namespace EasyDB.App.Views;

/// <summary>
/// The bottom panel: the connection's messages, the server's activity, the query history and the
/// saved queries, one mode at a time.
/// </summary>
public partial class BottomPane : UserControl
{
    private BottomPaneViewModel? Pane => DataContext as BottomPaneViewModel;
    /// <summary>
    /// The last loaded activity result. SignalAsync reads its columns to find the session id, and
    /// it is null while loading or after a failed load, which makes Cancel and Kill do nothing.
    /// </summary>
    private QueryResult? _activity;

    public BottomPane()
    {
        InitializeComponent();
        ModeBox.ItemsSource = Enum.GetValues<BottomMode>();
        ClearMessagesButton.Click += (_, _) => Pane?.ClearMessages();
        RefreshActivityButton.Click += async (_, _) => await LoadActivityAsync();
        CancelQueryButton.Click += async (_, _) => await SignalAsync(terminate: false);
        KillSessionButton.Click += async (_, _) => await SignalAsync(terminate: true);
        OpenHistoryButton.Click += (_, _) => { if (HistoryList.SelectedItem is HistoryEntry h) Pane?.OpenHistory(h); };
        HistoryList.DoubleTapped += (_, _) => { if (HistoryList.SelectedItem is HistoryEntry h) Pane?.OpenHistory(h); };
        DeleteHistoryButton.Click += (_, _) => { if (HistoryList.SelectedItem is HistoryEntry h) Pane?.DeleteHistory(h); };
        ClearHistoryButton.Click += (_, _) => Pane?.ClearHistory();
        OpenSavedButton.Click += (_, _) => { if (SavedList.SelectedItem is SavedQuery q) Pane?.OpenSaved(q); };
        SavedList.DoubleTapped += (_, _) => { if (SavedList.SelectedItem is SavedQuery q) Pane?.OpenSaved(q); };
        DeleteSavedButton.Click += (_, _) => { if (SavedList.SelectedItem is SavedQuery q) Pane?.DeleteSaved(q); };
        DataContextChanged += (_, _) =>
        {
            // Subscribing to the new view model lets its Mode and CurrentSession changes reach
            // OnPaneChanged.
            if (Pane is { } pane) pane.PropertyChanged += OnPaneChanged;
        };
    }

    /// <summary>Switching to Activity, or to another connection while it shows, reloads the list.</summary>
    private async void OnPaneChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The property name must be Mode or CurrentSession, and the pane must be in Activity mode;
        // any other change is ignored.
        if (e.PropertyName is nameof(BottomPaneViewModel.Mode) or nameof(BottomPaneViewModel.CurrentSession)
            && Pane?.Mode == BottomMode.Activity)
            await LoadActivityAsync();
    }

    private async Task LoadActivityAsync()
    {
        // Clearing first means a disconnected or failed load leaves no stale rows behind, and no
        // stale ids for SignalAsync.
        _activity = null;
        ActivityGrid.ItemsSource = null;
        if (Pane?.CurrentSession is not { IsConnected: true } session)
        {
            ActivityStatus.Text = "Connect to see the server's sessions.";
            return;
        }
        try
        {
            // Only the first result set is shown; an empty list leaves the grid empty with the
            // status unchanged.
            var result = (await session.ServerActivityAsync()).FirstOrDefault();
            if (result?.Error is { } error) { ActivityStatus.Text = error.Message; return; }
            if (result is null) return;
            _activity = result;
            ActivityGrid.SetColumns(result.Columns, new HashSet<string>(), editable: false, result.Rows);
            ActivityGrid.ItemsSource = GridRows.Build(result, _ => null!);
            // One row reads "1 other session"; three rows read "3 other sessions".
            ActivityStatus.Text = $"{result.Rows.Count} other session{(result.Rows.Count == 1 ? "" : "s")}";
        }
        catch (Exception ex) { ActivityStatus.Text = ex.Message; }
    }

    /// <summary>Cancels the selected session's query, or ends the session, by its server id.</summary>
    private async Task SignalAsync(bool terminate)
    {
        if (Pane?.CurrentSession is not { } session || _activity is null) return;
        // The id is taken from a column named "pid" or "opid". If there is no such column or no
        // selected row, the user is told to select a session.
        var idColumn = _activity.Columns.FirstOrDefault(c => c.Name is "pid" or "opid");
        if (idColumn is null || ActivityGrid.SelectedRows.FirstOrDefault() is not { } row)
        {
            ActivityStatus.Text = "Select a session first.";
            return;
        }
        try
        {
            // A NULL id cell is sent as an empty string, and the reload shows the result of the
            // signal.
            await session.SignalServerAsync(row.Cells[idColumn.Index] ?? "", terminate);
            await LoadActivityAsync();
        }
        catch (Exception ex) { ActivityStatus.Text = ex.Message; }
    }
}
