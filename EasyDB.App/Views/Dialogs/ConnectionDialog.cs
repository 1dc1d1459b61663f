/*
 * Builds a connection editor form entirely in code, binding every field to a
 * ConnectionEditorViewModel held as DataContext, and handles the few actions that need the window:
 * clipboard paste and file pickers. ShowAsync creates the view model and hosts the control in an
 * FAContentDialog. It treats the connection as new when no session shares the config's Id. The
 * server, Postgres, Supabase, SSH and file sections show or hide by view-model flags, so changing
 * engine or auth mode only changes flags. Save runs validation first and keeps the dialog open
 * with the error in the result bar.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using FluentAvalonia.UI.Controls;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace EasyDB.App.Views.Dialogs;

/// <summary>
/// New / edit connection. Hosted in a FluentAvalonia content dialog
/// (Save · Cancel) and shown over the main window via <see cref="ShowAsync"/>.
/// </summary>
public partial class ConnectionDialog : UserControl
{
    /// <summary>
    /// Each control field is assigned once in InitializeComponent, which the constructor calls
    /// before wiring click handlers to these buttons.
    /// </summary>
    internal Button PasteButton;
    internal Button TestButton;
    internal FAInfoBar ResultBar;
    internal Button TrustButton;
    internal TextBox NameBox;
    internal ComboBox EngineBox;
    internal ComboBox ColourBox;
    internal StackPanel ServerFields;
    internal CheckBox SupabaseToggle;
    internal TextBox SupabaseRefBox;
    internal ComboBox SupabaseModeBox;
    internal TextBox SupabaseRegionBox;
    internal FANumberBox PortBox;
    internal TextBox HostBox;
    internal TextBox DatabaseBox;
    internal TextBox UserBox;
    internal TextBox PasswordBox;
    internal ComboBox SslBox;
    internal Button BrowseCertButton;
    internal TextBox CertBox;
    internal Expander SshSection;
    internal CheckBox SshToggle;
    internal FANumberBox SshPortBox;
    internal TextBox SshHostBox;
    internal TextBox SshUserBox;
    internal ComboBox SshAuthBox;
    internal Button BrowseKeyButton;
    internal TextBox KeyBox;
    internal TextBox PassphraseBox;
    internal TextBox SshPasswordBox;
    internal Button TestSshButton;
    internal StackPanel FileFields;
    internal Button BrowseFileButton;
    internal TextBox FileBox;

    /// <summary>Builds the form in code and registers each named control in the dialog's name scope.</summary>
    private void InitializeComponent()
    {
        MinWidth = 620;

        Styles.Add(new Style(x => x.OfType<DockPanel>().Class("row"))
        {
            Setters = { new Setter(MarginProperty, new Thickness(0, 0, 0, 6)) }
        });
        Styles.Add(new Style(x => x.OfType<DockPanel>().Class("row").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(WidthProperty, 150d),
                new Setter(VerticalAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(MarginProperty, new Thickness(0, 16, 0, 8))
            }
        });
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("row"))
        {
            Setters = { new Setter(MarginProperty, new Thickness(150, 0, 0, 0)) }
        });

        var names = new NameScope();

        // Footer: actions and test result
        PasteButton = Register(names, "PasteButton", new Button { Content = "Paste connection string" });

        TestButton = Register(names, "TestButton", new Button { Content = "Test connection" });
        TestButton.Bind(Button.CommandProperty, new Binding("TestCommand"));
        // Both test buttons are disabled while Testing is true, so only one test runs at a time.
        // The progress ring is shown during that same period.
        TestButton.Bind(IsEnabledProperty, new Binding("!Testing"));

        var testProgress = new FAProgressRing { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        testProgress.Bind(IsVisibleProperty, new Binding("Testing"));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(PasteButton);
        actions.Children.Add(TestButton);
        actions.Children.Add(testProgress);

        ResultBar = Register(names, "ResultBar", new FAInfoBar { Margin = new Thickness(0, 8, 0, 0), IsClosable = false });
        ResultBar.Bind(FAInfoBar.SeverityProperty, new Binding("TestOk") { Converter = Converters.TestSeverity });
        ResultBar.Bind(FAInfoBar.MessageProperty, new Binding("TestMessage"));
        // The bar opens whenever TestMessage is non-null, and its severity follows TestOk
        // through the TestSeverity converter. Clearing the message to null is what hides the bar.
        ResultBar.Bind(FAInfoBar.IsOpenProperty, new Binding("TestMessage") { Converter = ObjectConverters.IsNotNull });

        TrustButton = Register(names, "TrustButton", new Button { Content = "Trust host and test", Margin = new Thickness(0, 8, 0, 0) });
        TrustButton.Bind(Button.CommandProperty, new Binding("TrustAndTestCommand"));
        // This button is shown only while HostKeyPrompt is non-null, meaning there is a host key
        // awaiting the user's decision.
        TrustButton.Bind(IsVisibleProperty, new Binding("HostKeyPrompt") { Converter = ObjectConverters.IsNotNull });

        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Children.Add(actions);
        footer.Children.Add(ResultBar);
        footer.Children.Add(TrustButton);

        // General fields
        var form = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };

        NameBox = Register(names, "NameBox", TextField("Connection name", "Config.Name", "Production"));
        form.Children.Add(Row("Name", NameBox));

        EngineBox = Register(names, "EngineBox", ComboField("Database engine", "Kinds", "Kind"));
        EngineBox.ItemTemplate = KindTemplate;
        form.Children.Add(Row("Engine", EngineBox));

        form.Children.Add(Row("Folder", TextField("Connection folder", "Config.Folder", "Optional group")));

        ColourBox = Register(names, "ColourBox", ComboField("Environment", "Colors", "Config.Color"));
        ColourBox.MinWidth = 180;
        ToolTip.SetTip(ColourBox, "Tags the connection everywhere it appears, so production is never mistaken for local");
        ColourBox.ItemTemplate = EnvironmentTemplate;
        form.Children.Add(Row("Environment", ColourBox));

        form.Children.Add(RowCheckBox("Favourite", "Config.IsFavorite"));

        // Server fields
        ServerFields = Register(names, "ServerFields", new StackPanel());
        ServerFields.Bind(IsVisibleProperty, new Binding("IsServer"));
        ServerFields.Children.Add(Section("Server"));

        var postgresFields = new StackPanel();
        postgresFields.Bind(IsVisibleProperty, new Binding("IsPostgres"));

        SupabaseToggle = Register(names, "SupabaseToggle", new CheckBox { Classes = { "row" }, Content = "Supabase project" });
        SupabaseToggle.Bind(CheckBox.IsCheckedProperty, new Binding("IsSupabase") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(SupabaseToggle, "Fills host, port and user from the project ref and the connection mode. Pasting the dashboard's connection string does the same.");
        postgresFields.Children.Add(SupabaseToggle);

        var supabaseFields = new StackPanel();
        supabaseFields.Bind(IsVisibleProperty, new Binding("IsSupabase"));

        SupabaseRefBox = Register(names, "SupabaseRefBox", TextField("Supabase project reference", "SupabaseRef", "20 letters, from Project Settings"));
        supabaseFields.Children.Add(Row("Project ref", SupabaseRefBox));

        SupabaseModeBox = Register(names, "SupabaseModeBox", ComboField("Supabase connection mode", "SupabaseModes", "SupabaseMode"));
        SupabaseModeBox.MinWidth = 300;
        SupabaseModeBox.ItemTemplate = SupabaseModeTemplate;
        supabaseFields.Children.Add(Row("Connect via", SupabaseModeBox));

        SupabaseRegionBox = Register(names, "SupabaseRegionBox", TextField("Supabase region", "SupabaseRegion", "ap-south-1, as in the dashboard's pooler string"));
        var regionRow = Row("Region", SupabaseRegionBox);
        regionRow.Bind(IsVisibleProperty, new Binding("IsSupabasePooler"));
        supabaseFields.Children.Add(regionRow);

        supabaseFields.Children.Add(new TextBlock
        {
            Margin = new Thickness(150, 0, 0, 8),
            FontSize = 11,
            Opacity = 0.65,
            TextWrapping = TextWrapping.Wrap,
            Text = "Direct needs IPv6. On an IPv4-only network it cannot connect: use the Session pooler. The transaction pooler (6543) is for apps, not for browsing."
        });

        postgresFields.Children.Add(supabaseFields);
        ServerFields.Children.Add(postgresFields);

        PortBox = Register(names, "PortBox", PortField("Port", "PortValue"));
        PortBox.Bind(IsEnabledProperty, new Binding("!IsSupabase"));
        HostBox = Register(names, "HostBox", TextField("Host", "Config.Host", "localhost"));
        HostBox.Bind(IsEnabledProperty, new Binding("!IsSupabase"));
        ServerFields.Children.Add(Row("Host", PortBox, HostBox));

        DatabaseBox = Register(names, "DatabaseBox", TextField("Database", "Config.Database"));
        DatabaseBox.Bind(IsEnabledProperty, new Binding("!IsSupabase"));
        ServerFields.Children.Add(Row("Database", DatabaseBox));

        UserBox = Register(names, "UserBox", TextField("User", "Config.User"));
        UserBox.Bind(IsEnabledProperty, new Binding("!IsSupabase"));
        ServerFields.Children.Add(Row("User", UserBox));

        PasswordBox = Register(names, "PasswordBox", TextField("Password", "Password"));
        PasswordBox.PasswordChar = '•';
        ServerFields.Children.Add(Row("Password", PasswordBox));

        SslBox = Register(names, "SslBox", ComboField("SSL mode", "SslModes", "Config.SslMode"));
        ServerFields.Children.Add(Row("SSL mode", SslBox));

        BrowseCertButton = Register(names, "BrowseCertButton", BrowseButton());
        CertBox = Register(names, "CertBox", TextField("SSL root certificate", "Config.SslRootCert", "Optional path"));
        ServerFields.Children.Add(Row("SSL root cert", BrowseCertButton, CertBox));

        ServerFields.Children.Add(RowCheckBox("Read-only connection", "Config.ReadOnly"));

        // SSH tunnel
        SshToggle = Register(names, "SshToggle", new CheckBox { Content = "Connect through an SSH tunnel" });
        SshToggle.Bind(CheckBox.IsCheckedProperty, new Binding("UseSsh") { Mode = BindingMode.TwoWay });

        var sshFields = new StackPanel();

        SshPortBox = Register(names, "SshPortBox", PortField("SSH port", "SshPortValue"));
        SshHostBox = Register(names, "SshHostBox", TextField("SSH host", "Ssh.Host"));
        sshFields.Children.Add(Row("SSH host", SshPortBox, SshHostBox));

        SshUserBox = Register(names, "SshUserBox", TextField("SSH user", "Ssh.User"));
        sshFields.Children.Add(Row("SSH user", SshUserBox));

        SshAuthBox = Register(names, "SshAuthBox", ComboField("SSH authentication", "SshAuths", "SshAuthMode"));
        sshFields.Children.Add(Row("Authentication", SshAuthBox));

        BrowseKeyButton = Register(names, "BrowseKeyButton", BrowseButton());
        KeyBox = Register(names, "KeyBox", TextField("SSH private key", "Ssh.KeyPath", "~/.ssh/id_ed25519"));
        var keyRow = Row("Private key", BrowseKeyButton, KeyBox);
        keyRow.Bind(IsVisibleProperty, new Binding("IsSshKeyFile"));
        sshFields.Children.Add(keyRow);

        PassphraseBox = Register(names, "PassphraseBox", TextField("SSH key passphrase", "SshPassphrase", "Leave empty if the key has none"));
        PassphraseBox.PasswordChar = '•';
        var passphraseRow = Row("Key passphrase", PassphraseBox);
        passphraseRow.Bind(IsVisibleProperty, new Binding("IsSshKeyFile"));
        sshFields.Children.Add(passphraseRow);

        SshPasswordBox = Register(names, "SshPasswordBox", TextField("SSH password", "SshPassword"));
        SshPasswordBox.PasswordChar = '•';
        var sshPasswordRow = Row("SSH password", SshPasswordBox);
        sshPasswordRow.Bind(IsVisibleProperty, new Binding("IsSshPassword"));
        sshFields.Children.Add(sshPasswordRow);

        var agentNote = new TextBlock
        {
            Margin = new Thickness(150, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Uses the keys loaded into ssh-agent."
        };
        agentNote.Bind(IsVisibleProperty, new Binding("IsSshAgent"));
        sshFields.Children.Add(agentNote);

        TestSshButton = Register(names, "TestSshButton", new Button { Content = "Test SSH", Margin = new Thickness(150, 8, 0, 0) });
        TestSshButton.Bind(Button.CommandProperty, new Binding("TestSshCommand"));
        TestSshButton.Bind(IsEnabledProperty, new Binding("!Testing"));
        sshFields.Children.Add(TestSshButton);

        SshSection = Register(names, "SshSection", new Expander
        {
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = SshToggle,
            Content = sshFields
        });
        SshSection.Bind(Expander.IsExpandedProperty, new Binding("UseSsh") { Mode = BindingMode.OneWay });
        ServerFields.Children.Add(SshSection);

        form.Children.Add(ServerFields);

        // File fields
        FileFields = Register(names, "FileFields", new StackPanel());
        FileFields.Bind(IsVisibleProperty, new Binding("IsSqlite"));
        FileFields.Children.Add(Section("File"));

        BrowseFileButton = Register(names, "BrowseFileButton", BrowseButton());
        FileBox = Register(names, "FileBox", TextField("Database file path", "Config.FilePath", "/path/to/database.sqlite"));
        FileFields.Children.Add(Row("Path", BrowseFileButton, FileBox));

        // The file and server sections both bind Config.ReadOnly, so both edit the same flag.
        // Only one section is visible at a time, depending on IsServer or IsSqlite.
        FileFields.Children.Add(RowCheckBox("Open read-only", "Config.ReadOnly"));

        form.Children.Add(FileFields);

        var scroll = new ScrollViewer
        {
            MaxHeight = 480,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = form
        };

        var root = new DockPanel();
        root.Children.Add(footer);
        root.Children.Add(scroll);
        Content = root;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Sets Name as well as registering it, so the control's Name and the scope lookup agree.
    /// Returning the control lets a field be created, registered and assigned in one expression.
    /// </summary>
    private static T Register<T>(NameScope names, string name, T control) where T : Control
    {
        control.Name = name;
        names.Register(name, control);
        return control;
    }

    /// <summary>
    /// The caption docks left and takes the 150-wide label column from the "row" style. In a
    /// DockPanel the last child fills the remaining space, so callers pass right-docked extras such
    /// as a port box or browse button before the stretching text box.
    /// </summary>
    private static DockPanel Row(string label, params Control[] fields)
    {
        var row = new DockPanel { Classes = { "row" } };
        var caption = new TextBlock { Text = label };
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.AddRange(fields);
        return row;
    }

    private static TextBlock Section(string text) => new TextBlock { Classes = { "section" }, Text = text };

    /// <summary>
    /// The "row" class gives a 150 left margin, lining the box up with fields to the right of the
    /// captions.
    /// </summary>
    private static CheckBox RowCheckBox(string content, string path)
    {
        var box = new CheckBox { Classes = { "row" }, Content = content };
        box.Bind(CheckBox.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// Two-way binding writes edits back to the view-model path. A null placeholder shows no hint
    /// text.
    /// </summary>
    private static TextBox TextField(string automationName, string path, string placeholder = null)
    {
        var box = new TextBox { PlaceholderText = placeholder };
        AutomationProperties.SetName(box, automationName);
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    private static ComboBox ComboField(string automationName, string itemsPath, string selectedPath)
    {
        var box = new ComboBox();
        AutomationProperties.SetName(box, automationName);
        box.Bind(ComboBox.ItemsSourceProperty, new Binding(itemsPath));
        box.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// The range 0–65535 covers TCP ports, and format "0" shows whole numbers. The box docks right,
    /// so Row must receive it before the host box. The tooltip names the field because the row
    /// caption describes the host.
    /// </summary>
    private static FANumberBox PortField(string label, string path)
    {
        var box = new FANumberBox
        {
            Width = 110,
            Margin = new Thickness(8, 0, 0, 0),
            Minimum = 0,
            Maximum = 65535,
            SimpleNumberFormat = "0",
            SpinButtonPlacementMode = FANumberBoxSpinButtonPlacementMode.Compact
        };
        DockPanel.SetDock(box, Dock.Right);
        AutomationProperties.SetName(box, label);
        box.Bind(FANumberBox.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(box, label);
        return box;
    }

    private static Button BrowseButton()
    {
        var button = new Button { Content = "Browse…", Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(button, Dock.Right);
        return button;
    }

    /// <summary>
    /// Each template builds a fresh control per item. CreateTitle binds with no path, so the item
    /// itself goes through the converter.
    /// </summary>
    private static readonly IDataTemplate KindTemplate =
        new FuncDataTemplate<object>((_, _) => CreateTitle(Converters.KindTitle));

    private static readonly IDataTemplate EnvironmentTemplate =
        new FuncDataTemplate<object>((_, _) => CreateEnvironment());

    private static readonly IDataTemplate SupabaseModeTemplate =
        new FuncDataTemplate<object>((_, _) => CreateTitle(Converters.SupabaseModeTitle));

    /// <summary>
    /// A Binding without a path binds to the DataContext, which inside an item template is the
    /// item.
    /// </summary>
    private static TextBlock CreateTitle(IValueConverter converter)
    {
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding { Converter = converter });
        return title;
    }

    /// <summary>
    /// The 12×12 border with corner radius 6, half its size, draws a circle. Its fill comes from
    /// EnvironmentBrush applied to the item.
    /// </summary>
    private static StackPanel CreateEnvironment()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var dot = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new Avalonia.CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.Bind(Border.BackgroundProperty, new Binding { Converter = Converters.EnvironmentBrush });
        panel.Children.Add(dot);

        panel.Children.Add(CreateTitle(Converters.EnvironmentTitle));
        return panel;
    }

    /// <summary>
    /// DataContext must be a ConnectionEditorViewModel, as ShowAsync sets it; any other value makes
    /// the cast throw.
    /// </summary>
    private ConnectionEditorViewModel Vm => (ConnectionEditorViewModel)DataContext!;

    public ConnectionDialog()
    {
        InitializeComponent();

        PasteButton.Click += async (_, _) => await PasteAsync();
        BrowseFileButton.Click += async (_, _) => await PickIntoAsync(FileBox);
        BrowseCertButton.Click += async (_, _) => await PickIntoAsync(CertBox);
        BrowseKeyButton.Click += async (_, _) => await PickIntoAsync(KeyBox);
    }

    /// <summary>
    /// Fills the connection details from a connection string on the
    /// clipboard.
    /// </summary>
    private async Task PasteAsync()
    {
        // A missing top level, a missing clipboard or missing text all yield null here, which then
        // reaches ApplyConnectionString as an empty string.
        var text = await (TopLevel.GetTopLevel(this)?.Clipboard
                          ?.TryGetTextAsync() ?? Task.FromResult<string?>(null));

        if (!Vm.ApplyConnectionString(text ?? ""))
        {
            // A rejected string reuses the test result bar: TestOk false sets the severity, and
            // the non-null message opens the bar.
            Vm.TestOk = false;
            Vm.TestMessage = "That does not look like a connection string.";
        }
    }

    /// <summary>Opens a single-file picker and writes the chosen path into <paramref name="box"/>.</summary>
    private async Task PickIntoAsync(TextBox box)
    {
        var top = TopLevel.GetTopLevel(this);
        // A control not attached to a window has no storage provider, so no picker is shown.
        if (top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
        });
        // A cancelled picker returns no files. A file without a local path leaves the box
        // unchanged. Setting Text flows to the view model through the box's two-way binding.
        if (files.Count > 0)
        {
            var path = files[0].TryGetLocalPath();
            if (path is not null) box.Text = path;
        }
    }

    /// <summary>
    /// Opens the dialog for a new connection or an existing one, and saves
    /// on Save once the entries pass validation.
    /// </summary>
    public static async Task ShowAsync(Window owner, AppViewModel app, ConnectionConfig config)
    {
        var vm = new ConnectionEditorViewModel(app, config);
        // A connection counts as new when no open session has its Id, which selects the dialog
        // title.
        var isNew = !app.Sessions.Any(s => s.Id == config.Id);

        var dialog = new FAContentDialog
        {
            Title = isNew ? "New Connection" : "Edit Connection",
            Content = new ConnectionDialog { DataContext = vm },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary,
        };

        dialog.PrimaryButtonClick += (_, e) =>
        {
            // Validation returns an error message or null. Setting e.Cancel keeps the dialog open
            // so the user can correct the entry, with the message in the result bar.
            var error = vm.Validation();
            if (error is not null)
            {
                vm.TestOk = false;
                vm.TestMessage = error;
                e.Cancel = true;
                return;
            }
            // A blank or whitespace-only name is replaced by DisplayName before saving.
            if (vm.Config.Name.Trim().Length == 0)
                vm.Config.Name = vm.Config.DisplayName;
            vm.Save();
        };

        // Completes when the dialog closes. Cancel never saves, because only the primary button
        // handler calls Save.
        await dialog.ShowAsync(owner);
    }
}
