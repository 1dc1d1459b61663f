/*
 * Asks the user to confirm running a SQL text, shown read-only in a monospace box under an
 * optional message, and returns true only when the primary button is chosen. For destructive
 * statements Cancel becomes the default button and the primary button reads "Run anyway".
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

public static class ConfirmSqlDialog
{
    public static async Task<bool> ShowAsync(Window owner, string title, string message,
        string sql, bool destructive)
    {
        var sqlPreview = new TextBox
        {
            Text = sql,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new Avalonia.Media.FontFamily("Cascadia Code,Consolas,Menlo,monospace"),
            MinHeight = 120,
            MaxHeight = 220
        };
        var panel = new StackPanel { Spacing = 8, MaxWidth = 600 };
        if (message != null)
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(sqlPreview);
        var dialog = new FAContentDialog
        {
            Title = title,
            Content = panel,
            CloseButtonText = "Cancel",
            DefaultButton = destructive ? FAContentDialogButton.Close : FAContentDialogButton.Primary,
            PrimaryButtonText = destructive ? "Run anyway" : "Run"
        };
        FAContentDialogResult result;
        if (owner != null)
            result = await dialog.ShowAsync(owner);
        else
            result = await dialog.ShowAsync();
        // Any result other than Primary, including closing the dialog without choosing a button,
        // counts as not confirmed.
        return result == FAContentDialogResult.Primary;
    }
}
