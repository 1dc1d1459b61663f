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
    private SessionViewModel _layoutSession;
    private TabViewModel _layoutTab;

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

        PurchaseButton.Click += (_, _) => LicenseDialog.Purchase();
        LicenseButton.Click += async (_, _) =>
        {
            // Guard against concurrent activations, e.g. a repeated click.
            if (_licenseDialogOpen)
            {
                return;
            }

            _licenseDialogOpen = true;
            try
            {
                await LicenseDialog.Activate(this, license);
            }
            finally
            {
                _licenseDialogOpen = false;
            }
        };

        // Activation requests may arrive off the UI thread, so the dialog is posted to the
        // dispatcher; this path does not use the concurrency flag.
        license.ActivationRequested += () => Dispatcher.UIThread.Post(() => _ = LicenseDialog.Activate(this, license));
        license.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LicenseService.Status) || e.PropertyName == nameof(LicenseService.Label))
            {
                RefreshLicense();
            }
        };

        // Re-check once a minute so licenses that end during a session take effect
        // without a restart.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += (_, _) => RefreshLicense();
        // The timer runs only while the window is open; the first refresh happens immediately
        // below rather than after a minute.
        Opened += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();

        RefreshLicense();
    }

    /// <summary>
    /// Replaces the native window decorations with the custom title bar and caption buttons.
    /// On Windows, the native controls are kept.
    /// </summary>
    private void UseWindowsStyleChrome()
    {
        SystemDecorations = WindowDecorations.None;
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
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
                e.Source is not Button)
            {
                BeginMoveDrag(e);
            }
        };
        TitleBar.DoubleTapped += (_, _) => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

        // Tunnel routing lets the window see the press before child controls handle it, so a press
        // within the edge band can start a resize even over content.
        AddHandler(PointerPressedEvent, EdgeResize, RoutingStrategies.Tunnel);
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
}
