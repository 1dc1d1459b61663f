using EasyDB.App.Services;
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;

using System.ComponentModel;
using System.Globalization;
using Avalonia.Collections;
using Avalonia.Platform;
using Avalonia.VisualTree;
using EasyDB.Core.Model;

namespace EasyDB.App.Views;

/// <summary>
/// The main window: menu bar, left sidebar of connections and tables,
/// and the tab host.
/// </summary>
public partial class MainWindow : Window
{
    private bool _licenseDialogOpen;
    private bool _allowClose;
    private bool _databaseDialogOpen;
    private SessionViewModel? _layoutSession;
    private TabViewModel? _layoutTab;
    private LicenseHandlers? _license;
    private double _sidebarWidth = 330, _inspectorWidth = 300, _bottomHeight = 220;
    private bool _sidebarHadRail = true;

    public AppViewModel App
    {
        get;
    }

    public MainWindow()
        : this(AppViewModel.Load())
    {
    }

    public MainWindow(AppViewModel app)
    {
        App = app;
        DataContext = app;
        InitializeComponent(true);

        if (OperatingSystem.IsWindows())
        {
            // Native caption buttons remain available through DWM snap layouts.
            ExtendClientAreaToDecorationsHint = false;
            TitleBar.IsVisible = false;
            TransparencyLevelHint =
            [
                WindowTransparencyLevel.Mica,
                WindowTransparencyLevel.None
            ];
            Background = Brushes.Transparent;
        }
        else
        {
            TransparencyLevelHint =
            [
                WindowTransparencyLevel.None
            ];
        }

        // Custom chrome is applied on every platform except Windows, which keeps native
        // decorations.
        if (!OperatingSystem.IsWindows())
        {
            UseWindowsStyleChrome();
        }

        RestoreLayout();
        ApplySidebar();
        ApplyPanels();
        BindLayoutSession();
        SizeChanged += (_, _) => ApplyPanels();
        app.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppViewModel.SelectedSession))
            {
                BindLayoutSession();
            }

            if (e.PropertyName is nameof(AppViewModel.ShowConnections) or nameof(AppViewModel.ShowTables))
            {
                ApplySidebar();
            }

            // Only the hide transition commits; showing the inspector needs no commit.
            if (e.PropertyName == nameof(AppViewModel.ShowInspector) && !App.ShowInspector)
            {
                // The inspector is about to disappear, so commit the cell being edited
                // before the panel recycles it. Hiding the panel does not do this for us.
                InspectorPane.CommitFocusedEdit();
            }

            if (e.PropertyName is nameof(AppViewModel.ShowInspector)
                or nameof(AppViewModel.ShowBottom)
                or nameof(AppViewModel.ShowConnections)
                or nameof(AppViewModel.ShowTables))
            {
                ApplyPanels();
            }
        };

        Closing += (_, e) =>
        {
            // Widgets that commit on focus loss have unsaved edits that none of the
            // checks below can see - they are still sitting in the grid.
            CommitFocusedEdits();

            // Closing is refused while any session is mid-change, switching databases, in a
            // transaction, or has a tab running or holding pending edits; _allowClose bypasses
            // this check.
            if (!_allowClose && App.Sessions.Any(s =>
                    s.ChangingRows || s.SwitchingDatabase || s.InTransaction
                    || s.Tabs.Any(t => t.Running || t.HasPending)))
            {
                e.Cancel = true;
                // The dialog is not awaited because the Closing event cannot wait for it; the
                // cancel above already kept the window open.
                _ = new FAContentDialog
                {
                    Title = "Keep your work safe",
                    Content = "Finish running statements, commit or roll back transactions, and apply or discard pending row edits before closing.",
                    CloseButtonText = "Return to workspace"
                }.ShowAsync(this);
                return;
            }

            // Layout and workspaces are saved only once closing is allowed, and each session
            // persists before it disconnects.
            SaveLayout();
            foreach (var session in App.Sessions)
            {
                session.PersistWorkspace();
                session.Disconnect();
            }
        };

        WireMenu();
        TimeMenuOpens();

        WireLicense();

        UpdateButton.Click += async (_, _) => await CheckUpdatesAsync();
        DiagnosticsButton.Click += async (_, _) => await AppDiagnostics.Shared.ExportAsync(this, App);
        Opened += async (_, _) =>
        {
            if (OperatingSystem.IsWindows())
            {
                // Keep a fully visible window inside the work area. The small margin keeps
                // borders/drop shadow from extending under the Windows taskbar.
                var screen = Screens.ScreenFromWindow(this);
                // Size is in device-independent units while WorkingArea is in pixels, so it is
                // scaled first; for example 1900 wide at scaling 1.0 plus the 16 margin exceeds a
                // 1912-pixel work area and maximizes.
                if (screen is not null &&
                    ((Width + 16) * screen.Scaling > screen.WorkingArea.Width ||
                    (Height + 16) * screen.Scaling > screen.WorkingArea.Height))
                {
                    WindowState = WindowState.Maximized;
                }
            }

            // Connecting happens after the window opens so that the database picker and update
            // check have a shown window to attach to.
            App.ConnectIfWanted(App.SelectedSession);
            ShowDatabasePickerIfNeeded();
            await CheckUpdateAvailabilityAsync();
        };
    }

    private void WireLicense()
    {
        // Without a license service the purchase and activation buttons are never wired and no
        // refresh timer runs.
        if (App.License is not { } license)
        {
            return;
        }

        // One wiring serves the title bar, the License button, the minute timer, the re-check on
        // open and the dialog a refused connect asks for.
        var handlers = _license = new LicenseHandlers
        {
            Window = this,
            License = license,
            // Ticking once a minute lets a trial that ends during a session take effect without a
            // restart.
            Timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) },
        };
        PurchaseButton.Click += (_, _) => LicenseDialog.Purchase();
        LicenseButton.Click += handlers.OnLicenseButtonClick;
        license.ActivationRequested += handlers.ShowLicense;
        license.PropertyChanged += handlers.OnLicensePropertyChanged;
        handlers.Timer.Tick += handlers.OnTimerTick;
        // The timer runs only while the window is open.
        Opened += handlers.OnOpened;
        Closed += handlers.OnClosed;
        handlers.UpdateStatus();
    }

    /// <summary>
    /// Replaces the native window decorations with the custom title bar and caption buttons.
    /// On Windows, the native controls are kept.
    /// </summary>
    private void UseWindowsStyleChrome()
    {
        WindowDecorations = WindowDecorations.None;
        CaptionButtons.IsVisible = true;
        Frame.BorderThickness = new Thickness(1);
        // Falls back to a semi-transparent grey border when the theme lacks the stroke brush.
        Frame.BorderBrush = this.FindResource("ControlStrokeColorSecondaryBrush") as IBrush ??
            new SolidColorBrush(Color.Parse("#66808080"));
        MinimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        MaximizeButton.Click += (_, _) => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        CloseButton.Click += (_, _) => Close();

        TitleBar.PointerPressed += (_, e) =>
        {
            // Only a first press drags: a drag hands the pointer to the window manager, so the
            // second press of a double-click is left to the DoubleTapped handler below.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
                e.Source is not Button && e.ClickCount == 1)
            {
                BeginMoveDrag(e);
            }
        };
        TitleBar.DoubleTapped += (_, _) => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

        // Tunnel routing lets the window see the press before child controls handle it, so a press
        // within the edge band can start a resize even over content.
        AddHandler(PointerPressedEvent, Root_PointerPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            // Maximized or minimized windows cannot be edge-resized, so the cursor falls back to
            // the default.
            if (WindowState != WindowState.Normal)
            {
                Cursor = Cursor.Default;
                return;
            }

            var p = e.GetPosition(this);
            // A 6-pixel band on each edge selects the resize cursor; a corner needs both a
            // horizontal and a vertical edge hit.
            bool left = p.X < 6, right = p.X > Bounds.Width - 6;
            bool top = p.Y < 6, bottom = p.Y > Bounds.Height - 6;
            // Top-left and bottom-right share one diagonal cursor, the other two corners share the
            // opposite diagonal.
            Cursor = (left || right) && (top || bottom) ? new Cursor((left && top) || (right && bottom) ? StandardCursorType.TopLeftCorner : StandardCursorType.TopRightCorner)
                : left || right ? new Cursor(StandardCursorType.SizeWestEast)
                : top || bottom ? new Cursor(StandardCursorType.SizeNorthSouth)
                : Cursor.Default;
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Reads the window and panel sizes SaveLayout wrote; a missing or unreadable size
    /// keeps its default.</summary>
    private void RestoreLayout()
    {
        double Read(string key, double fallback) =>
            double.TryParse(App.Store.Setting(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : fallback;
        Width = Read("window.width", Width);
        Height = Read("window.height", Height);
        _sidebarWidth = Read("sidebar.width", _sidebarWidth);
        _inspectorWidth = Read("inspector.width", _inspectorWidth);
        _bottomHeight = Read("bottom.height", _bottomHeight);
    }

    /// <summary>
    /// Column 0 holds the connection rail and the tables. Its remembered width counts a 210-wide
    /// rail, as SaveLayout stores it, so hiding the rail narrows the column by that much. With the
    /// tables hidden the column shrinks to the rail alone, or to nothing.
    /// </summary>
    private void ApplySidebar()
    {
        var column = Main.ColumnDefinitions[0];
        // A width the user dragged is kept before the column changes shape.
        if (column.Width.IsAbsolute && column.ActualWidth > 0)
            _sidebarWidth = column.ActualWidth + (_sidebarHadRail ? 0 : 210);
        column.Width = App.ShowTables
            ? new GridLength(Math.Max(180, _sidebarWidth - (App.ShowConnections ? 0 : 210)))
            : GridLength.Auto;
        _sidebarHadRail = App.ShowConnections;
        SidebarSplitter.IsVisible = App.ShowTables;
    }

    /// <summary>
    /// Shows and sizes the inspector column (table tabs only) and the bottom row from the view
    /// flags. Sizes the user dragged are kept; a small window keeps at least half of its room for
    /// the tabs.
    /// </summary>
    private void ApplyPanels()
    {
        var inspector = Main.ColumnDefinitions[4];
        if (InspectorPane.IsVisible && inspector.ActualWidth > 0) _inspectorWidth = inspector.ActualWidth;
        var showInspector = App.ShowInspector && _layoutTab?.IsTable == true;
        InspectorPane.IsVisible = InspectorSplitter.IsVisible = showInspector;
        inspector.Width = new GridLength(showInspector ? Half(_inspectorWidth, Bounds.Width) : 0);

        var bottom = Centre.RowDefinitions[3];
        if (BottomPane.IsVisible && bottom.ActualHeight > 0) _bottomHeight = bottom.ActualHeight;
        BottomPane.IsVisible = BottomSplitter.IsVisible = App.ShowBottom;
        bottom.Height = new GridLength(App.ShowBottom ? Half(_bottomHeight, Bounds.Height) : 0);

        // Before the first layout the window has no size yet, so nothing is capped.
        static double Half(double size, double room) => room > 0 ? Math.Min(size, Math.Max(120, room / 2)) : size;
    }

    /// <summary>Follows the selected session and its selected tab: the inspector shows that tab's
    /// row, and a database picker the session asks for opens.</summary>
    private void BindLayoutSession()
    {
        if (_layoutSession is not null) _layoutSession.PropertyChanged -= OnLayoutSessionChanged;
        _layoutSession = App.SelectedSession;
        if (_layoutSession is not null) _layoutSession.PropertyChanged += OnLayoutSessionChanged;
        BindLayoutTab();
        ShowDatabasePickerIfNeeded();
    }

    private void OnLayoutSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionViewModel.SelectedTab)) BindLayoutTab();
        if (e.PropertyName is nameof(SessionViewModel.DatabasePickerRequested) or nameof(SessionViewModel.State))
            ShowDatabasePickerIfNeeded();
    }

    private void BindLayoutTab()
    {
        _layoutTab = _layoutSession?.SelectedTab;
        InspectorPane.Tab = _layoutTab;
        // Posted, so a session's tabs are in the strip before its selected tab is marked there.
        Dispatcher.UIThread.Post(() => TabStrip.SelectedItem = _layoutTab);
        ApplyPanels();
    }

    /// <summary>Picking a tab in the strip selects it in its session. The strip clears its selection
    /// while it swaps one session's tabs for another's; that is not passed on.</summary>
    private void TabStrip_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (TabStrip.SelectedItem is TabViewModel tab && tab.Session == App.SelectedSession)
            tab.Session.SelectedTab = tab;
    }

    /// <summary>Commits the inspector field and every grid cell that is still being edited.</summary>
    private void CommitFocusedEdits()
    {
        InspectorPane.CommitFocusedEdit();
        foreach (var tab in App.Sessions.SelectMany(s => s.Tabs))
            tab.CommitActiveEdit();
    }

    /// <summary>Joins the menu entries and the window's keyboard shortcuts to what they start.</summary>
    private void WireMenu()
    {
        SessionViewModel? Session() => App.SelectedSession;
        NewConnectionItem.Click += async (_, _) =>
            await ConnectionDialog.ShowAsync(this, App, ConnectionConfig.Create(DatabaseKind.Postgres, ""));
        EditConnectionItem.Click += async (_, _) =>
        {
            if (Session() is { } s) await ConnectionDialog.ShowAsync(this, App, s.Config);
        };
        ImportConnectionsItem.Click += async (_, _) => await TablePlusImportDialog.ShowAsync(this, App);
        ConnectItem.Click += async (_, _) => { if (Session() is { } s) await s.ConnectAsync(); };
        DisconnectItem.Click += (_, _) => Session()?.Disconnect();
        DeleteConnectionItem.Click += async (_, _) =>
        {
            if (Session() is { } s) await ConnectionRail.DeleteAsync(this, App, s);
        };
        ChooseDatabaseItem.Click += (_, _) => Session()?.OpenDatabasePicker();
        NewQueryTabItem.Click += (_, _) => Session()?.NewQueryTab();
        QueryPadItem.Click += (_, _) => Session()?.OpenPad();
        RefreshItem.Click += async (_, _) => { if (Session() is { } s) await s.RefreshSchemaAsync(); };
        UndoRowChangeItem.Click += async (_, _) => await UndoRowChangeAsync();
        foreach (var item in new[] { DesignerItem, ImportCsvItem, ErItem, TransferItem, BackupItem, RestoreItem, ExplainItem, ChartItem })
            item.Click += async (_, _) =>
            {
                if (Session() is { } s)
                    await DatabaseToolsDialog.ShowAsync(this, s, (string)item.Tag!, s.SelectedTab?.TableRef);
            };
        ActivityItem.Click += (_, _) =>
        {
            App.ShowBottom = true;
            App.Bottom.Mode = BottomMode.Activity;
        };
        AssistantItem.Click += async (_, _) => await AIAssistantDialog.ShowAsync(this, App);
        SettingsItem.Click += async (_, _) => await SettingsDialog.ShowAsync(this, App);
        UpdatesItem.Click += async (_, _) => await CheckUpdatesAsync();
        DiagnosticsItem.Click += async (_, _) => await AppDiagnostics.Shared.ExportAsync(this, App);
        LicenseItem.Click += (_, _) => _license?.ShowLicense();

        // The shortcuts the tooltips promise. They bubble, so an editor that handles a key itself
        // (Ctrl+R runs SQL in a query tab) keeps it.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            if (Session() is not { } s) return;
            var mods = e.KeyModifiers;
            if (e.Key == Key.T && mods == KeyModifiers.Control) s.NewQueryTab();
            else if (e.Key == Key.P && mods == (KeyModifiers.Control | KeyModifiers.Shift)) s.OpenPad();
            else if (e.Key == Key.F5 && mods == KeyModifiers.None) await s.RefreshSchemaAsync();
            else if (e.Key == Key.R && mods == KeyModifiers.Control && s.SelectedTab is { IsTable: true } table) await table.ReloadAsync();
            else if (e.Key == Key.Z && mods == (KeyModifiers.Control | KeyModifiers.Alt)) await UndoRowChangeAsync();
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }

    /// <summary>Undo Row Change acts through the selected table tab's view, as its own button does.</summary>
    private async Task UndoRowChangeAsync()
    {
        if (App.SelectedSession?.SelectedTab is { IsTable: true } tab
            && this.GetVisualDescendants().OfType<TableTabView>().FirstOrDefault(v => v.DataContext == tab) is { } view)
            await view.UndoRowsAsync();
    }

    /// <summary>Records each press on the menu bar, so the diagnostics timeline shows when menus
    /// were opened.</summary>
    private void TimeMenuOpens() =>
        MainMenu.AddHandler(PointerPressedEvent, (_, _) => AppDiagnostics.Shared.Record(DiagnosticAction.PointerDown),
            RoutingStrategies.Tunnel, handledEventsToo: true);

    /// <summary>Opens the database picker once the selected, connected session asks for it.</summary>
    private async void ShowDatabasePickerIfNeeded()
    {
        if (_databaseDialogOpen || !IsVisible
            || App.SelectedSession is not { DatabasePickerRequested: true, IsConnected: true } session) return;
        _databaseDialogOpen = true;
        try { await OpenDatabaseDialog.ShowAsync(this, session); }
        finally { _databaseDialogOpen = false; }
    }

    /// <summary>Opens the update dialog; once it has started an installer the app exits.</summary>
    private async Task CheckUpdatesAsync()
    {
        if (!await UpdateDialog.ShowAsync(this, App, CommitFocusedEdits)) return;
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// The quiet check on start. It runs only where updates can be installed (Windows), so nothing
    /// is sent anywhere on other systems; a newer release lights up the update button.
    /// </summary>
    private async Task CheckUpdateAvailabilityAsync()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var updater = new WindowsUpdater();
            if (await updater.CheckAsync(CancellationToken.None) is { } update)
            {
                ToolTip.SetTip(UpdateButton, $"Version {update.Version} is available");
                UpdateButton.Classes.Add("accent");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            FileLog.Write("Update check failed: " + ex.Message);
        }
    }

    private void PinTab_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is TabViewModel tab) tab.Session.TogglePin(tab);
    }

    private void CloseTab_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is TabViewModel tab) tab.Session.CloseTab(tab);
    }

    private void CloseOtherTabs_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is TabViewModel tab) tab.Session.CloseOtherTabs(tab);
    }


    private void SaveLayout()
    {
        // Sizes are stored as whole numbers, rounded by the "0" format.
        App.Store.SetSetting("window.width", Width.ToString("0"));
        App.Store.SetSetting("window.height", Height.ToString("0"));
        if (App.ShowTables)
            App.Store.SetSetting("sidebar.width", (Main.ColumnDefinitions[0].ActualWidth + (App.ShowConnections ? 0 : 210)).ToString("0"));
        if (InspectorPane.IsVisible)
            App.Store.SetSetting("inspector.width", Main.ColumnDefinitions[4].ActualWidth.ToString("0"));
        if (App.ShowBottom)
            App.Store.SetSetting("bottom.height", Centre.RowDefinitions[3].ActualHeight.ToString("0"));
    }

    private void Root_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Resizing only starts for a left press on a window that is neither maximized nor
        // minimized.
        if (WindowState != WindowState.Normal || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var point = e.GetPosition(this);
        const double border = 6;
        bool left = point.X < border, right = point.X > Bounds.Width - border;
        bool top = point.Y < border, bottom = point.Y > Bounds.Height - border;
        // Corners are tested before single edges, so a press within 6 pixels of both the left and
        // top borders resizes north-west rather than west.
        WindowEdge? edge = left && top ? WindowEdge.NorthWest : right && top ? WindowEdge.NorthEast : left && bottom ? WindowEdge.SouthWest : right && bottom ? WindowEdge.SouthEast : left ? WindowEdge.West : right ? WindowEdge.East : top ? WindowEdge.North : bottom ? WindowEdge.South : null;
        if (edge is not null) { BeginResizeDrag(edge.Value, e); e.Handled = true; }
    }

    private sealed class LicenseHandlers
    {
        public MainWindow Window = null!;
        public LicenseViewModel License = null!;
        public DispatcherTimer Timer = null!;

        internal void UpdateStatus()
        {
            Window.LicenseStatus.Text = License.Status;
            Window.PurchaseButton.IsVisible = !License.Licensed;
            Window.LicenseButton.Content = License.Licensed ? "License…" : "Enter License…";
        }

        internal async void ShowLicense()
        {
            // Skips when a dialog is already showing or the window is hidden, so overlapping
            // requests from the button, opening and activation never stack dialogs.
            if (Window._licenseDialogOpen || !Window.IsVisible) return;
            Window._licenseDialogOpen = true;
            try { await LicenseDialog.ShowAsync(Window, License); }
            finally { Window._licenseDialogOpen = false; }
        }

        internal void OnLicenseButtonClick(object? sender, RoutedEventArgs e) => ShowLicense();

        internal void OnLicensePropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateStatus();

        internal void OnTimerTick(object? sender, EventArgs e) => License.Tick();

        internal async void OnOpened(object? sender, EventArgs e)
        {
            // The timer starts before revalidation is awaited, so ticks run even while that call
            // is pending.
            Timer.Start();
            await License.RevalidateIfNeededAsync();
            if (!License.CanConnect) ShowLicense();
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            Timer.Stop();
            // Unsubscribes ShowLicense so a closed window no longer reacts to activation requests.
            License.ActivationRequested -= ShowLicense;
        }
    }
}
