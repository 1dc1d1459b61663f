/*
 * Builds the local AI assistant panel and, through ShowAsync, hosts it in a content dialog. The
 * panel shows the schema context for the selected session, a request box, prompt chips that fill
 * that box from the current tab, and a read-only answer box. Sending re-reads the local AI
 * settings, awaits LocalAiAssistant.AskAsync with the panel's current cancellation token, and then
 * extracts SQL from the answer to enable the copy and new-tab buttons. The handlers share captured
 * state: the cancellation source and token, the extracted sql, and the session taken at build
 * time.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using EasyDB.App.Services;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;

namespace EasyDB.App.Views.Dialogs;

public static class AIAssistantDialog
{
    public static Task ShowAsync(Window owner, AppViewModel app)
    {
        var dialog = new FAContentDialog { Title = "Local AI Assistant", CloseButtonText = "Close" };
        // Passing dialog.Hide as the completion callback lets "Open SQL in New Tab" close the
        // dialog once the tab exists; callers of BuildPanel without a callback get no closing
        // step.
        var content = BuildPanel(owner, app, () => dialog.Hide());
        content.MinWidth = 360;
        dialog.Content = content;
        return dialog.ShowAsync(owner);
    }

    public static StackPanel BuildPanel(Window owner, AppViewModel app, Action? completed = null)
    {
        // The session is captured once here and used by send and insert, while the chips and the
        // row sample read app.SelectedSession again at click time, so the two can differ if the
        // selection changes while the panel is open.
        var session = app.SelectedSession;
        // The setting is read once at build: it sets the initial state of the send button and is
        // what the finally block restores it to, even though AskAsync gets a fresh read on every
        // send.
        bool enabled = app.Store.Setting("localAiEnabled") == "1";
        // Holds the SQL extracted from the latest successful answer; the insert handler reads it
        // at click time.
        string? sql = null;
        // One source at a time per panel; cancelling it on detach stops a pending request from
        // writing into controls that are no longer shown.
        var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        var question = new TextBox { Height = 90, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, PlaceholderText = "Ask a question, or paste SQL you want explained…" };
        var schema = new TextBox { IsReadOnly = true, Height = 100, AcceptsReturn = true, Text = LocalAiAssistant.SchemaContext(session) };
        var answer = new TextBox { IsReadOnly = true, Height = 180, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetName(question, "Your request");
        AutomationProperties.SetName(schema, "Schema shared with the local model");
        AutomationProperties.SetName(answer, "Assistant answer");
        var status = new TextBlock
        {
            Text = enabled
                ? "Ready. Requests go to your configured local model."
                : "Enable the local assistant and choose an installed model in Settings. Apple's on-device model is only available on Mac.",
            TextWrapping = TextWrapping.Wrap
        };
        var send = new Button { Content = "Send to Local Model", IsEnabled = enabled };
        var copy = new Button { Content = "Copy Answer", IsEnabled = false };
        var insert = new Button { Content = "Open SQL in New Tab", IsEnabled = false };
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { send, copy, insert })
        {
            button.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(button);
        }
        var includeRows = new CheckBox { Content = "Include first 20 result rows", IsChecked = false };
        var panel = new StackPanel { Spacing = 10, MaxWidth = 560 };
        // Cancel runs before Dispose so the in-flight request sees cancellation; the token it was
        // given stays readable after disposal. A new source serves the sends after a reattach.
        panel.DetachedFromVisualTree += (_, _) =>
        {
            cancellation.Cancel(); cancellation.Dispose();
            cancellation = new CancellationTokenSource(); token = cancellation.Token;
        };
        var prompts = new WrapPanel();
        foreach (var title in new[] { "Explain SQL", "Explain Error", "Describe Rows" })
        {
            var chip = new Button { Content = title, Margin = new Thickness(0, 0, 6, 0) };
            chip.Click += (_, _) =>
            {
                var tab = app.SelectedSession?.SelectedTab;
                // For "Explain Error" the tab's own error is preferred, then the selected result's
                // error, and "No current error." is used when neither exists.
                question.Text = title switch
                {
                    "Explain SQL" => "Explain this SQL:\n" + (tab?.Sql ?? ""),
                    "Explain Error" => "Explain this database error and suggest a fix:\n" + (tab?.Error?.Explanation ?? tab?.SelectedResult?.Error?.Explanation ?? "No current error."),
                    _ => "Describe patterns in the result rows."
                };
                // Only this chip turns the row checkbox on so the sample is attached; the other
                // chips leave it as the user set it.
                if (title == "Describe Rows") includeRows.IsChecked = true;
            };
            prompts.Children.Add(chip);
        }
        panel.Children.Add(status);
        panel.Children.Add(prompts);
        panel.Children.Add(new TextBlock { Text = "Schema shared with the local model" });
        panel.Children.Add(schema);
        panel.Children.Add(new TextBlock { Text = "Your request" });
        panel.Children.Add(question);
        panel.Children.Add(new TextBlock { Text = "Answer — review SQL before running it" });
        panel.Children.Add(answer);
        panel.Children.Add(includeRows);
        panel.Children.Add(buttons);
        panel.Children.Add(new TextBlock
        {
            Text = "Requests use the schema shown above and your request. Result rows are shared only when you enable the checkbox; SQL and errors require an explicit action. Suggestions never run automatically.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });
        send.Click += async (_, _) =>
        {
            // Disables send, copy and insert for the duration of the request so a second request
            // cannot start and the buttons cannot act on the previous answer meanwhile.
            send.IsEnabled = false; insert.IsEnabled = copy.IsEnabled = false;
            status.Text = "Waiting for the local model…";
            // Cancellation is swallowed without touching any control, because it comes from
            // detaching the panel; an HttpRequestException gets a setup hint, any other failure
            // shows its message, and send is always reset to the build-time enabled value.
            try
            {
                // Missing settings fall back to DefaultEndpoint and an empty model, and the
                // dialect label falls back to "SQL" without a session; the row sample is appended
                // to the question only when the checkbox is ticked.
                answer.Text = await LocalAiAssistant.AskAsync(
                    app.Store.Setting("localAiEnabled") == "1",
                    app.Store.Setting("localAiEndpoint") ?? LocalAiAssistant.DefaultEndpoint,
                    app.Store.Setting("localAiModel") ?? "",
                    session?.Config.Kind.Title() ?? "SQL",
                    schema.Text ?? "",
                    question.Text + (includeRows.IsChecked == true ? "\n\nResult sample (up to 20 rows):\n" + LocalAiAssistant.ResultSample(app.SelectedSession?.SelectedTab) : ""),
                    token);
                sql = LocalAiAssistant.ExtractSql(answer.Text);
                // Insert needs both non-empty extracted SQL and a captured session, the same
                // condition the insert handler checks again before opening a tab.
                insert.IsEnabled = sql is { Length: > 0 } && session is not null;
                copy.IsEnabled = true;
                status.Text = "Answer ready. Review any suggested SQL.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { status.Text = ex is HttpRequestException ? "The local model could not answer. Start your model server and check the endpoint and model in Settings." : ex.Message; }
            finally { send.IsEnabled = enabled; }
        };
        copy.Click += async (_, _) =>
        {
            // When the window has no clipboard the click does nothing.
            var clipboard = owner.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(answer.Text ?? "");
        };
        insert.Click += (_, _) =>
        {
            if (sql is { Length: > 0 } && session is not null)
            {
                session.NewQueryTab(sql, "AI suggestion");
                completed?.Invoke();
            }
        };
        return panel;
    }
}
