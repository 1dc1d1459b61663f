/*
 * Builds the settings dialog as one vertical panel of controls. Each control writes a change at
 * once, either to a property of the app view model or to a key in app.Store. Nothing is buffered,
 * and the dialog offers only Close, so there is no cancel step that could undo a change. Section,
 * Number and Check are local helpers that append to the shared panel in call order, which sets the
 * on-screen order. Each control reads its starting value from the same place it later writes to.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EasyDB.App.Services;
using EasyDB.App.ViewModels;
using System.Threading.Tasks;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;

namespace EasyDB.App.Views.Dialogs;
public static class SettingsDialog
{
    public static async Task ShowAsync(Window owner, AppViewModel app)
    {
        var panel = new StackPanel { Spacing = 10, MinWidth = 360, MaxWidth = 480 };
        void Section(string text) => panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 10, 0, 0) });
        // Adds a spin box row with the label on the left. Each value is clamped to min..max and
        // then cast to int, which drops any fraction. Typing 6000 into the page size box stores
        // 5000, and 12.7 in the font size box stores 12. A NaN value is skipped, which leaves the
        // setting as it was.
        void Number(string label, double value, double min, double max, double step, System.Action<int> changed)
        {
            var box = new FANumberBox { Minimum = min, Maximum = max, Value = value, SmallChange = step, SpinButtonPlacementMode = FANumberBoxSpinButtonPlacementMode.Inline, MinWidth = 140 };
            AutomationProperties.SetName(box, label);
            box.ValueChanged += (_, _) => { if (!double.IsNaN(box.Value)) changed((int)System.Math.Clamp(box.Value, min, max)); };
            var row = new DockPanel();
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(row);
        }
        void Check(string label, bool value, System.Action<bool> changed)
        {
            var check = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }, IsChecked = value };
            // IsChecked is nullable and only true counts as on, so null and false both write
            // false.
            check.IsCheckedChanged += (_, _) => changed(check.IsChecked == true);
            panel.Children.Add(check);
        }
        Section("Connections");
        Check("Connect to the selected connection automatically", app.AutoConnect, v => app.AutoConnect = v);
        Section("Queries");
        Number("Default rows per table page", app.PageSize, 1, 5000, 10, v => app.PageSize = v);
        Check("Warn before DELETE/UPDATE without WHERE, DROP or TRUNCATE", app.WarnDestructive, v => app.WarnDestructive = v);
        Section("Editor and grids");
        Number("SQL editor font size (pt)", app.EditorFontSize, 10, 24, 1, v => app.EditorFontSize = v);
        Check("Show row numbers", app.ShowRowNumbers, v => app.ShowRowNumbers = v);
        // RowHeight maps to three choices: 22 is Compact, 36 is Spacious, and any other value
        // shows as Regular. SelectedIndex is set before the handler below is attached, so building
        // the box writes nothing back.
        var density = new ComboBox { ItemsSource = new[] { "Compact", "Regular", "Spacious" }, SelectedIndex = app.RowHeight == 22 ? 0 : app.RowHeight == 36 ? 2 : 1 };
        AutomationProperties.SetName(density, "Row height");
        // Picking Regular writes 26. A stored height such as 30 is shown as Regular but stays 30
        // until the user changes the selection.
        density.SelectionChanged += (_, _) => app.RowHeight = density.SelectedIndex == 0 ? 22 : density.SelectedIndex == 2 ? 36 : 26;
        panel.Children.Add(new TextBlock { Text = "Row height" });
        panel.Children.Add(density);
        Section("Local AI assistant");
        // Stored as the strings 1 and 0; a missing key or any other value reads as off.
        Check("Enable the local assistant", app.Store.Setting("localAiEnabled") == "1", v => app.Store.SetSetting("localAiEnabled", v ? "1" : "0"));
        var endpoint = new TextBox { Text = app.Store.Setting("localAiEndpoint") ?? LocalAiAssistant.DefaultEndpoint, PlaceholderText = "Local chat-completions endpoint" };
        var model = new TextBox { Text = app.Store.Setting("localAiModel") ?? "", PlaceholderText = "Installed model name" };
        AutomationProperties.SetName(endpoint, "Local AI endpoint");
        AutomationProperties.SetName(model, "Installed model name");
        var endpointStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Runs on every keystroke. Only text that ValidateEndpoint accepts is saved. Otherwise its
        // ArgumentException message is shown under the box and the last accepted endpoint stays
        // stored. Other exception types are not caught here.
        endpoint.TextChanged += (_, _) => { try { LocalAiAssistant.ValidateEndpoint(endpoint.Text ?? ""); app.Store.SetSetting("localAiEndpoint", endpoint.Text); endpointStatus.Text = ""; } catch (System.ArgumentException ex) { endpointStatus.Text = ex.Message; } };
        // Saved with surrounding spaces trimmed, so " my-model " is stored as "my-model".
        model.TextChanged += (_, _) => app.Store.SetSetting("localAiModel", model.Text?.Trim());
        panel.Children.Add(new TextBlock { Text = "Endpoint" }); panel.Children.Add(endpoint); panel.Children.Add(endpointStatus);
        panel.Children.Add(new TextBlock { Text = "Model" }); panel.Children.Add(model);
        panel.Children.Add(new TextBlock { Text = "Requires a separately installed model server with a local OpenAI-compatible endpoint. Only schema metadata and your explicit request are sent. Apple's on-device model is available only on Mac.", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        Section("Storage");
        panel.Children.Add(new TextBlock { Text = "Local database: " + EasyDB.Core.Store.AppPaths.StorePath, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Passwords: Windows DPAPI-protected local storage", FontSize = 12, TextWrapping = TextWrapping.Wrap });
        var dialog = new FAContentDialog { Title = "Settings", Content = panel, CloseButtonText = "Close" };
        // Without an owner window the dialog is shown unparented.
        if (owner is not null) await dialog.ShowAsync(owner); else await dialog.ShowAsync();
    }
}
