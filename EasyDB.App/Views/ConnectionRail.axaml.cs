using Avalonia.Controls;
using Avalonia.Interactivity;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views;

/// <summary>
/// The saved connections, one tile each with its name, engine, environment and state. Selecting
/// a tile selects the session; "+" and Edit ask the sidebar to open the connection editor.
/// </summary>
public partial class ConnectionRail : UserControl
{
    /// <summary>Raised with the config to edit; a config no session has is a new connection.</summary>
    public event Action<ConnectionConfig>? EditRequested;

    private AppViewModel App => (AppViewModel)DataContext!;

    public ConnectionRail()
    {
        InitializeComponent();
        AddButton.Click += (_, _) => EditRequested?.Invoke(ConnectionConfig.Create(DatabaseKind.Postgres, ""));
        ExpandButton.Click += (_, _) => App.RailExpanded = !App.RailExpanded;
    }

    /// <summary>Asks first, then forgets the connection: its session, stored config, workspace and
    /// saved passwords. The database itself is not touched.</summary>
    public static async Task DeleteAsync(Window owner, AppViewModel app, SessionViewModel session)
    {
        var confirm = new FAContentDialog
        {
            Title = $"Delete {session.DisplayName}?",
            Content = "The connection, its saved passwords and its tabs are removed from EasyDB. The database itself is not changed.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Close,
        };
        if (await confirm.ShowAsync(owner) == FAContentDialogResult.Primary)
            app.DeleteSession(session);
    }

    private static SessionViewModel? SessionOf(object? sender) => (sender as Control)?.DataContext as SessionViewModel;

    private async void Connect_Click(object? sender, RoutedEventArgs e)
    {
        if (SessionOf(sender) is { } session) await session.ConnectAsync();
    }

    private void Disconnect_Click(object? sender, RoutedEventArgs e) => SessionOf(sender)?.Disconnect();

    private void Edit_Click(object? sender, RoutedEventArgs e)
    {
        if (SessionOf(sender) is { } session) EditRequested?.Invoke(session.Config);
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (SessionOf(sender) is { } session && TopLevel.GetTopLevel(this) is Window owner)
            await DeleteAsync(owner, App, session);
    }

    private void MoveUp_Click(object? sender, RoutedEventArgs e)
    {
        if (SessionOf(sender) is { } session) App.MoveSession(session, -1);
    }

    private void MoveDown_Click(object? sender, RoutedEventArgs e)
    {
        if (SessionOf(sender) is { } session) App.MoveSession(session, 1);
    }
}
