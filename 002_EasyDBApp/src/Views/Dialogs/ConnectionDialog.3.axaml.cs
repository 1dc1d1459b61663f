using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using EasyDB.App.ViewModels;

namespace EasyDB.App.Views.Dialogs;

public partial class ConnectionDialog : UserControl
{
    /// <summary>
    /// Each template builds a fresh control tree per item; the binding has no path, so it binds to
    /// the item itself and the converter turns that value into its display title.
    /// </summary>
    private static readonly IDataTemplate KindTemplate =
        new FuncDataTemplate<object>((_, _) => CreateTitle(Converters.KindTitle));

    private static readonly IDataTemplate EnvironmentTemplate =
        new FuncDataTemplate<object>((_, _) => CreateEnvironment());

    private static readonly IDataTemplate SupabaseModeTemplate =
        new FuncDataTemplate<object>((_, _) => CreateTitle(Converters.SupabaseModeTitle));

    /// <summary>
    /// A path-less binding passes the whole DataContext to the converter, so one helper serves
    /// every enum that has a title converter.
    /// </summary>
    private static TextBlock CreateTitle(IValueConverter converter)
    {
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding { Converter = converter });
        return title;
    }

    private static StackPanel CreateEnvironment()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var dot = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new Avalonia.CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.Bind(Border.BackgroundProperty, new Binding { Converter = Converters.EnvironmentBrush });
        panel.Children.Add(dot);

        panel.Children.Add(CreateTitle(Converters.EnvironmentTitle));
        return panel;
    }
}
