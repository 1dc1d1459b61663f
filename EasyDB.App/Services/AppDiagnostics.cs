/*
 * Keeps a bounded in-memory trail of user actions and turns it, with runtime, window and
 * current-session facts, into an indented JSON report that can be saved to a file the user picks.
 * Record and Report share one lock-guarded queue, so events can be added from any thread while a
 * report is built. ExportAsync builds the report only after a destination has been chosen.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using EasyDB.App.ViewModels;

namespace EasyDB.App.Services;

/// <summary>Local diagnostics that contain no SQL text, query results, credentials or connection names.</summary>
public sealed class AppDiagnostics
{
    /// <summary>
    /// Process-wide instance, so every caller records into the same queue.
    /// </summary>
    public static AppDiagnostics Shared { get; } = new();
    private readonly Queue<object> _events = new();
    private readonly object _gate = new();

    /// <summary>
    /// Stores only the UTC time, the action's enum name and an optional tab id. Once more than 300
    /// events are held, the oldest is dropped, so the 301st call discards the first.
    /// </summary>
    public void Record(DiagnosticAction action, Guid? tabId = null)
    {
        lock (_gate)
        {
            _events.Enqueue(new
            {
                At = DateTimeOffset.UtcNow,
                Action = action.ToString(),
                TabId = tabId,
            });
            while (_events.Count > 300) _ = _events.Dequeue();
        }
    }

    public string Report(AppViewModel app, Window? window = null)
    {
        object[] events;
        // Copies the queue under the lock, so serialization below never reads a queue that Record
        // is changing.
        lock (_gate) events = _events.ToArray();
        var session = app.SelectedSession;
        // Session details are limited to state, database kind, whether SSH was configured, and
        // per-tab flags and counts. With no selected session these become "none", false or null.
        var report = new
        {
            Version = 1,
            GeneratedAt = DateTimeOffset.UtcNow,
            AppVersion = WindowsUpdater.CurrentVersion.ToString(),
            BuildVersion = typeof(AppDiagnostics).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ProcessArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            Framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            WindowBounds = window is null ? null : new[] { window.Bounds.Width, window.Bounds.Height },
            DisplayScaling = window?.RenderScaling,
            WindowState = window?.WindowState.ToString(),
            SessionState = session?.State.ToString() ?? "none",
            DatabaseKind = session?.Config.Kind.ToString() ?? "none",
            HadSshTunnel = session?.Config.Ssh is not null,
            SessionCount = app.Sessions.Count,
            ActiveTabs = session?.Tabs.Select(t => new
            {
                t.Id,
                Selected = t == session.SelectedTab,
                t.IsTable,
                t.IsPinned,
                t.Loading,
                t.Running,
                t.PendingCount,
            }).ToArray(),
            Events = events,
        };
        return JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
    }

    public async Task ExportAsync(Window owner, AppViewModel app)
    {
        var provider = owner.StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Diagnostics — excludes SQL, data, credentials and connection names",
            SuggestedFileName = "plainDB-diagnostics.json",
            DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType("JSON report") { Patterns = ["*.json"] }],
        });
        // A cancelled picker yields null, and nothing is written.
        if (file is null) return;
        var report = Report(app, owner);
        await using var stream = await file.OpenWriteAsync();
        // Truncates an existing file, so a shorter report leaves no old bytes after its end.
        stream.SetLength(0);
        // Declared after the stream, so it is disposed first and flushes its buffered text before
        // the stream closes.
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(report);
    }
}
