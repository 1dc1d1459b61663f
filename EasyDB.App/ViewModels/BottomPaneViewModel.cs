/*
 * Backs the bottom panel for whichever connection is selected. It listens for selection changes on
 * the app, points Messages at that session's own log collection, and reloads History and Saved
 * from the store whenever the session, the search text or the connection filter changes, or the
 * session raises its history or saved-query events.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyDB.Core.Store;

namespace EasyDB.App.ViewModels;

/// <summary>The resizable bottom panel — History / Saved / Messages for the current connection.</summary>
public sealed partial class BottomPaneViewModel : ObservableObject
{
    private readonly AppViewModel _app;
    private SessionViewModel? _session;

    [ObservableProperty] private BottomMode _mode;
    /// <summary>True = History filtered to this connection; false = all connections.</summary>
    [ObservableProperty] private bool _thisConnectionOnly = true;
    [ObservableProperty] private string _historySearch = "";
    [ObservableProperty] private ObservableCollection<LogLine> _messages = new();

    public SessionViewModel? CurrentSession => _session;

    public ObservableCollection<HistoryEntry> History { get; } = new();
    public ObservableCollection<SavedQuery> Saved { get; } = new();

    /// <summary>Follows the selected connection: its Messages log; History/Saved refresh on their events.</summary>
    public BottomPaneViewModel(AppViewModel app)
    {
        _app = app;
        // Only SelectedSession changes matter; other app property changes are ignored.
        app.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppViewModel.SelectedSession)) Attach(app.SelectedSession); };
        Attach(app.SelectedSession);
    }

    private void Attach(SessionViewModel? s)
    {
        // Unsubscribing from the old session first keeps its events from refreshing the panel
        // after the switch.
        if (_session is not null) { _session.HistoryChanged -= Refresh; _session.SavedQueriesChanged -= Refresh; }
        _session = s;
        OnPropertyChanged(nameof(CurrentSession));
        if (s is not null) { s.HistoryChanged += Refresh; s.SavedQueriesChanged += Refresh; }
        // Shares the session's collection, so new log lines appear without copying; with no
        // session an empty collection is shown.
        Messages = s?.Messages ?? new ObservableCollection<LogLine>();
        Refresh();
    }

    public void Refresh()
    {
        // Both lists are cleared first, so with no session they stay empty.
        History.Clear();
        Saved.Clear();
        if (_session is null) return;
        // Loads at most 500 entries matching the search; a null connection id means entries from
        // all connections.
        foreach (var h in _app.Store.History(HistorySearch, ThisConnectionOnly ? _session.Id : null, 500))
            History.Add(h);
        // Keeps saved queries bound to no connection plus those of the current one.
        foreach (var q in _app.Store.SavedQueries().Where(q => q.ConnectionId is null || q.ConnectionId == _session.Id))
            Saved.Add(q);
    }

    public void OpenHistory(HistoryEntry e) => _session?.NewQueryTab(e.Sql);
    /// <summary>
    /// Each store change is followed by a full reload.
    /// </summary>
    public void DeleteHistory(HistoryEntry e) { _app.Store.DeleteHistory(e.Id); Refresh(); }
    public void ClearHistory() { _app.Store.ClearHistory(); Refresh(); }
    public void OpenSaved(SavedQuery q) => _session?.NewQueryTab(q.Sql, q.Name);
    public void DeleteSaved(SavedQuery q) { _app.Store.DeleteSavedQuery(q.Id); Refresh(); }
    public void ClearMessages() => _session?.Messages.Clear();

    /// <summary>
    /// Changing either filter reloads at once.
    /// </summary>
    partial void OnThisConnectionOnlyChanged(bool value) => Refresh();
    partial void OnHistorySearchChanged(string value) => Refresh();
}
