using EasyDB.Core.Model;
using EasyDB.Core.Secrets;
using EasyDB.Core.Ssh;

namespace EasyDB.Core.Drivers;

/// <summary>A live connection together with the SSH tunnel it travels through, if any.</summary>
public sealed class OpenedConnection(IDatabaseConnection connection, SshTunnel? tunnel) : IAsyncDisposable
{
    public IDatabaseConnection Connection { get; } = connection;
    public SshTunnel? Tunnel { get; } = tunnel;

    public async ValueTask DisposeAsync()
    {
        // The tunnel is closed even if closing the database connection throws.
        try { await Connection.DisposeAsync(); }
        finally { Tunnel?.Dispose(); }
    }
}

/// <summary>
/// Opens connections from configs. Owns the one ordering decision the user sees: SSH tunnel first,
/// then the database behind it. Only server engines get a tunnel.
/// </summary>
public static class ConnectionFactory
{
    public static async Task<OpenedConnection> OpenAsync(
        ConnectionConfig c, ISecretStore secrets, KnownHosts? known, CancellationToken ct)
    {
        SshTunnel? tunnel = null;
        var host = c.Host;
        var port = c.Port;

        // A tunnel is opened only for server engines, so an SSH setting on SQLite is ignored.
        if (c.Ssh != null && c.Kind.IsServer())
        {
            // Password authentication reads the SSH password secret; any other method reads the
            // key's passphrase.
            var sshSecret = c.Ssh.Auth == SshAuth.Password
                ? secrets.Get(SecretAccount.SshPassword(c.Id))
                : secrets.Get(SecretAccount.SshPassphrase(c.Id));
            // The tunnel has to be up before the database connects, because the driver is pointed
            // at its local end.
            tunnel = await SshTunnel.OpenAsync(c.Ssh, sshSecret, c.Host, c.Port, known, ct);
            // From here on the driver sees only the loopback host and the tunnel's local port,
            // never the configured host.
            host = "127.0.0.1";
            port = tunnel.LocalPort;
        }

        try
        {
            // Reading the secret sits inside the try, so a failure here still closes the tunnel.
            var password = secrets.Get(SecretAccount.DbPassword(c.Id));
            IDatabaseConnection connection = c.Kind switch
            {
                DatabaseKind.Postgres => await PostgresDbConnection.OpenAsync(c, host, port, password, ct),
                DatabaseKind.Mysql => await MySqlDbConnection.OpenAsync(c, host, port, password, ct),
                DatabaseKind.Sqlite => await SqliteDbConnection.OpenAsync(c, ct),
                DatabaseKind.Mongo => await MongoDbConnection.OpenAsync(c, host, port, password, ct),
                _ => throw new NotSupportedException("Unknown database engine."),
            };
            return new OpenedConnection(connection, tunnel);
        }
        // Supabase's direct endpoint is IPv6-only, and the connector has no word for it.
        catch (Exception e) when (c.Supabase is { Mode: SupabaseMode.Direct } &&
            !e.Message.Contains("password", StringComparison.OrdinalIgnoreCase) &&
            !e.Message.Contains("authentication", StringComparison.OrdinalIgnoreCase))
        {
            // Errors that mention a password or authentication skip this hint and fall through to
            // the plain rethrow.
            tunnel?.Dispose();
            throw new DatabaseException(new DatabaseError(
                e.Message + "\n\nSupabase direct connections are IPv6-only. On an IPv4 network " +
                "they cannot connect: open Edit Connection and switch to the Session pooler."));
        }
        catch
        {
            // A failed open must not leave a tunnel running with nothing to close it.
            tunnel?.Dispose();
            throw;
        }
    }
}
