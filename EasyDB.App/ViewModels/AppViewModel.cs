/*
 * Holds the application-wide state: the connection sessions, the selected one, and the UI
 * preferences. The constructor reads each preference from the local store, replacing out-of-range
 * or missing values with defaults, then builds one session per stored connection and restores the
 * last selection. Each later change to a preference or to the selection is written back by the
 * matching change hook at the end. Log lines go to the selected session's log, or to a file when
 * nothing is selected.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyDB.App.Services;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Ssh;
using EasyDB.Core.Store;

namespace EasyDB.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject
{
    /// <summary>
    /// Opens the store at the app's store path and builds the whole state from it; see the
    /// constructor for the load order.
    /// </summary>
    public static AppViewModel Load() => new(LocalStore.Open(AppPaths.StorePath));

    public ObservableCollection<SessionViewModel> Sessions { get; } = new();
    /// <summary>The trial and license every connect asks first, whichever way the app was built.</summary>
    public LicenseViewModel License { get; } = new();
    public LocalStore Store { get; }
    public SecretStore Secrets { get; }
    public KnownHosts KnownHosts { get; }
    public BottomPaneViewModel Bottom { get; }

    [ObservableProperty] private SessionViewModel? _selectedSession;
    [ObservableProperty] private bool _showConnections = true;
    [ObservableProperty] private bool _showTables = true;
    [ObservableProperty] private int _rowHeight = 26;
    [ObservableProperty] private bool _showInspector;
    [ObservableProperty] private bool _showBottom;
    [ObservableProperty] private bool _railExpanded;
    [ObservableProperty] private bool _warnDestructive = true;
    [ObservableProperty] private int _pageSize = 10;
    [ObservableProperty] private bool _showRowNumbers = true;
    [ObservableProperty] private int _editorFontSize = 13;
    [ObservableProperty] private bool _autoConnect;

    public string? DraftPassword { get; set; }

    public AppViewModel(LocalStore store)
    {
        Store = store;
        // The secret store reports through Log, so its messages land in whichever session is
        // selected at that moment.
        Secrets = new SecretStore(store, line => Log(line));
        KnownHosts = new KnownHosts(AppPaths.KnownHostsPath);

        // Preferences are written to the backing fields, not the properties, so the change hooks
        // below do not fire and write each value straight back while loading. Booleans read as
        // true unless stored as "0", except showBottom and autoConnect, which need "1".
        _showConnections = store.Setting("showConnections") != "0";
        _showTables = store.Setting("showTables") != "0";
        // Row height accepts only 22, 26 or 36; anything else, including a missing or unparsable
        // value, falls back to 26. Page size must be 1 to 5000 (default 10) and font size 10 to 24
        // (default 13).
        _rowHeight = int.TryParse(store.Setting("rowHeight"), out var rh) && rh is 22 or 26 or 36 ? rh : 26;
        _showInspector = store.Setting("showInspector") != "0";
        _showBottom = store.Setting("showBottom") == "1";
        _warnDestructive = store.Setting("warnDestructive") != "0";
        _pageSize = int.TryParse(store.Setting("pageSize"), out var ps) && ps > 0 && ps <= 5000 ? ps : 10;
        _editorFontSize = int.TryParse(store.Setting("editorFontSize"), out var ef) && ef is >= 10 and <= 24 ? ef : 13;
        _showRowNumbers = store.Setting("showRowNumbers") != "0";
        _autoConnect = store.Setting("autoConnect") == "1";

        foreach (var cfg in store.LoadConnections())
            Sessions.Add(new SessionViewModel(cfg, this));

        var selected = store.Setting("selectedConnection");
        // Set through the property, so OnSelectedSessionChanged runs: it saves the id again and,
        // since AutoConnect is already loaded, may start auto-connect at startup. Falls back to
        // the first session when the saved id matches none.
        SelectedSession = Sessions.FirstOrDefault(s => s.Id.ToString() == selected) ?? Sessions.FirstOrDefault();
        // Created last so its constructor attaches to the session just selected.
        Bottom = new BottomPaneViewModel(this);
    }

    /// <summary>Auto-connect fires for newly chosen, disconnected sessions when enabled.</summary>
    public void ConnectIfWanted(SessionViewModel? session)
    {
        if (AutoConnect && session is not null && session.State == SessionState.Disconnected) session.StartAutoConnect();
    }

    /// <summary>Forgets a connection: it is disconnected, then its session, stored config,
    /// workspace and saved passwords are removed.</summary>
    public void DeleteSession(SessionViewModel session)
    {
        // Disconnects first so the live session is closed before its stored data is removed.
        if (session.State != SessionState.Disconnected) session.Disconnect();
        Store.Delete(session.Id);
        Sessions.Remove(session);
        // Also reselects when nothing was selected, so the first remaining session is picked, or
        // null if none remain.
        if (SelectedSession == session || SelectedSession is null) SelectedSession = Sessions.FirstOrDefault();
    }

    /// <summary>Moves a connection up or down the list, stores the new order and keeps the moved
    /// connection selected (the rail's list drops its selection when its item moves).</summary>
    public void MoveSession(SessionViewModel session, int by)
    {
        var from = Sessions.IndexOf(session);
        // The target is clamped to the list bounds: moving index 1 by -3 gives 0, while moving the
        // first item up gives from == to and nothing happens. A session not in the list has from
        // -1 and is ignored.
        var to = Math.Clamp(from + by, 0, Sessions.Count - 1);
        if (from < 0 || from == to) return;
        Sessions.Move(from, to);
        // The full id sequence is saved, so the stored order matches the list after every move.
        Store.SaveOrder(Sessions.Select(s => s.Id));
        SelectedSession = session;
    }

    public void Log(string text, bool isError = false)
    {
        // Without a selected session the line goes to the file log, prefixed with "ERROR " for
        // errors.
        if (SelectedSession is { } s) s.Log(text, isError);
        else FileLog.Write((isError ? "ERROR " : "") + text);
    }

    /// <summary>
    /// Runs while the old session is still selected: it stops that session's pending auto-connect
    /// and deactivates its open tab before the switch.
    /// </summary>
    partial void OnSelectedSessionChanging(SessionViewModel? value) { SelectedSession?.CancelAutoConnect(); SelectedSession?.SelectedTab?.Deactivate(); }
    partial void OnSelectedSessionChanged(SessionViewModel? value)
    {
        // A null selection stores a null id.
        Store.SetSetting("selectedConnection", value?.Id.ToString());
        // Only a connected session's tab is reactivated; the returned task is not awaited.
        if (value?.IsConnected == true) value.SelectedTab?.ActivatedAsync();
        ConnectIfWanted(value);
    }
    partial void OnShowConnectionsChanged(bool value) => Store.SetSetting("showConnections", value ? "1" : "0");
    partial void OnShowTablesChanged(bool value) => Store.SetSetting("showTables", value ? "1" : "0");
    partial void OnRowHeightChanged(int value) => Store.SetSetting("rowHeight", value.ToString());
    partial void OnShowInspectorChanged(bool value) => Store.SetSetting("showInspector", value ? "1" : "0");
    partial void OnShowBottomChanged(bool value) => Store.SetSetting("showBottom", value ? "1" : "0");
    partial void OnWarnDestructiveChanged(bool value) => Store.SetSetting("warnDestructive", value ? "1" : "0");
    partial void OnPageSizeChanged(int value) => Store.SetSetting("pageSize", value.ToString());
    partial void OnShowRowNumbersChanged(bool value) => Store.SetSetting("showRowNumbers", value ? "1" : "0");
    partial void OnEditorFontSizeChanged(int value) => Store.SetSetting("editorFontSize", value.ToString());
    partial void OnAutoConnectChanged(bool value) => Store.SetSetting("autoConnect", value ? "1" : "0");
}
