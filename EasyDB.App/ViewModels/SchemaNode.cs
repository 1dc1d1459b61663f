/*
 * Tree node for one schema, holding its table nodes and an observable expanded flag. Each later
 * change to IsExpanded calls the optional callback with this node. The constructor sets the
 * backing field directly, so the initial value does not call it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyDB.App.ViewModels;

public sealed partial class SchemaNode : ObservableObject
{
    private readonly Action<SchemaNode>? _expandedChanged;

    public string Name { get; }
    public ObservableCollection<TableNode> Tables { get; }

    public SchemaNode(string name, IEnumerable<TableNode> tables, bool isExpanded = true,
        Action<SchemaNode>? expandedChanged = null)
    {
        Name = name;
        Tables = new(tables);
        _isExpanded = isExpanded;
        _expandedChanged = expandedChanged;
    }

    [ObservableProperty]
    private bool _isExpanded;
    partial void OnIsExpandedChanged(bool value) => _expandedChanged?.Invoke(this);
}
