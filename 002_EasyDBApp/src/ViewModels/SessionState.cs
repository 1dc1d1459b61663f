using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyDB.App.Controls;
using EasyDB.App.Security;
using EasyDB.App.Services;
using EasyDB.Core.Connections;
using EasyDB.Core.Models;
using EasyDB.Core.Serialization;
using EasyDB.Core.SqlText;

namespace EasyDB.App.ViewModels;

/// <summary>
/// Disconnected is the zero member, so a default SessionState starts disconnected, distinct from
/// Failed.
/// </summary>
public enum SessionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed
}
