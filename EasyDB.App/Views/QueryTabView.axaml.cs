/*
 * Code-behind for a query tab that wires an SQL editor and toolbar to the TabViewModel held as
 * DataContext. The editor text and the model's Sql are copied both ways, and the _syncing flag
 * stops each copy from echoing back. Buttons and Ctrl or Meta shortcuts forward run, script,
 * cancel, format and save actions to the model, passing caret or selection offsets. Binding a new
 * model unhooks the previous one, installs the dialog callbacks and sizes the results row.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;
using EasyDB.App.Controls;
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;

namespace EasyDB.App.Views;

public partial class QueryTabView : Avalonia.Controls.UserControl
{
    public ResultsView Results => ResultsPane;
    public SqlEditor SqlEditor => Editor;
    public event EventHandler? QueriesRequested;
    /// <summary>
    /// The model whose events are currently subscribed, compared by reference so the same model is
    /// not bound twice and the old one can be unhooked.
    /// </summary>
    private TabViewModel? _bound;
    /// <summary>
    /// True while one side of the text sync is writing the other, so the change event that write
    /// raises is ignored instead of copied back.
    /// </summary>
    private bool _syncing;

    private TabViewModel? Tab => DataContext as TabViewModel;

    public QueryTabView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => Bind();

        Editor.TextChanged += (_, _) =>
        {
            // Returns when the change came from the model, when no tab is bound, or when the text
            // already matches; otherwise null editor text is stored as an empty string.
            if (_syncing || Tab is not { } t || t.Sql == Editor.Text) return;
            _syncing = true;
            try { t.Sql = Editor.Text ?? ""; } finally { _syncing = false; }
        };

        QueriesButton.Click += (_, _) => QueriesRequested?.Invoke(this, EventArgs.Empty);
        ExplainButton.Click += (_, _) => Tab?.ExplainAsync(Editor.CaretOffset);
        CommitButton.Click += async (_, _) => { if (Tab is { } tab) await tab.Session.EndTransactionAsync(false); };
        RollbackButton.Click += async (_, _) => { if (Tab is { } tab) await tab.Session.EndTransactionAsync(true); };

        RunButton.Click += (_, _) => RunCurrent();
        RunSelectionScriptItem.Click += (_, _) => RunSelectionOrScript();
        RunScriptItem.Click += (_, _) => RunScript();
        CancelButton.Click += (_, _) => Tab?.Cancel();
        FormatButton.Click += (_, _) => Tab?.FormatSql();
        SaveButton.Click += async (_, _) => await SaveQueryAsync();

        // Tunnel routing lets this handler see the shortcut keys before the editor's own key
        // handling does.
        Editor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        Editor.TextArea.SelectionChanged += (_, _) =>
            RunLabel.Text = Editor.SelectionLength > 0 ? "Run selection" : "Run statement";
        EditorBox.AddHandler(PointerPressedEvent, (_, _) => FocusEditor(), RoutingStrategies.Tunnel);
        // Posted at Input priority rather than called at once, so focusing runs after attachment
        // has finished.
        AttachedToVisualTree += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(FocusEditor, Avalonia.Threading.DispatcherPriority.Input);
    }

    public void FocusEditor()
    {
        if (!Editor.TextArea.IsFocused) Editor.TextArea.Focus();
    }

    public void RunCurrent()
    {
        if (Tab is not { } tab) return;
        // A selection runs with its start offset so positions can map back into the editor; with
        // no selection, the statement at the caret runs.
        var selection = Editor.SelectedOrNull;
        if (selection is null) tab.RunCurrentAsync(Editor.CaretOffset);
        else tab.RunSelectionOrScriptAsync(selection, Editor.SelectionStart);
    }

    public void RunSelectionOrScript()
    {
        if (Tab is { } tab) tab.RunSelectionOrScriptAsync(Editor.SelectedOrNull, Editor.SelectionStart);
    }

    public void RunScript()
    {
        if (Tab is { } tab) tab.RunScriptAsync();
    }

    public async Task SaveQueryAsync()
    {
        if (Tab is not { } t) return;
        var name = await PromptDialog.ShowAsync(Avalonia.Controls.TopLevel.GetTopLevel(this) as Avalonia.Controls.Window,
            "Save query", "Name", t.Title.StartsWith("Query ") ? "" : t.Title);
        // A cancelled or blank name saves nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Stores the model's Sql, which the text sync keeps equal to the editor text, under the
        // session Id as ConnectionId.
        t.Session.App.Store.Save(new EasyDB.Core.Store.SavedQuery
        { ConnectionId = t.Session.Id, Name = name, Sql = t.Sql });
        t.Session.RaiseSavedQueriesChanged();
        t.Session.Log($"Saved query \"{name}\"", false);
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        var mods = e.KeyModifiers;
        // Either Ctrl or Meta qualifies, so the same shortcuts work with the Command key.
        if (!mods.HasFlag(KeyModifiers.Control) && !mods.HasFlag(KeyModifiers.Meta)) return;
        bool shift = mods.HasFlag(KeyModifiers.Shift);
        switch (e.Key)
        {
            case Key.Enter when !shift: RunCurrent(); break;
            case Key.R when shift: RunScript(); break;
            // Plain Ctrl+R must follow the Shift case, because the first matching case wins.
            case Key.R: RunSelectionOrScript(); break;
            case Key.OemPeriod: Tab?.Cancel(); break;
            case Key.F when shift: Tab?.FormatSql(); break;
            // Started without awaiting so the key handler returns at once.
            case Key.S when !shift: _ = SaveQueryAsync(); break;
            // Unlisted keys return before Handled is set, so the editor still receives them.
            default: return;
        }
        e.Handled = true;
    }

    private void Bind()
    {
        // A null DataContext or the already bound model leaves everything as it is.
        if (Tab is not { } t || ReferenceEquals(_bound, t)) return;
        if (_bound is not null)
        {
            _bound.PropertyChanged -= OnTabChanged;
            _bound.Results.CollectionChanged -= OnResultsChanged;
        }
        _bound = t;
        t.PropertyChanged += OnTabChanged;
        // The run path asks through these, so the pad's double-click asks the same questions.
        var owner = () => Avalonia.Controls.TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;
        t.AskParameter = name => PromptDialog.ShowAsync(owner(), "Value of " + name, "Written into the SQL as typed: quote text values");
        t.ConfirmUnsafe = sql => ConfirmSqlDialog.ShowAsync(owner()!, "Run destructive statement?",
            "This drops or truncates a table, or deletes or updates rows without a WHERE.", sql, true);
        // Released again above when another tab is bound, so only this tab's results size the row.
        t.Results.CollectionChanged += OnResultsChanged;
        // Row 2 shrinks to a fixed 84 while there are no results and takes the remaining space
        // otherwise.
        QueryLayout.RowDefinitions[2].Height = t.Results.Count == 0 ? new Avalonia.Controls.GridLength(84) : new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star);
        _syncing = true;
        // Guarded so that loading the model's SQL into the editor does not write it back to the
        // model.
        try { Editor.Text = t.Sql; } finally { _syncing = false; }
    }

    private void OnResultsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        QueryLayout.RowDefinitions[2].Height = _bound!.Results.Count == 0 ? new Avalonia.Controls.GridLength(84) : new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star);

    private void OnTabChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_bound is not { } t) return;
        // Skipped while syncing, because the editor itself wrote this value.
        if (e.PropertyName == nameof(TabViewModel.Sql) && !_syncing)
        {
            if (Editor.Text != t.Sql)
            {
                _syncing = true;
                try { Editor.Text = t.Sql; } finally { _syncing = false; }
            }
        }
        else if (e.PropertyName == nameof(TabViewModel.ErrorOffset) && t.ErrorOffset is { } offset)
        {
            // A null ErrorOffset is ignored; a set offset moves the caret there.
            Editor.MoveCaret(offset);
        }
    }
}
