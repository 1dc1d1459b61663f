using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using EasyDB.Core.Model;
using TextMateSharp.Grammars;

namespace EasyDB.App.Controls;

/// <summary>
/// AvaloniaEdit configured for SQL — monospace, line numbers, syntax theme following the app theme.
/// Exposes the statement under the caret via <see cref="CurrentStatementRange"/>.
/// </summary>
public sealed class SqlEditor : TextEditor
{
    /// <summary>
    /// Keeps the stock TextEditor theme for this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextEditor);

    public SqlEditor()
    {
        ShowLineNumbers = true;
        FontFamily = new FontFamily("Cascadia Code,Consolas,Menlo,monospace");
        FontSize = 13;
        Options.ConvertTabsToSpaces = true;
        Options.IndentationSize = 2;
        Options.HighlightCurrentLine = false;

        // The theme is chosen once at construction, so a later app theme switch does not recolour
        // an editor that already exists.
        var options = new RegistryOptions(
            Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
                ? ThemeName.DarkPlus
                : ThemeName.LightPlus);
        var textMate = this.InstallTextMate(options);
        textMate.SetGrammar(options.GetScopeByLanguageId(options.GetLanguageByExtension(".sql").Id));
    }

    /// <summary>Offsets of the statement under the caret, or null.</summary>
    public (int Start, int End)? CurrentStatementRange
    {
        get
        {
            // A null Text becomes empty text so StatementAt always gets a string.
            var s = EasyDB.Core.Model.SqlText.StatementAt(CaretOffset, Text ?? "");
            return s is { } p ? (p.Start, p.End) : null;
        }
    }

    /// <summary>Selected text if any, else null.</summary>
    public string? SelectedOrNull => SelectionLength > 0 ? SelectedText : null;

    /// <summary>Move caret and bring it into view.</summary>
    public void MoveCaret(int offset)
    {
        // Clamped so an offset from stale text cannot move past the document end or below zero.
        CaretOffset = Math.Clamp(offset, 0, Document.TextLength);
        TextArea.Caret.BringCaretToView();
        Focus();
    }
}
