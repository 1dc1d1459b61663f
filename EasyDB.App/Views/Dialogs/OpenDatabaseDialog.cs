/*
 * Builds two modal FluentAvalonia dialogs in code. The database picker fills its list from the
 * session's schema names that contain the search text, and re-filters on each keystroke while
 * trying to keep a sensible selection. It closes only once the session's database switch succeeds.
 * The name prompt enables OK only for non-blank text and hands back the trimmed value.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using FluentAvalonia.UI.Controls;
using EasyDB.App.ViewModels;

namespace EasyDB.App.Views.Dialogs;

/// <summary>
/// A searchable, scrollable list of the session's databases. Picking one and pressing
/// Open switches the session to it; a failed switch keeps the dialog open and shows the error.
/// </summary>
public static class OpenDatabaseDialog
{
    public static async Task ShowAsync(Window owner, SessionViewModel session)
    {
        var search = new TextBox { PlaceholderText = "Search databases" };
        var list = new ListBox { MinHeight = 240, MaxHeight = 320, SelectionMode = SelectionMode.Single };
        var error = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };

        void Refresh()
        {
            // Read before ItemsSource is replaced, so the user's pick can be restored after
            // re-filtering.
            var picked = list.SelectedItem as string;
            var databases = session.Schemas.Select(s => s.Name)
                .Where(n => n.Contains(search.Text ?? "", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();

            list.ItemsSource = databases;
            // Selection falls back from the previous pick to the session's current database, then
            // to the first match. If the search matches nothing, for example "zz", it is null,
            // which disables Open.
            list.SelectedItem = databases.Contains(picked ?? "") ? picked
                : databases.Contains(session.SelectedDatabase ?? "") ? session.SelectedDatabase
                : databases.FirstOrDefault();
        }

        Refresh();
        search.TextChanged += (_, _) => Refresh();

        var dialog = new FAContentDialog
        {
            Title = "Open Database",
            Content = new StackPanel { Width = 400, Spacing = 12, Children = { search, list, error } },
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary
        };
        dialog.Opened += (_, _) => search.Focus();
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is string;
        // Set once by hand because the first Refresh ran before the SelectionChanged handler was
        // attached.
        dialog.IsPrimaryButtonEnabled = list.SelectedItem is string;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            if (list.SelectedItem is not string databaseName) { args.Cancel = true; return; }

            // The deferral keeps the dialog open while the switch is awaited. Setting Cancel on
            // failure then stops it from closing.
            var deferral = args.GetDeferral();
            // Locking the inputs stops the selection from changing during the switch.
            search.IsEnabled = list.IsEnabled = false;
            try { await session.SelectDatabaseAsync(databaseName); }
            catch (Exception ex)
            {
                args.Cancel = true;
                error.Text = ex.Message;
                error.IsVisible = true;
            }
            finally
            {
                search.IsEnabled = list.IsEnabled = true;
                deferral.Complete();
            }
        };
        // Refuses every close, including Cancel, while the session reports a switch in progress.
        dialog.Closing += (_, e) => { if (session.SwitchingDatabase) e.Cancel = true; };

        await dialog.ShowAsync(owner);
        // Runs after the dialog closes, whichever button ended it.
        session.DatabasePickerRequested = false;
    }
}

/// <summary>
/// A one-field name prompt. Returns the trimmed value, or null if cancelled.
/// </summary>
public static class PromptDialog
{
    public static async Task<string?> ShowAsync(Window? owner, string title, string placeholder, string initial = "")
    {
        var box = new TextBox { Text = initial, PlaceholderText = placeholder, MinWidth = 360 };
        var dialog = new FAContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary,
            IsPrimaryButtonEnabled = initial.Trim().Length > 0
        };
        // Whitespace-only text such as "   " counts as empty and keeps OK disabled.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = (box.Text ?? "").Trim().Length > 0;
        dialog.Opened += (_, _) => box.Focus();
        var result = owner is not null ? await dialog.ShowAsync(owner) : await dialog.ShowAsync();
        // Any result other than Primary, such as Cancel, yields null. Text like " orders " comes
        // back as "orders".
        return result == FAContentDialogResult.Primary ? box.Text?.Trim() : null;
    }
}
