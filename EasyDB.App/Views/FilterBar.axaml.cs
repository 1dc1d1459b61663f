/*
 * Code-behind for a filter bar: its button opens a group-query dialog for the view model's tab,
 * Enter in any text box applies the filter, and callers can reveal and focus the raw WHERE editor.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;

namespace EasyDB.App.Views;

public partial class FilterBar : UserControl
{
    public FilterBar()
    {
        InitializeComponent();
        GroupQueryButton.Click += async (_, _) =>
        {
            // The dialog opens only when grouping is allowed and the control sits in a Window.
            if (DataContext is FilterBarViewModel vm && vm.CanGroup
                && TopLevel.GetTopLevel(this) is Window win)
                await GroupQueryDialog.ShowAsync(win, vm.Tab);
        };
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && e.Source is TextBox
                && DataContext is FilterBarViewModel vm)
            {
                // Marking Enter handled stops ancestors from reacting, and the apply runs without
                // being awaited.
                e.Handled = true;
                _ = vm.ApplyAsync();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>Reveal the raw-WHERE editor and focus it.</summary>
    public void FocusRawWhere()
    {
        if (DataContext is FilterBarViewModel vm) vm.ShowRaw = true;   // make the editor visible
        RawWhereBox.Focus();
        // Puts the caret after existing text, or at 0 when Text is null.
        RawWhereBox.CaretIndex = RawWhereBox.Text?.Length ?? 0;
    }
}
