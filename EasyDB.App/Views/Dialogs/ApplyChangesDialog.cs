/*
 * Shows the SQL statements for a tab's pending edits and applies them through tab.ApplyAsync from
 * the dialog's primary button. The undo checkbox is shown and pre-checked only when the tab
 * supports saved undo, and toggling it relabels the primary button and hides any earlier error.
 * The primary handler takes a deferral while applying and cancels the close on failure, so the
 * dialog stays open with the tab's error or the exception message in an info bar. The warning text
 * depends on whether the session's dialect is Mongo.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EasyDB.App.ViewModels;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

public static class ApplyChangesDialog
{
    public static async Task ShowAsync(Window owner, TabViewModel tab, IReadOnlyList<string> sql)
    {
        var undo = new CheckBox
        {
            Content = "Keep undo history",
            IsChecked = tab.SupportsSavedUndo,
            IsVisible = tab.SupportsSavedUndo
        };
        var hint = new TextBlock
        {
            Text = tab.SupportsSavedUndo
                ? "Keeps original row values for up to 50 actions, until disconnect. Tables with triggers or cascading changes require a SQL transaction instead."
                : "Saved row undo is unavailable here. Use a transaction and Rollback to recover changes before committing.",
            TextWrapping = TextWrapping.Wrap
        };
        // Statements are joined with ";\n" and one final ";" is appended, so ["A", "B"] displays
        // as "A;\nB;".
        var preview = new TextBox
        {
            Text = string.Join(";\n", sql) + ";",
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Code,Consolas,monospace"),
            MinHeight = 90,
            MaxHeight = 200
        };
        var error = new FAInfoBar { Severity = FAInfoBarSeverity.Error, IsOpen = false, IsClosable = false };
        var copy = new Button { Content = "Copy SQL" };
        copy.Click += async (_, _) =>
        {
            var clipboard = owner?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(preview.Text ?? "");
        };
        var panel = new StackPanel { Spacing = 12, MaxWidth = 600 };
        panel.Children.Add(new TextBlock
        {
            Text = tab.Session.Dialect == EasyDB.Core.Model.SqlDialect.Mongo
                ? "MongoDB commands run in order without a transaction. Earlier commands may succeed if a later command fails. Review the collection before retrying."
                : "Runs in one transaction. If anything fails, your edits are kept.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(undo);
        panel.Children.Add(hint);
        panel.Children.Add(preview);
        panel.Children.Add(error);
        panel.Children.Add(copy);
        var dialog = new FAContentDialog
        {
            Title = $"Apply {sql.Count} {(sql.Count == 1 ? "change" : "changes")} to {tab.TableRef?.DisplayName}",
            Content = panel,
            PrimaryButtonText = "Apply Changes",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary
        };
        undo.IsCheckedChanged += (_, _) =>
        {
            error.IsOpen = false;
            dialog.PrimaryButtonText = undo.IsChecked == true
                ? "Apply Changes"
                : "Apply Without Undo";
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral keeps the dialog from closing until the apply finishes, so setting
            // e.Cancel after the await still keeps it open.
            var deferral = e.GetDeferral();
            try
            {
                var success = await tab.ApplyAsync(sql, undo.IsChecked == true);
                // On failure the dialog stays open and shows tab.Error's explanation; on success
                // it closes normally.
                e.Cancel = !success;
                error.Message = tab.Error?.Explanation;
                error.IsOpen = !success;
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                error.Message = ex.Message;
                error.IsOpen = true;
            }
            finally { deferral.Complete(); }
        };
        // Without an owner the dialog is shown unparented; its result is not used because applying
        // happens inside the button handler.
        if (owner != null)
            await dialog.ShowAsync(owner);
        else
            await dialog.ShowAsync();
    }
}
