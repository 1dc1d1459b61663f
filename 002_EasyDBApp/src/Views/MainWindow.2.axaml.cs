using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;

namespace EasyDB.App.Views;

public partial class MainWindow : Window
{
    private void SaveLayout()
    {
        // Sizes are stored as whole numbers, rounded by the "0" format.
        App.Store.SetSetting("window.width", Width.ToString("0"));
        App.Store.SetSetting("window.height", Height.ToString("0"));
        if (App.ShowTables)
            App.Store.SetSetting("sidebar.width", (Main.ColumnDefinitions[0].ActualWidth + (App.ShowConnections ? 0 : 210)).ToString("0"));
        if (InspectorPane.IsVisible)
            App.Store.SetSetting("inspector.width", Main.ColumnDefinitions[4].ActualWidth.ToString("0"));
        if (App.ShowBottom)
            App.Store.SetSetting("bottom.height", Centre.RowDefinitions[3].ActualHeight.ToString("0"));
    }

    private void Root_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Resizing only starts for a left press on a window that is neither maximized nor
        // minimized.
        if (WindowState != WindowState.Normal || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var point = e.GetPosition(this);
        const double border = 6;
        bool left = point.X < border, right = point.X > Bounds.Width - border;
        bool top = point.Y < border, bottom = point.Y > Bounds.Height - border;
        // Corners are tested before single edges, so a press within 6 pixels of both the left and
        // top borders resizes north-west rather than west.
        WindowEdge? edge = left && top ? WindowEdge.NorthWest : right && top ? WindowEdge.NorthEast : left && bottom ? WindowEdge.SouthWest : right && bottom ? WindowEdge.SouthEast : left ? WindowEdge.West : right ? WindowEdge.East : top ? WindowEdge.North : bottom ? WindowEdge.South : null;
        if (edge is not null) { BeginResizeDrag(edge.Value, e); e.Handled = true; }
    }
}
