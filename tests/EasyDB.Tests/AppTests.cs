using System.Runtime.CompilerServices;
using System.Text.Json;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using EasyDB.Core.Store;

// Every connect asks the one license file of the run, which the license tests below rewrite, so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyDB.Tests;

/// <summary>The program's own view models as the main window joins them.</summary>
public class AppTests : IDisposable
{
    /// <summary>The data folder and the license file of this test run live in fresh temporary
    /// folders, set before anything reads them.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolders()
    {
        Environment.SetEnvironmentVariable("EASYDB_DATA_DIR", Directory.CreateTempSubdirectory("easydb-data-").FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("easydb-xdg-").FullName);
    }

    readonly string _dir = Directory.CreateTempSubdirectory("easydb-app-").FullName;
    public void Dispose()
    {
        Directory.Delete(_dir, true);
        // The next test starts on a fresh trial again.
        File.Delete(LicenseFile);
    }

    /// <summary>The license file of this run, where LicenseViewModel keeps the trial. The tests that
    /// read it are in this one class, so they never run at the same time.</summary>
    static readonly string LicenseFile = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "EasyDB", "license-v1.dat");

    /// <summary>A trial that started and was last seen the given number of days ago.</summary>
    static void WriteTrial(double startedDaysAgo, double lastSeenDaysAgo)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile)!);
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new
        {
            trial = new { machineId = "test-machine", startedAt = now - startedDaysAgo * 86400, lastSeen = now - lastSeenDaysAgo * 86400 },
            lastCheck = 0,
        }));
    }

    [Fact]
    public void Load_on_an_empty_data_folder_gives_no_sessions_and_a_running_trial()
    {
        File.Delete(LicenseFile);
        var app = AppViewModel.Load();
        Assert.Empty(app.Sessions);
        Assert.Null(app.SelectedSession);
        Assert.True(app.License.CanConnect);
        Assert.Equal("Free trial · 14 days left", app.License.Status);
    }

    [Fact]
    public async Task An_ended_trial_refuses_to_connect_and_asks_for_activation()
    {
        WriteTrial(startedDaysAgo: 15, lastSeenDaysAgo: 1);
        var app = AppViewModel.Load();
        Assert.Equal("Your 14-day trial has ended", app.License.Status);
        var config = ConnectionConfig.Create(DatabaseKind.Sqlite, "local");
        config.FilePath = Path.Combine(_dir, "data.db");
        var session = new SessionViewModel(config, app);
        var asked = 0;
        app.License.ActivationRequested += () => asked++;
        await session.ConnectAsync();
        Assert.Equal(SessionState.Disconnected, session.State);
        Assert.Null(session.Connection);
        Assert.Equal(1, asked);
    }

    [Fact]
    public async Task A_clock_moved_back_ends_the_trial_and_an_empty_key_sends_nothing()
    {
        // Ten days in, last seen "three days from now": the clock was turned back three days.
        WriteTrial(startedDaysAgo: 10, lastSeenDaysAgo: -3);
        var license = new LicenseViewModel();
        Assert.Equal(0, license.DaysRemaining);
        Assert.False(license.CanConnect);

        var activation = license.ActivateAsync("  ");
        Assert.True(activation.IsCompleted);
        await activation;
        Assert.Equal("Enter your EasyDB license key.", license.Error);
    }

    [Fact]
    public void A_saved_connection_comes_back_with_its_workspace_tabs()
    {
        using var store = LocalStore.Open(Path.Combine(_dir, "easydb.sqlite"));
        var config = ConnectionConfig.Create(DatabaseKind.Sqlite, "local");
        config.FilePath = Path.Combine(_dir, "data.db");
        store.Save(config);
        var first = new AppViewModel(store);
        var session = first.Sessions.Single();
        session.OpenTable(new TableRef("main", "people"));
        var query = session.NewQueryTab("select 1", "Totals");
        session.TogglePin(query);

        var again = new AppViewModel(store).Sessions.Single();
        Assert.Equal(config.Id, again.Id);
        Assert.Equal(["Totals", "people"], again.Tabs.Select(t => t.Title));
        Assert.True(again.Tabs[0].IsPinned);
        Assert.Equal("select 1", again.Tabs[0].Sql);
        Assert.Equal(new TableRef("main", "people"), again.Tabs[1].TableRef);
        Assert.Equal(query.Id, again.SelectedTab?.Id);
    }
}
