using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EasyDB.App.Services;
using EasyDB.App.ViewModels;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views.Dialogs;

/// <summary>
/// The license: trial status, the key box and Activate, and Purchase in the system browser.
/// </summary>
public static class LicenseDialog
{
    /// <summary>The purchase page, on the host that activates licenses.</summary>
    private const string PurchasePage = "https://activation.example/purchase";

    /// <summary>Opens the purchase page in the system browser.</summary>
    public static void Purchase()
    {
        try { Process.Start(new ProcessStartInfo(PurchasePage) { UseShellExecute = true }); }
        catch (Exception ex) { FileLog.Write($"Could not open {PurchasePage}: {ex.Message}"); }
    }

    /// <summary>Shows the license state and activates the key entered; the dialog closes once the
    /// license is active, and stays open with the error otherwise.</summary>
    public static async Task ShowAsync(Window owner, LicenseViewModel license)
    {
        var status = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        var key = new TextBox { PlaceholderText = "License key", MinWidth = 360 };
        var error = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };
        var busy = new FAProgressRing { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Left };
        var dialog = new FAContentDialog
        {
            Title = "EasyDB License",
            Content = new StackPanel { Spacing = 10, MaxWidth = 440, Children = { status, detail, key, busy, error } },
            PrimaryButtonText = "Activate",
            SecondaryButtonText = "Purchase",
            CloseButtonText = "Close",
            DefaultButton = FAContentDialogButton.Primary,
        };
        void Refresh()
        {
            status.Text = license.Status;
            detail.Text = license.Licensed ? "Thank you for supporting EasyDB."
                : license.DaysRemaining > 0 ? $"{license.DaysRemaining} {(license.DaysRemaining == 1 ? "day" : "days")} left in your free trial. Enter a license key to keep connecting after it ends."
                : "The trial has ended. Enter a license key to connect to databases again.";
            error.Text = license.StorageError ?? license.Error ?? "";
            error.IsVisible = error.Text.Length > 0;
            busy.IsVisible = busy.IsActive = license.Busy;
            key.IsEnabled = dialog.IsPrimaryButtonEnabled = !license.Busy;
        }
        void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();
        license.PropertyChanged += OnChanged;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                await license.ActivateAsync(key.Text ?? "");
                // The dialog stays open until the license is active, so the error stays readable.
                args.Cancel = !license.Licensed;
            }
            finally { deferral.Complete(); }
        };
        dialog.SecondaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            Purchase();
        };
        Refresh();
        try { await dialog.ShowAsync(owner); }
        finally { license.PropertyChanged -= OnChanged; }
    }
}
