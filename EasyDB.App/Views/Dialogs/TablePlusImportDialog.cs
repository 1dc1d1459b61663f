/*
 * Builds a modal dialog that reads a .tableplusconnection export and saves the connections the
 * user selects from it. The user first picks a file and types the export password. A preview then
 * decodes the export off the UI thread and shows one checkbox per connection found. The primary
 * button stores each selected connection's secrets and config and opens a session for it. All
 * handlers share the captured candidates list. Any change to the file or password calls Reset, so
 * only a preview of the current inputs can be imported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

/// <summary>Import one or more database connections from a TablePlus export.</summary>
public static class TablePlusImportDialog
{
    public static async Task ShowAsync(Window owner, AppViewModel app)
    {
        TextBox path = new() { IsReadOnly = true, PlaceholderText = "Choose a .tableplusconnection export", MinWidth = 390 };
        TextBox password = new() { PasswordChar = '•', PlaceholderText = "Export password" };
        Button choose = new() { Content = "Choose file…" }, load = new() { Content = "Preview connections" };
        TextBlock message = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        StackPanel candidatesPanel = new() { Spacing = 10 };
        StackPanel panel = new() { Width = 560, Spacing = 12 }; 
        DockPanel file = new() { LastChildFill = true };
        DockPanel.SetDock(choose, Dock.Right);
        choose.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        file.Children.Add(choose);
        file.Children.Add(path);
        panel.Children.Add(new TextBlock { Text = "Export connections from TablePlus with passwords included, then choose the connections to import.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(file);
        panel.Children.Add(new TextBlock { Text = "Export password" });
        panel.Children.Add(password);
        panel.Children.Add(load);
        panel.Children.Add(message);
        panel.Children.Add(new ScrollViewer { MaxHeight = 330, Content = candidatesPanel });
        FAContentDialog dialog = new() { Title = "Import from TablePlus", Content = panel, PrimaryButtonText = "Import selected", CloseButtonText = "Cancel", IsPrimaryButtonEnabled = false };
        IReadOnlyList<TablePlusCandidate> candidates = [];

        // Empties the preview and disables Import. It runs on a password edit, on a new file
        // choice, at the start of every preview and after a failed save, so stale candidates can
        // never be imported.
        void Reset()
        {
            candidates = [];
            candidatesPanel.Children.Clear();
            dialog.IsPrimaryButtonEnabled = false;
        }
        // Candidates decoded with the old password no longer match the typed one, so the preview
        // is discarded on every keystroke.
        password.TextChanged += (_, _) => Reset();
        choose.Click += async (_, _) =>
        {
            System.Collections.Generic.IEnumerable<IStorageItem> chosen = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import TablePlus connections", AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("TablePlus export") { Patterns = ["*.tableplusconnection"] }]
            });
            // A cancelled picker gives an empty list and a non-local item gives a null path, so in
            // both cases the pattern fails and the current path and preview stay as they are.
            if (chosen.FirstOrDefault()?.TryGetLocalPath() is string selected)
            {
                path.Text = selected;
                Reset();
                message.Text = "";
            }
        };
        load.Click += async (_, _) =>
        {
            // Inputs are locked so the file and password cannot change while the load runs; the
            // finally block unlocks them even on the early return below.
            Reset(); load.IsEnabled = false; choose.IsEnabled = false; password.IsEnabled = false;
            try
            {
                // The control values are copied into locals here on the UI thread, because the
                // lambda passed to Task.Run runs on the thread pool.
                string selectedPath = path.Text ?? "", exportPassword = password.Text;
                if (selectedPath.Length == 0) { message.Text = "Choose a TablePlus export first."; return; }
                candidates = await Task.Run(() => TablePlusImport.Load(selectedPath, exportPassword));
                foreach (TablePlusCandidate candidate in candidates)
                {
                    // A candidate that matches a saved session starts unticked but stays
                    // selectable, so the user can still import a duplicate on purpose.
                    bool alreadyImported = app.Sessions.Any(s => candidate.Matches(s.Config));
                    if (alreadyImported) candidate.Include = false;
                    StackPanel item = new() { Spacing = 2 };
                    CheckBox check = new()
                    {
                        Content = $"{candidate.Config.DisplayName} · {candidate.Driver}",
                        IsChecked = candidate.Include,
                        IsEnabled = ConnectionEditorViewModel.SupportedKinds.Contains(candidate.Config.Kind) && candidate.Note?.EndsWith("is not supported.") != true
                    };
                    // Each toggle rechecks the whole list, so Import is enabled whenever at least
                    // one candidate is ticked.
                    check.IsCheckedChanged += (_, _) =>
                    {
                        candidate.Include = check.IsChecked == true;
                        dialog.IsPrimaryButtonEnabled = candidates.Any(c => c.Include);
                    };
                    item.Children.Add(check);
                    // For an already saved connection, this message is shown instead of the
                    // candidate's own note.
                    string? detail = alreadyImported ? "Already saved; select to import another copy." : candidate.Note;
                    if (detail is not null) item.Children.Add(new TextBlock { Text = detail, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(28, 0, 0, 0) });
                    candidatesPanel.Children.Add(item);
                }
                message.Text = candidates.Count == 0 ? "The export contains no connections." : $"{candidates.Count} connection(s) found." + (OperatingSystem.IsWindows() ? " Secrets are saved with Windows credential protection." : "");
                dialog.IsPrimaryButtonEnabled = candidates.Any(c => c.Include);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or CryptographicException)
            {
                // FormatException messages are shown as they are; I/O, permission and
                // cryptographic failures get one generic hint.
                message.Text = ex is FormatException ? ex.Message : "The export could not be read. Check file permissions and export it again.";
            }
            finally { load.IsEnabled = true; choose.IsEnabled = true; password.IsEnabled = true; }
        };
        // For each ticked candidate, three secrets are written and then the config is saved. A
        // session is added only after all four succeed, so a failure stops the loop at that
        // candidate.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            int imported = 0;
            try
            {
                foreach (TablePlusCandidate candidate in candidates.Where(c => c.Include))
                {
                    ConnectionConfig config = candidate.Config;
                    try
                    {
                        app.Secrets.Set(SecretAccount.DbPassword(config.Id), candidate.DatabasePassword);
                        app.Secrets.Set(SecretAccount.SshPassword(config.Id), candidate.SshPassword);
                        app.Secrets.Set(SecretAccount.SshPassphrase(config.Id), candidate.SshPassphrase);
                        app.Store.Save(config);
                    }
                    catch { app.Store.Delete(config.Id); throw; }
                    app.Sessions.Add(new SessionViewModel(config, app));
                    // Unticking marks the candidate as done, so it is not counted among the ones
                    // still to import.
                    candidate.Include = false;
                    imported++;
                }
            }
            catch (Exception)
            {
                // Imported sessions are already on screen and will not be
                // imported again. Keep the dialog open so the user does not
                // discard the rest of an interrupted batch.
                e.Cancel = true;
                // The preview must be rebuilt before a retry. For example, if the third of five
                // fails, imported is 2 and the message reports two saved.
                Reset();
                message.Text = $"{imported} connection(s) imported. The remaining connections could not be saved. Check local storage permissions and preview again.";
            }
        };
        await dialog.ShowAsync(owner);
        password.Text = ""; // Do not retain the export key after the dialog closes.
        // Drops the candidates, which hold the decoded passwords, once the dialog has closed.
        candidates = [];
    }
}
