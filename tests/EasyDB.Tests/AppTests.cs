using System.Runtime.CompilerServices;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>The program's own view models as the main window joins them.</summary>
public class AppTests : IDisposable
{
    /// <summary>The data folder and the licence file of this test run live in fresh temporary
    /// folders, set before anything reads them.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolders()
    {
        Environment.SetEnvironmentVariable("EASYDB_DATA_DIR", Directory.CreateTempSubdirectory("easydb-data-").FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("easydb-xdg-").FullName);
    }

    readonly string _dir = Directory.CreateTempSubdirectory("easydb-app-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Load_on_an_empty_data_folder_gives_no_sessions_and_a_running_trial()
    {
        var app = AppViewModel.Load();
        Assert.Empty(app.Sessions);
        Assert.Null(app.SelectedSession);
        Assert.True(app.License.CanConnect);
        Assert.StartsWith("Free trial", app.License.Status);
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
