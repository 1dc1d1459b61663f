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

namespace EasyDB.App.Views.Dialogs;

/// <summary>
/// New / edit connection. Hosted in a FluentAvalonia content dialog
/// (Save · Cancel) and shown over the main window via <see cref="ShowAsync"/>.
/// </summary>
public partial class ConnectionDialog : UserControl
{
    /// <summary>
    /// DataContext must be set to a ConnectionEditorViewModel before any handler runs, as ShowAsync
    /// does.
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
        // With no top level or no clipboard, the text is null and is then treated as an empty
        // string.
        var text = await (TopLevel.GetTopLevel(this)?.Clipboard
                          ?.TryGetTextAsync() ?? Task.FromResult<string?>(null));

        if (!Vm.ApplyConnectionString(text ?? ""))
        {
            // The failure reuses the test-result message area rather than a separate error field.
            Vm.TestOk = false;
            Vm.TestMessage = "That does not look like a connection string.";
        }
    }

    /// <summary>Opens a single-file picker and writes the chosen path into <paramref name="box"/>.</summary>
    private async Task PickIntoAsync(TextBox box)
    {
        var top = TopLevel.GetTopLevel(this);
        // Without a top level there is no storage provider, so the picker cannot open.
        if (top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
        });
        if (files.Count > 0)
        {
            // Files with no local path are ignored, leaving the box unchanged.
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
        // A config counts as existing only if an open session shares its Id; any other Id gets the
        // "New Connection" title.
        var isNew = !app.Sessions.Any(s => s.Id == config.Id);

        var dialog = new FAContentDialog
        {
            Title = isNew ? "New Connection" : "Edit Connection",
            Content = new ConnectionDialog { DataContext = vm },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary,
        };

        // Setting e.Cancel keeps the dialog open so the user can correct the entries; Save runs
        // only after validation returns null.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            var error = vm.Validation();
            if (error is not null)
            {
                vm.TestOk = false;
                vm.TestMessage = error;
                e.Cancel = true;
                return;
            }
            // A blank or whitespace-only name falls back to DisplayName, so a saved connection
            // always has a name.
            if (vm.Config.Name.Trim().Length == 0)
                vm.Config.Name = vm.Config.DisplayName;
            vm.Save();
        };

        await dialog.ShowAsync(owner);
    }
}
