using EasyDB.App.ViewModels;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Store;

namespace EasyDB.Tests;

/// <summary>The connection editor as the connection dialog drives it, and the connection-file import.</summary>
public class ConnectionTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-conn-").FullName;
    readonly LocalStore _store;
    readonly AppViewModel _app;

    public ConnectionTests()
    {
        _store = LocalStore.Open(Path.Combine(_dir, "easydb.sqlite"));
        _app = new AppViewModel(_store);
    }

    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>The form filled in for the test PostgreSQL server, as a user types it.</summary>
    ConnectionEditorViewModel Editor(ConnectionConfig? config = null)
    {
        var e = new ConnectionEditorViewModel(_app, config ?? DriverTests.Config(DatabaseKind.Postgres, _dir));
        e.Password = "easydb";
        return e;
    }

    [Fact]
    public void Save_stores_config_and_password_and_adds_or_updates_the_session()
    {
        var e = Editor();
        e.Config.Host = "";
        Assert.Equal("Enter a host.", e.Validation());
        e.Config.Host = "127.0.0.1";
        e.PortValue = 70000;
        Assert.Equal("Enter a database port between 1 and 65535.", e.Validation());
        e.PortValue = 55432;
        Assert.Null(e.Validation());
        e.Save();

        var saved = Assert.Single(_store.LoadConnections());
        Assert.Equal(("127.0.0.1", 55432), (saved.Host, saved.Port));
        Assert.Equal("easydb", _app.Secrets.Get(SecretAccount.DbPassword(saved.Id)));
        Assert.Equal(saved.Id, _app.SelectedSession?.Id);

        var edit = Editor(_app.SelectedSession!.Config);
        edit.Config.Name = "renamed";
        edit.Config.IsFavorite = true;
        edit.Save();
        Assert.Equal("renamed", Assert.Single(_app.Sessions).Config.Name);
        Assert.True(Assert.Single(_store.LoadConnections()).IsFavorite);
    }

    [Fact]
    public async Task Test_reports_the_server_or_its_message_and_trusts_an_ssh_host_key_on_request()
    {
        var e = Editor();
        await e.TestAsync();
        Assert.True(e.TestOk);
        Assert.StartsWith("Connected to PostgreSQL", e.TestMessage);

        e.Password = "wrong";
        await e.TestAsync();
        Assert.False(e.TestOk);
        Assert.Contains("password authentication failed", e.TestMessage);

        e.Password = "easydb";
        e.UseSsh = true;
        e.SshAuthMode = SshAuth.Password;
        (e.Ssh.Host, e.Ssh.Port, e.Ssh.User, e.SshPassword) = ("127.0.0.1", DriverTests.Port("EASYDB_TEST_SSH_PORT", 52222), "easydbssh", "easydb-ssh");
        await e.TestAsync();
        // The run's known_hosts starts empty and no other test trusts a key in it.
        Assert.StartsWith("SHA256:", Assert.IsType<HostKeyPrompt>(e.HostKeyPrompt).Fingerprint);
        Assert.False(e.TestOk);
        await e.TrustAndTestAsync();
        Assert.True(e.TestOk, e.TestMessage);
        Assert.Null(e.HostKeyPrompt);
        await e.TestSshAsync();
        Assert.Equal("SSH authentication succeeded.", e.TestMessage);
    }

    [Fact]
    public void Pasted_url_and_supabase_project_fill_the_form()
    {
        var e = Editor();
        e.UseSsh = true;
        Assert.False(e.ApplyConnectionString("not a connection string"));
        Assert.True(e.ApplyConnectionString(" postgresql://bob:p%40ss@db.example:6000/shop?sslmode=require "));
        Assert.Equal(("db.example", 6000, "bob", "shop", SslMode.Require, "p@ss", false),
            (e.Config.Host, e.Config.Port, e.Config.User, e.Config.Database, e.Config.SslMode, e.Password, e.UseSsh));

        e.IsSupabase = true;
        e.SupabaseRef = "abcdefghij";
        e.SupabaseRegion = "eu-west-2";
        Assert.Equal(("aws-0-eu-west-2.pooler.supabase.com", 5432, "postgres.abcdefghij"), (e.Config.Host, e.Config.Port, e.Config.User));
        e.SupabaseMode = SupabaseMode.Transaction;
        Assert.Equal(("aws-0-eu-west-2.pooler.supabase.com", 6543), (e.Config.Host, e.Config.Port));
        e.SupabaseMode = SupabaseMode.Direct;
        Assert.Equal(("db.abcdefghij.supabase.co", 5432, "postgres"), (e.Config.Host, e.Config.Port, e.Config.User));
    }
}
