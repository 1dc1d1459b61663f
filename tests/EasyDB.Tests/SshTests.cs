/*
 * Opens a PostgreSQL connection through an SSH tunnel. The database and SSH passwords are held in
 * a SecretStore over a temp local store, and host keys in a temp known_hosts file. The first open
 * must fail with HostKeyException. Trusting the reported fingerprint lets later opens through,
 * first by password and then by key. A wrong stored password ends in SshAuthenticationException.
 */
using EasyDB.Core.Drivers;
using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Ssh;
using EasyDB.Core.Store;
using Renci.SshNet.Common;

namespace EasyDB.Tests;

/// <summary>Saved passwords and the SSH tunnel, against the sshd and PostgreSQL tests/run.sh starts.</summary>
public class SshTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("easydb-ssh-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns the first value of the first row of SELECT 1, as text.
    /// </summary>
    static async Task<string?> SelectOne(OpenedConnection o) =>
        (await o.Connection.ExecuteAsync("SELECT 1"))[0].Rows[0].Values[0];

    [Fact]
    public async Task Tunnel_needs_a_trusted_host_key_then_reaches_the_database_by_password_and_key()
    {
        using var store = LocalStore.Open(Path.Combine(_dir, "store.sqlite"));
        var secrets = new SecretStore(store, _ => { });
        var known = new KnownHosts(Path.Combine(_dir, "known_hosts"));
        var c = DriverTests.Config(DatabaseKind.Postgres, _dir);
        c.Ssh = new SshConfig { Host = "127.0.0.1", Port = DriverTests.Port("EASYDB_TEST_SSH_PORT", 52222), User = "easydbssh", Auth = SshAuth.Password };
        secrets.Set(SecretAccount.DbPassword(c.Id), "easydb");
        secrets.Set(SecretAccount.SshPassword(c.Id), "easydb-ssh");

        var refused = await Assert.ThrowsAsync<HostKeyException>(() => ConnectionFactory.OpenAsync(c, secrets, known, default));
        Assert.Equal((c.Ssh.Host, c.Ssh.Port), (refused.Host, refused.Port));
        Assert.StartsWith("SHA256:", refused.Fingerprint);
        known.Trust(refused.Host, refused.Port, refused.Fingerprint);

        await using (var o = await ConnectionFactory.OpenAsync(c, secrets, known, default))
        {
            // The tunnel listens on its own local port, which differs from the database port in
            // the config.
            Assert.NotEqual(c.Port, o.Tunnel!.LocalPort);
            Assert.Equal("1", await SelectOne(o));
        }

        c.Ssh.Auth = SshAuth.Key;
        // The key path comes from EASYDB_TEST_SSH_KEY, or from the fixed path when that variable
        // is unset.
        c.Ssh.KeyPath = Environment.GetEnvironmentVariable("EASYDB_TEST_SSH_KEY") ?? "/tmp/easydb-test/ssh/client_key";
        await using (var o = await ConnectionFactory.OpenAsync(c, secrets, known, default))
            Assert.Equal("1", await SelectOne(o));

        c.Ssh.Auth = SshAuth.Password;
        secrets.Set(SecretAccount.SshPassword(c.Id), "wrong");
        // The stored SSH password was just replaced with a wrong one, so the SSH login is refused.
        var denied = await Assert.ThrowsAsync<SshAuthenticationException>(() => ConnectionFactory.OpenAsync(c, secrets, known, default));
        Assert.Contains("Permission denied", denied.Message);

        // The test needs no database: it authenticates and closes.
        await SshTunnel.TestAsync(c.Ssh, "easydb-ssh", known);
    }
}
