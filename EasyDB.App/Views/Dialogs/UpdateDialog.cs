/*
 * Runs an update flow in a dialog through one button that advances a step on each click: check for
 * a release, then download and verify it, then start the installer. The captured update and
 * installer values record progress; each step runs only when the previous one has produced its
 * value, then returns, so a failed step can be retried on the next click. Closing the dialog
 * cancels any pending work, disposes the updater and deletes a downloaded installer that was never
 * launched. The result tells the caller whether an install started.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using EasyDB.App.Services;
using EasyDB.App.ViewModels;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

public static class UpdateDialog
{
    /// <summary>Returns true after an install has started because the app must exit immediately.</summary>
    public static async Task<bool> ShowAsync(Window owner, AppViewModel app, Action? commitFocusedEdits = null)
    {
        TextBlock status = new()
        {
            Text = $"Installed version: {WindowsUpdater.CurrentVersion}",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        TextBox notes = new()
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxHeight = 180,
            IsVisible = false
        };
        ProgressBar progress = new() { Minimum = 0, Maximum = 100, IsVisible = false };
        AutomationProperties.SetName(progress, "Update download progress");
        AutomationProperties.SetName(notes, "Release notes");
        Button action = new() { Content = "Check for Updates", Classes = { "accent" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        StackPanel panel = new() { Spacing = 12, MinWidth = 360, MaxWidth = 480 };
        panel.Children.Add(status);
        panel.Children.Add(notes);
        panel.Children.Add(progress);
        panel.Children.Add(action);
        panel.Children.Add(new TextBlock
        {
            Text = "Updates use a signed release manifest and a verified download. Your saved connections and settings stay in local storage.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12
        });
        FAContentDialog dialog = new() { Title = "plainDB Updates", Content = panel, CloseButtonText = "Close" };
        using CancellationTokenSource cancellation = new();
        // State kept across clicks: the updater is created on first use, update stays null until a
        // release is found, and installer holds the downloaded file path.
        WindowsUpdater? updater = null;
        Services.WindowsUpdate? update = null;
        string? installer = null;
        bool launched = false;
        bool busy = false;
        action.Click += async (_, _) =>
        {
            // Guards against re-entry while an awaited step is still running.
            if (busy) return;
            busy = true; action.IsEnabled = false;
            try
            {
                // On other platforms this returns before an updater exists, so every click only
                // repeats this message.
                if (!OperatingSystem.IsWindows())
                {
                    status.Text = "Windows updates can only be installed on Windows.";
                    return;
                }
                updater ??= new WindowsUpdater();
                if (update is null)
                {
                    status.Text = "Checking for updates…";
                    update = await updater.CheckAsync(cancellation.Token);
                    // A null result means nothing newer; update stays null, so the next click
                    // checks again.
                    if (update is null) { status.Text = $"plainDB {WindowsUpdater.CurrentVersion} is up to date."; return; }
                    // Bytes divided by 1,048,576 with one decimal; for example, 52,428,800 bytes
                    // shows as 50.0 MB.
                    status.Text = $"plainDB {update.Version} is available ({update.Size / 1_048_576.0:F1} MB).";
                    notes.Text = update.Notes;
                    notes.IsVisible = update.Notes.Length > 0;
                    action.Content = "Download Update";
                    return;
                }
                if (installer is null)
                {
                    status.Text = "Downloading and verifying the update…";
                    progress.IsVisible = true;
                    // The download reports fractions from 0 to 1, which are scaled to the bar's
                    // range of 0 to 100.
                    installer = await updater.DownloadAsync(update, new Progress<double>(v => progress.Value = v * 100), cancellation.Token);
                    status.Text = "Download verified. Finish database operations and apply or discard edits before installing.";
                    action.Content = "Install and Restart";
                    return;
                }
                commitFocusedEdits?.Invoke();
                // The restart blocker and workspace persistence are passed as delegates, so
                // StartInstallerAsync decides when to evaluate them.
                await updater.StartInstallerAsync(
                    installer,
                    update,
                    () => WorkspaceSafety.RestartBlocker(app),
                    () => { foreach (SessionViewModel session in app.Sessions) session.PersistWorkspace(); },
                    cancellation.Token);
                // Set only when StartInstallerAsync returns without throwing; hiding the dialog
                // ends the awaited ShowAsync below.
                launched = true;
                dialog.Hide();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                status.Text = ex is System.Net.Http.HttpRequestException
                    ? "The release feed could not be reached. Check your connection and try again."
                    : ex.Message;
            }
            finally
            {
                // State moves forward only on success, so re-enabling the button here lets the
                // failed step be retried.
                busy = false; action.IsEnabled = true;
            }
        };
        try { await dialog.ShowAsync(owner); }
        finally
        {
            // Stops a check or download that is still running when the dialog closes.
            await cancellation.CancelAsync();
            updater?.Dispose();
            // A launched installer is left in place for the running install; otherwise the
            // download is removed, and an IOException while deleting is ignored.
            if (!launched && installer is not null)
                try { File.Delete(installer); } catch (IOException) { }
        }
        return launched;
    }
}
