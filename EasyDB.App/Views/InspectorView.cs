using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using EasyDB.App.ViewModels;

namespace EasyDB.App.Views;

/// <summary>
/// The row inspector beside the tabs: the selected row of the current table tab, one field per
/// column. A field's edit reaches the tab the way a grid edit does, when the field loses focus
/// or Enter is pressed.
/// </summary>
public sealed class InspectorView : UserControl
{
    private readonly StackPanel _fields = new() { Spacing = 4, Margin = new Thickness(10, 0, 10, 10) };
    private TabViewModel? _tab;
    private GridRow? _row;

    public InspectorView()
    {
        var title = new TextBlock { Text = "Inspector", FontWeight = FontWeight.SemiBold, Margin = new Thickness(10, 10, 10, 8) };
        DockPanel.SetDock(title, Dock.Top);
        var border = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new DockPanel { Children = { title, new ScrollViewer { Content = _fields } } },
        };
        border.Bind(Border.BorderBrushProperty, this.GetResourceObservable("CardStrokeColorDefaultBrush"));
        Content = border;
        Rebuild();
    }

    /// <summary>The tab whose selected row is shown; the window follows the selected tab.</summary>
    public TabViewModel? Tab
    {
        get => _tab;
        set
        {
            if (_tab == value) return;
            CommitFocusedEdit();
            if (_tab is not null) _tab.PropertyChanged -= OnTabChanged;
            _tab = value;
            if (_tab is not null) _tab.PropertyChanged += OnTabChanged;
            Rebuild();
        }
    }

    /// <summary>Commits the field being edited, before the panel is hidden or the tab applies.</summary>
    public void CommitFocusedEdit()
    {
        if (_fields.Children.OfType<TextBox>().FirstOrDefault(b => b.IsFocused) is { } box) Commit(box);
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TabViewModel.SelectedRows) or nameof(TabViewModel.Result) or nameof(TabViewModel.Editable))
            Rebuild();
    }

    /// <summary>A grid edit, revert or Set NULL of the shown row updates the fields not being typed in.</summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_row is null) return;
        foreach (var box in _fields.Children.OfType<TextBox>().Where(b => !b.IsFocused))
            box.Text = _row.Cells[(int)box.Tag!];
    }

    private void Rebuild()
    {
        if (_row is not null) _row.PropertyChanged -= OnRowChanged;
        _fields.Children.Clear();
        _row = _tab?.SelectedRows.FirstOrDefault();
        if (_tab?.Result is not { } result || _row is null)
        {
            _fields.Children.Add(new TextBlock
            {
                Text = "Select a row in a table to see its fields here.", TextWrapping = TextWrapping.Wrap, Opacity = 0.6,
            });
            return;
        }
        _row.PropertyChanged += OnRowChanged;
        foreach (var column in result.Columns.Where(c => !_tab.HiddenColumns.Contains(c.Name) && c.Index < _row.Cells.Length))
        {
            // NULL shows as the placeholder of an empty field; leaving it empty keeps the NULL.
            var box = new TextBox
            {
                Text = _row.Cells[column.Index], PlaceholderText = "NULL", Tag = column.Index,
                IsReadOnly = !_tab.Editable || _row.Deleted, TextWrapping = TextWrapping.Wrap,
            };
            box.LostFocus += (_, _) => Commit(box);
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                Commit(box);
                e.Handled = true;
            };
            _fields.Children.Add(new TextBlock { Text = column.Name, FontSize = 12, Opacity = 0.7, Margin = new Thickness(0, 6, 0, 0) });
            _fields.Children.Add(box);
        }
    }

    private void Commit(TextBox box)
    {
        if (_tab is not null && _row is not null && !box.IsReadOnly)
            _tab.OnCellEdited(_row, (int)box.Tag!, box.Text);
    }
}
