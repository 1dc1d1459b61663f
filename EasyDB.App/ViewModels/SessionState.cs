using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyDB.App.Controls;
using EasyDB.App.Services;

namespace EasyDB.App.ViewModels;

/// <summary>
/// Disconnected is the zero member, so a default SessionState starts disconnected, distinct from
/// Failed. Failed differs from Disconnected: auto-connect starts only from Disconnected, while
/// ConnectAsync accepts both.
/// </summary>
public enum SessionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed
}
