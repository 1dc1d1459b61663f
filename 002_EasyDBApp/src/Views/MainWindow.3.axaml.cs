using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using EasyDB.App.ViewModels;
using FluentAvalonia.UI.Controls;
using EasyDB.App.Views.Dialogs;

namespace EasyDB.App.Views;

public partial class MainWindow : Window
{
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
