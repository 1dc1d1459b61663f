/*
 * Tree row for one table or view, exposing its name, a compact row-count label and a tooltip.
 * Counts below 1,000 show as is, 12,345 shows as "12.3K" and 2,500,000 as "2.5M". A missing
 * estimate gives an empty label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EasyDB.Core.Model;

namespace EasyDB.App.ViewModels;

public sealed partial class TableNode : ObservableObject
{
    public TableRef Ref { get; }
    public string Name => Ref.Name;
    public bool IsView => Ref.IsView;
    public long? EstimatedRows { get; }
    public string RowsText => EstimatedRows is { } n ? n switch
    {
        < 1_000 => n.ToString(),
        < 1_000_000 => $"{n / 1_000.0:0.#}K",
        _ => $"{n / 1_000_000.0:0.#}M",
    } : "";
    public string Tip => Ref.DisplayName + (EstimatedRows is { } n ? $" · ~{n:N0} rows" : "");

    public TableNode(TableInfo info)
    {
        Ref = info.Ref;
        EstimatedRows = info.EstimatedRows;
    }

    [ObservableProperty] private TabViewModel? _tab;
}
