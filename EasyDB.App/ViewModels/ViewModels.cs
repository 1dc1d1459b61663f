/*
 * Supplies Avalonia binding converters that turn environment colours, database kinds, nullable
 * cell values, history entries and flags into brushes, badges and text, plus the view models for
 * filter rows and filter groups. FilterGroupViewModel wraps a FilterGroup model and builds one
 * FilterViewModel per model Filter. Each FilterViewModel copies its model's values into observable
 * fields and writes every later change straight back, so the model follows the UI. Adding or
 * removing a filter updates the model list and the observable collection together, and column
 * choices come from the owning FilterBarViewModel.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Channels;
using System.Text.Json.Serialization;
using AvaloniaEdit.Document;
using EasyDB.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyDB.Core.Model;
using EasyDB.Core.Store;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace EasyDB.App.ViewModels;

// ============================================================
// Value converters & helpers
// ============================================================
public static class Converters
{
    // ---- environment colour cues (gray | green | blue | teal | yellow | red) ----
    private static readonly SolidColorBrush Neutral = new SolidColorBrush(Colors.Gray, 0.20); // None / not ENV
    /// <summary>
    /// Background tints are drawn at 22% opacity (28% for yellow), while the matching text brushes
    /// below are opaque.
    /// </summary>
    private static readonly SolidColorBrush Green  = new SolidColorBrush(Color.Parse("#22A06B"), 0.22);
    private static readonly SolidColorBrush Yellow = new SolidColorBrush(Color.Parse("#E5A50A"), 0.28);
    private static readonly SolidColorBrush Red    = new SolidColorBrush(Color.Parse("#D93025"), 0.22);
    private static readonly SolidColorBrush Blue   = new SolidColorBrush(Color.Parse("#3B82F6"), 0.22);
    private static readonly SolidColorBrush Teal   = new SolidColorBrush(Color.Parse("#0E9AA7"), 0.22);
    // opaque colour of the ENV label itself
    private static readonly SolidColorBrush GreenText  = new SolidColorBrush(Color.Parse("#1E7F55"));
    private static readonly SolidColorBrush YellowText = new SolidColorBrush(Color.Parse("#9A6B00"));
    private static readonly SolidColorBrush RedText    = new SolidColorBrush(Color.Parse("#B3261E"));
    private static readonly SolidColorBrush BlueText   = new SolidColorBrush(Color.Parse("#1D4ED8"));
    private static readonly SolidColorBrush TealText   = new SolidColorBrush(Color.Parse("#0B7A85"));

    /// <summary>
    /// Every value not listed here, None included, falls through to the gray Neutral tint.
    /// </summary>
    public static readonly FuncValueConverter<EnvironmentColor, IBrush> EnvironmentBrush =
        new(c => c switch
        {
            EnvironmentColor.Green  => Green,
            EnvironmentColor.Yellow => Yellow,
            EnvironmentColor.Red    => Red,
            EnvironmentColor.Blue   => Blue,
            EnvironmentColor.Teal   => Teal,
            _                       => Neutral
        });

    public static readonly FuncValueConverter<EnvironmentColor, string> EnvironmentLabel =
        new(c => c.Label());

    public static readonly FuncValueConverter<EnvironmentColor, string> EnvironmentTitle =
        new(c => c.Title());

    /// <summary>
    /// True for every environment except None.
    /// </summary>
    public static readonly FuncValueConverter<EnvironmentColor, bool> HasEnvironment =
        new(c => c != EnvironmentColor.None);

    // Text colour of the ENV label for the environment.
    public static readonly FuncValueConverter<EnvironmentColor, IBrush> EnvironmentInk =
        new(c => c switch
        {
            EnvironmentColor.Green  => GreenText,
            EnvironmentColor.Yellow => YellowText,
            EnvironmentColor.Red    => RedText,
            EnvironmentColor.Blue   => BlueText,
            EnvironmentColor.Teal   => TealText,
            _                       => Brushes.Gray
        });

    /// <summary>
    /// Any kind other than Postgres, Mysql or Sqlite lands on the discard arm, so a kind not named
    /// here would also show "Mo".
    /// </summary>
    public static readonly FuncValueConverter<DatabaseKind, string> KindBadge =
        new(k => k switch
        {
            DatabaseKind.Postgres => "PG",
            DatabaseKind.Mysql      => "My",
            DatabaseKind.Sqlite     => "SQ",
            _                       => "Mo",   // MongoDb
        });

    // 2-letter abbreviation of a connection name. "payments" -> "PA",
    // "billing_core" -> "BC", "P" -> "P".
    public static readonly FuncValueConverter<string?, string> NameBadge =
        new(name =>
        {
            // Null becomes an empty string and yields no parts; RemoveEmptyEntries ensures every
            // part has at least one character, which the slices below rely on. Example:
            // "billing_core" splits into ["billing", "core"], giving "b" + "c" = "BC".
            var parts = (name ?? "").Split(new[] { ' ', '-', '_', '.', '(', ')' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "?";
            // A one-character single part is returned whole, since slicing two characters from it
            // would throw; otherwise the first two characters are used, so "payments" gives "PA".
            if (parts.Length == 1)
                return parts[0].Length == 1 ? parts[0].ToUpperInvariant() : parts[0][..2].ToUpperInvariant();
            return (parts[0][..1] + parts[1][..1]).ToUpperInvariant();
        });

    // Full database name for a connection's kind.
    public static readonly FuncValueConverter<DatabaseKind, string> KindTitle =
        new(k => k.Title());

    /// <summary>
    /// A passing connection test maps to Success and a failing one to Error.
    /// </summary>
    public static readonly FuncValueConverter<bool, FAInfoBarSeverity> TestSeverity =
        new(ok => ok ? FAInfoBarSeverity.Success : FAInfoBarSeverity.Error);

    /// <summary>
    /// Views get the View symbol and plain tables the List symbol.
    /// </summary>
    public static readonly FuncValueConverter<bool, FASymbol> TableIcon =
        new(isView => isView ? FASymbol.View : FASymbol.List);

    /// <summary>
    /// Table tabs show the List symbol and every other tab the Document symbol.
    /// </summary>
    public static readonly FuncValueConverter<bool, FASymbol> TabIcon =
        new(isTable => isTable ? FASymbol.List : FASymbol.Document);

    // A SQL NULL value (string == null) renders as the placeholder "NULL", dimmed, so it's
    // visually distinct from both the SQL literal NULL keyword and an empty string cell.
    public static readonly FuncValueConverter<string?, string> NullText =
        new(v => v ?? "NULL");

    /// <summary>
    /// Pairs with NullText: only a null value is dimmed to 0.45 opacity, so the literal string
    /// "NULL" stays at full opacity.
    /// </summary>
    public static readonly FuncValueConverter<string?, double> NullOpacity =
        new(v => v is null ? 0.45 : 1.0);

    // Highlight brush for a dirty grid cell awaiting commit.
    private static readonly IBrush EditedTint = new SolidColorBrush(Color.Parse("#40FFB300"));
    /// <summary>
    /// Cells that are not edited get Transparent, so the grid's own background shows through.
    /// </summary>
    public static readonly FuncValueConverter<bool, IBrush> EditedBrush =
        new(edited => edited ? EditedTint : Brushes.Transparent);

    public static readonly FuncValueConverter<FilterOp, string> FilterOpLabel =
        new(op => op.Label());

    /// <summary>
    /// Reflects the group's IsOr flag as text.
    /// </summary>
    public static readonly FuncValueConverter<bool, string> AndOr =
        new(isOr => isOr ? "OR" : "AND");

    /// <summary>
    /// A single shared instance, because the converter keeps no state.
    /// </summary>
    public static readonly IValueConverter BoolIndex = new BoolIndexConverter();

    /// <summary>
    /// Converts to local time before formatting with a 24-hour clock.
    /// </summary>
    public static readonly FuncValueConverter<DateTimeOffset, string> Clock =
        new(t => t.ToLocalTime().ToString("HH:mm:ss"));

    // Whitespace collapsed to single spaces and cut at 160 characters, so a multi-line query
    // reads as a compact one-liner in the history sidebar.
    public static readonly FuncValueConverter<string?, string> OneLine =
        new(s =>
        {
            // \s+ matches runs of spaces, tabs and line breaks alike, so "select *\n  from t"
            // becomes "select * from t".
            var line = System.Text.RegularExpressions.Regex.Replace(s ?? "", "\\s+", " ").Trim();
            // A 200-character line keeps its first 160 characters plus the ellipsis, 161 in all.
            return line.Length <= 160 ? line : line[..160] + "…";
        });

    // "12 ms · 35 rows" for a success, the error text for a failure.
    public static readonly FuncValueConverter<HistoryEntry?, string> HistoryDetail =
        new(e => e switch
        {
            null   => "",
            { Ok: false } h => h.Error ?? "failed",
            { Ok: true } h  => $"{h.DurationMs} ms" +
                                (h.RowCount is int n ? $" · {n} row{(n == 1 ? "" : "s")}" : ""),
        });

    /// <summary>
    /// Maps a bool to an index so it can drive a SelectedIndex binding both ways.
    /// </summary>
    private sealed class BoolIndexConverter : IValueConverter
    {
        // Two-way: the RadioButtons' SelectedIndex binds here using the convention false=0/true=1.
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is true ? 1 : 0;

        /// <summary>
        /// Only the int 1 converts back to true; 0, any other number or null gives false.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is int i && i == 1;
    }

    /// <summary>
    /// Every mode except Direct and Session falls to the transaction pooler text.
    /// </summary>
    public static readonly FuncValueConverter<SupabaseMode, string> SupabaseModeTitle = new(m => m switch
    {
        SupabaseMode.Direct        => "Direct (IPv6 only, port 5432)",
        SupabaseMode.Session => "Session pooler (IPv4, port 5432) — recommended",
        _                          => "Transaction pooler (IPv4, port 6543)",
    });

    // Yes/no convenience for binding a .NET bool to a text column.
    public static readonly FuncValueConverter<bool, string> Check =
        new(b => b ? "✓" : "");

    // Primary-key ordinal shown in the Struct grid's PK column: "PK" for the first key column,
    // "PK n" otherwise; "" when the column isn't part of the PK at all.
    public static readonly FuncValueConverter<int?, string> KeyPosition =
        new(p => p is int i ? (i == 1 ? "PK" : $"PK {i}") : "");

    /// <summary>
    /// Compares the bound string with the converter parameter; a parameter that isn't a string
    /// becomes null and so matches only a null segment.
    /// </summary>
    public static readonly FuncValueConverter<string, object?, bool> SegmentIs =
        new((seg, want) => seg == want as string);

    // Indexed-columns list -> "a, b, c".
    public static readonly FuncValueConverter<IReadOnlyList<string>?, string> JoinNames =
        new(cols => cols is null ? "" : string.Join(", ", cols));

    /// <summary>
    /// Only Connected and Failed get a colour; every other state is transparent.
    /// </summary>
    public static readonly FuncValueConverter<SessionState, IBrush> StateBrush =
        new(s => s switch
        {
            SessionState.Connected => Brushes.MediumSeaGreen,
            SessionState.Failed    => Brushes.IndianRed,
            _                      => Brushes.Transparent,
        });
}

// ============================================================
// One filter row inside a group
// ============================================================
public sealed partial class FilterViewModel : ObservableObject
{
    /// <summary>
    /// The wrapped Filter; each property change hook below writes into it.
    /// </summary>
    public Filter Model { get; }
    public FilterGroupViewModel Group { get; }
    public FilterBarViewModel Bar => Group.Bar;
    [ObservableProperty] private string _column;
    /// <summary>
    /// A change to Op also raises a change notice for NeedsValue, whose value is derived from the
    /// operator.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsValue))]
    private FilterOp _op;
    [ObservableProperty] private string _value;
    [ObservableProperty] private bool _enabled;

    public bool NeedsValue => FilterOps.NeedsValue(Op);

    /// <summary>
    /// When the current column is missing from the bar's names, it is put first so the selection
    /// stays visible. Example: a filter on "old_id" over columns [id, name] offers [old_id, id,
    /// name]. A new list is built on each read that needs one.
    /// </summary>
    public IReadOnlyList<string> ColumnOptions =>
        string.IsNullOrEmpty(Column) || Bar.ColumnNames.Contains(Column)
            ? Bar.ColumnNames
            : new[] { Column }.Concat(Bar.ColumnNames).ToList();

    /// <summary>
    /// ColumnOptions is computed and raises nothing by itself, so callers use this to refresh
    /// bindings after the bar's column names change.
    /// </summary>
    internal void NotifyColumnOptions() => OnPropertyChanged(nameof(ColumnOptions));

    public FilterViewModel(Filter f, FilterGroupViewModel group)
    {
        Model = f;
        Group = group;
        // Backing fields are set directly, bypassing the generated setters, so the change hooks
        // don't fire and nothing is written back to the model during construction.
        _column = f.Column; _op = f.Op; _value = f.Value; _enabled = f.Enabled;
    }

    /// <summary>
    /// A null column is stored in the model as an empty string; the other hooks copy their values
    /// unchanged.
    /// </summary>
    partial void OnColumnChanged(string value) => Model.Column = value ?? "";
    partial void OnOpChanged(FilterOp value) => Model.Op = value;
    partial void OnValueChanged(string value) => Model.Value = value;
    partial void OnEnabledChanged(bool value) => Model.Enabled = value;
}

// ============================================================
// A group of filters with an AND/OR toggle
// ============================================================
public sealed partial class FilterGroupViewModel : ObservableObject
{
    /// <summary>
    /// The wrapped FilterGroup, whose Filters list is kept in step with the Filters collection
    /// below.
    /// </summary>
    public FilterGroup Model { get; }
    public FilterBarViewModel Bar { get; }
    public ObservableCollection<FilterViewModel> Filters { get; }

    public FilterGroupViewModel(FilterGroup g, FilterBarViewModel bar)
    {
        Model = g;
        Bar = bar;
        // Set through the backing field so OnIsOrChanged doesn't run here; only Conjunction.Or
        // gives true.
        _isOr = g.Conjunction == Conjunction.Or;
        // One view model per model filter, in the same order, each sharing its model Filter
        // instance.
        Filters = new ObservableCollection<FilterViewModel>(g.Filters.Select(f => new FilterViewModel(f, this)));
    }

    [ObservableProperty] private bool _isOr;
    /// <summary>
    /// Toggling writes the conjunction straight back into the model.
    /// </summary>
    partial void OnIsOrChanged(bool value) => Model.Conjunction = value ? Conjunction.Or : Conjunction.And;

    [RelayCommand]
    public void AddFilter()
    {
        // The new filter starts on the bar's first column, or an empty name when the bar has no
        // columns. Unlike removal, adding does not call ApplyAsync.
        var f = new Filter { Column = Bar.ColumnNames.FirstOrDefault() ?? "" };
        Model.Filters.Add(f);
        Filters.Add(new FilterViewModel(f, this));
    }

    [RelayCommand]
    public async Task RemoveFilterAsync(FilterViewModel f)
    {
        // The filter is taken out of both the model and the view list before the bar's ApplyAsync
        // is awaited, so the apply runs without it.
        Model.Filters.Remove(f.Model);
        Filters.Remove(f);
        await Bar.ApplyAsync();
    }
}
