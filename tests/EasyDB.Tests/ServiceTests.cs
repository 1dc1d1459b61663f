/*
 * Calls the app's services the way the dialogs do. It covers the local AI assistant against a
 * LocalAiStandIn server, the restart guard, the Windows updater against an HttpListener on
 * loopback, and the diagnostics report. Each test works in its own temp folder, removed on
 * Dispose. NewApp saves one SQLite connection before building AppViewModel, so the app comes up
 * with exactly that session.
 */
using System.Net;
using System.Security.Cryptography;
using EasyDB.App.Services;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using EasyDB.Core.Store;
using EasyDB.Stubs;

namespace EasyDB.Tests;

/// <summary>The services behind Settings, the AI assistant, updates and diagnostics, called as the dialogs call them.</summary>
public class ServiceTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-svc-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>An app over a fresh store with one SQLite connection, named "Secret Shop".</summary>
    (LocalStore Store, AppViewModel App) NewApp()
    {
        var store = LocalStore.Open(Path.Combine(_dir, "easydb.sqlite"));
        var config = ConnectionConfig.Create(DatabaseKind.Sqlite, "Secret Shop");
        config.FilePath = Path.Combine(_dir, "shop.db");
        store.Save(config);
        return (store, new AppViewModel(store));
    }

    [Fact]
    public async Task The_assistant_answers_from_a_local_server_and_its_sql_is_found()
    {
        using var server = LocalAiStandIn.Start(0);
        // The arguments are the enabled flag, endpoint, model, dialect name, a schema outline with
        // one table per line, and the question. ExtractSql pulls the single statement out of the
        // reply.
        var answer = await LocalAiAssistant.AskAsync(true, server.Endpoint, "test-model", "SQLite",
            "main.people(id INTEGER, name TEXT)\nmain.orders (columns not loaded)\n", "List some people");
        Assert.Equal("SELECT id, name FROM main.people LIMIT 10;", LocalAiAssistant.ExtractSql(answer));
    }

    [Fact]
    public async Task The_assistant_refuses_when_disabled_or_not_local()
    {
        var off = await Assert.ThrowsAsync<InvalidOperationException>(() => LocalAiAssistant.AskAsync(false,
            LocalAiAssistant.DefaultEndpoint, "test-model", "SQLite", "", "hello"));
        Assert.Contains("Enable the local assistant in Settings", off.Message);
        // An endpoint on a network address other than the local host is rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => LocalAiAssistant.ValidateEndpoint("http://192.168.1.20:11434/v1/chat/completions"));
    }

    [Fact]
    public void A_restart_is_blocked_by_pending_edits_in_a_table_tab()
    {
        var (store, app) = NewApp();
        using var _ = store;
        Assert.Null(WorkspaceSafety.RestartBlocker(app));
        app.Sessions.Single().OpenTable(new TableRef("main", "people")).AddRow();
        // One added row in a table tab turns the blocker into a message naming the table in
        // quotes.
        Assert.Contains("\"people\"", WorkspaceSafety.RestartBlocker(app));
    }

    [Fact]
    public async Task An_update_download_is_kept_only_when_its_sha256_matches()
    {
        // Convert.ToHexString gives the SHA-256 as upper-case hex, the form the update record
        // carries.
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        var sha = Convert.ToHexString(SHA256.HashData(bytes));
        // Binding a listener to port 0 and then stopping it yields a free port number for the
        // HttpListener prefix.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // Serves the same bytes to every request for as long as the listener is listening.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        using var updater = new WindowsUpdater();
        var update = new WindowsUpdate("99.0", $"http://127.0.0.1:{port}/easydb.zip", sha, bytes.Length, "", DateTimeOffset.UtcNow.AddDays(1));
        var path = await updater.DownloadAsync(update, new Progress<double>(), CancellationToken.None);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(path));
        File.Delete(path);

        // The count of easydb-update-*.zip files is taken before the failed call and compared
        // after it. So a download whose hash does not match must throw InvalidDataException and
        // leave no file in the temp folder.
        var before = Directory.GetFiles(Path.GetTempPath(), "easydb-update-*.zip").Length;
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(update with { Sha256 = new string('0', 64) }, new Progress<double>(), CancellationToken.None));
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "easydb-update-*.zip").Length);
    }

    [Fact]
    public void The_diagnostics_report_holds_no_sql_or_connection_name()
    {
        var (store, app) = NewApp();
        using var _ = store;
        var tab = app.Sessions.Single().NewQueryTab("select secret_column from secret_table", "Totals");
        var report = AppDiagnostics.Shared.Report(app);
        Assert.Contains(tab.Id.ToString(), report);
        // The report names the tab only by its id. The connection name and the tab's SQL both
        // contain "secret", and the check ignores case.
        Assert.DoesNotContain("secret", report, StringComparison.OrdinalIgnoreCase);
    }
}
