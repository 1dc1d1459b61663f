/*
 * Builds Avalonia tab content, creating one view per tab view model on first request and reusing
 * it afterward.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Runtime.CompilerServices;
using EasyDB.App.ViewModels;

namespace EasyDB.App.Views;

/// <summary>Maps a TabViewModel to the correct view based on its type.</summary>
public sealed class TabContentSelector : IDataTemplate
{
    /// <summary>
    /// Weak keys let a cached view go once its tab is collected.
    /// </summary>
    private readonly ConditionalWeakTable<TabViewModel, Control> _views = [];

    public bool Match(object? data) => data is TabViewModel;
    /// <summary>
    /// IsTable is checked before IsPad; when neither is set, a QueryTabView is built.
    /// </summary>
    public Control? Build(object? data) => data is not TabViewModel tab ? null
        : _views.GetValue(tab, t => (Control)(t.IsTable ? new TableTabView { DataContext = t } : t.IsPad ? new QueryPadView { DataContext = t } : new QueryTabView { DataContext = t }));
}
