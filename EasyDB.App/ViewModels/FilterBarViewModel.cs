using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyDB.Core.Model;

namespace EasyDB.App.ViewModels;

/// <summary>
/// Filter bar state for one tab. The user builds conditions in groups: each group combines its
/// conditions with AND or OR. Apply hands the groups to the tab, so the UI never holds SQL
/// fragments unless the user switches to raw SQL editing.
/// </summary>
public sealed partial class FilterBarViewModel : ObservableObject
{
    private readonly TabViewModel _tab;

    /// <summary>The tab this filter bar belongs to; the filter bar hands it to the group-query
    /// dialog.</summary>
    internal TabViewModel Tab => _tab;

    /// <summary>
    /// Whether grouping is available. It is not offered on MongoDB, which has no SQL to group with.
    /// </summary>
    public bool CanGroup => _tab.Session.Dialect != SqlDialect.Mongo;

    /// <summary>The filter groups. Empty means no structured filter (e.g. a raw filter or none).</summary>
    public ObservableCollection<FilterGroupViewModel> Groups { get; }

    /// <summary>
    /// Reads only the first group, which is enough because ApplyWithAsync gives every group the
    /// same IsOr. With no groups the label is "Apply (AND)".
    /// </summary>
    public string ApplyLabel => Groups.FirstOrDefault()?.IsOr == true ? "Apply (OR)" : "Apply (AND)";

    /// <summary>The SQL preview: the query the tab will run (see TabViewModel.PageSql).</summary>
    public string SqlPreview => _tab.PageSql;
    public void RefreshPreview() => OnPropertyChanged(nameof(SqlPreview));
    public bool HasManyGroups => Groups.Count > 1;

    public IReadOnlyList<FilterOp> Ops { get; } = Enum.GetValues<FilterOp>();
    [ObservableProperty]
    private IReadOnlyList<string> _columnNames = Array.Empty<string>();

    public FilterBarViewModel(TabViewModel tab)
    {
        _tab = tab;
        // A tab holding several groups from the older two level model cannot be
        // shown as combining conditions, so fold it into one editable SQL fragment.
        if (tab.State.FilterGroups.Count > 1)
        {
            // Read WhereClause before clearing, while the groups can still render it. Otherwise
            // the old filter would be lost.
            tab.State.RawWhere = tab.WhereClause ?? "";
            tab.State.FilterGroups.Clear();
        }
        // Set after the fold above, so a folded multi-group tab opens in raw SQL mode.
        _showRaw = tab.State.RawWhere.Length > 0;

        Groups = new ObservableCollection<FilterGroupViewModel>(tab.State.FilterGroups.Select(g => new FilterGroupViewModel(g, this)));
        // Follows the groups themselves, covering groups added or removed anywhere.
        Groups.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasManyGroups));
        // Backing fields are assigned directly so the On*Changed hooks don't run mid-construction.
        // Those hooks would write back into State or add a condition.
        _isOr = tab.State.GroupConjunction == Conjunction.Or;
        _rawWhere = tab.State.RawWhere;
        _visible = tab.State.HasFilters || tab.State.RawWhere.Length > 0;
    }

    public void RefreshColumns()
    {
        ColumnNames = _tab.ColumnsInfo.Select(c => c.Name).ToList();
        OnPropertyChanged(nameof(CanGroup));
        foreach (var filter in Groups.SelectMany(g => g.Filters)) filter.NotifyColumnOptions();
    }

    [ObservableProperty] private bool _isOr;
    [ObservableProperty] private string _rawWhere;
    [ObservableProperty] private bool _visible;
    [ObservableProperty] private bool _showRaw;

    [RelayCommand]
    public void AddCondition()
    {
        // A new condition always joins the first group; a group is created only when none exist.
        if (Groups.Count == 0) AddGroup(); else Groups[0].AddFilter();
        Visible = true;
    }

    [RelayCommand]
    public Task ApplyAndAsync() => ApplyWithAsync(false);
    [RelayCommand]
    public Task ApplyOrAsync() => ApplyWithAsync(true);

    private Task ApplyWithAsync(bool isOr)
    {
        foreach (var g in Groups) g.IsOr = isOr;
        OnPropertyChanged(nameof(ApplyLabel));
        return ApplyAsync();
    }

    /// <summary>Adds a filter group holding one empty condition.</summary>
    [RelayCommand]
    public void AddGroup()
    {
        var model = new FilterGroup();
        // The model goes into State before the view model is added, keeping State.FilterGroups and
        // Groups in the same order.
        _tab.State.FilterGroups.Add(model);
        var vm = new FilterGroupViewModel(model, this);
        vm.AddFilter();
        Groups.Add(vm);
        Visible = true;
    }

    [RelayCommand]
    public Task RemoveGroupAsync(FilterGroupViewModel g)
    {
        // Removes from both State and Groups, then re-applies so the grid stops using the removed
        // group at once.
        _tab.State.FilterGroups.Remove(g.Model);
        Groups.Remove(g);
        return ApplyAsync();
    }

    [RelayCommand]
    public Task ClearAsync()
    {
        _tab.State.FilterGroups.Clear();
        Groups.Clear();
        RawWhere = "";
        ShowRaw = false;
        OnPropertyChanged(nameof(ApplyLabel));
        return ApplyAsync();
    }

    /// <summary>
    /// Refreshes the SQL preview and applies the filters to the tab.
    /// </summary>
    [RelayCommand]
    public Task ApplyAsync()
    {
        // The preview is refreshed before the tab runs the query, so it shows the SQL being
        // applied.
        RefreshPreview();
        return _tab.ApplyFiltersAsync();
    }

    [RelayCommand]
    public void EditAsSql()
    {
        // Seed the fragment with whatever the structured filters rendered (so nothing is lost),
        // then drop the structured groups. With the groups gone, it's plain text: free to edit.
        RawWhere = _tab.WhereClause ?? "";
        _tab.State.FilterGroups.Clear();
        Groups.Clear();
        ShowRaw = true;
        OnPropertyChanged(nameof(ApplyLabel));
    }

    partial void OnIsOrChanged(bool value) => _tab.State.GroupConjunction = value ? Conjunction.Or : Conjunction.And;
    partial void OnRawWhereChanged(string value) => _tab.State.RawWhere = value;
    partial void OnVisibleChanged(bool value)
    {
        // Opening an empty bar adds one starter condition. AddCondition sets Visible to true
        // again, which is already true, so this hook does not run a second time.
        if (value && Groups.Count == 0 && RawWhere.Length == 0) AddCondition();
        OnPropertyChanged(nameof(SqlPreview));
    }
}
