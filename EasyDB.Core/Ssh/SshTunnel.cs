using EasyDB.Core.Model;
using Renci.SshNet;
using Renci.SshNet.Common;
using SshNet.Agent;

namespace EasyDB.Core.Ssh;

/// <summary>
/// An SSH session with one local forward: 127.0.0.1:LocalPort on this machine reaches
/// remoteHost:remotePort as the SSH server sees it. The server's host key must be in KnownHosts.
/// </summary>
public sealed class SshTunnel : IDisposable
{
    private readonly SshClient _client;
    private readonly ForwardedPortLocal _forward;

    private SshTunnel(SshClient client, ForwardedPortLocal forward)
    {
        _client = client;
        _forward = forward;
    }

    public int LocalPort => (int)_forward.BoundPort;

    public static async Task<SshTunnel> OpenAsync(SshConfig ssh, string? secret, string remoteHost, int remotePort,
        KnownHosts? known, CancellationToken ct)
    {
        var client = await ConnectAsync(ssh, secret, known, ct);
        try
        {
            // Port 0 lets the system choose a free local port; BoundPort then reports it.
            var forward = new ForwardedPortLocal("127.0.0.1", 0, remoteHost, (uint)remotePort);
            client.AddForwardedPort(forward);
            forward.Start();
            return new SshTunnel(client, forward);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Closes the forward, then the session.</summary>
    public void Dispose()
    {
        try { _forward.Stop(); }
        catch (Exception) { }
        _forward.Dispose();
        _client.Dispose();
    }

    /// <summary>Authenticates and closes again, without forwarding anything.</summary>
    public static async Task TestAsync(SshConfig ssh, string? secret, KnownHosts known)
    {
        using var client = await ConnectAsync(ssh, secret, known, CancellationToken.None);
        client.Disconnect();
    }

    /// <summary>A leading "~" stands for the user's home folder.</summary>
    public static string ExpandKeyPath(string path) =>
        path == "~" || path.StartsWith("~/") || path.StartsWith("~\\")
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Length > 2 ? path[2..] : "")
            : path;

    /// <summary>The keys held by the ssh-agent that SSH_AUTH_SOCK names (on Windows, OpenSSH's agent pipe).</summary>
    private static SshAgentPrivateKey[] AgentKeys()
    {
        try { return new SshAgent().RequestIdentities(); }
        catch (Exception ex) when (ex is SshAgentException or IOException or System.Net.Sockets.SocketException)
        {
            throw new SshAgentException("No SSH agent is reachable. Start ssh-agent, add your key with ssh-add, and make sure SSH_AUTH_SOCK is set.", ex);
        }
    }

    private static async Task<SshClient> ConnectAsync(SshConfig ssh, string? secret, KnownHosts? known, CancellationToken ct)
    {
        AuthenticationMethod auth = ssh.Auth switch
        {
            SshAuth.Password => new PasswordAuthenticationMethod(ssh.User, secret ?? ""),
            SshAuth.Key => new PrivateKeyAuthenticationMethod(ssh.User,
                string.IsNullOrEmpty(secret) ? new PrivateKeyFile(ExpandKeyPath(ssh.KeyPath)) : new PrivateKeyFile(ExpandKeyPath(ssh.KeyPath), secret)),
            _ => new PrivateKeyAuthenticationMethod(ssh.User, AgentKeys()),
        };
        var client = new SshClient(new ConnectionInfo(ssh.Host, ssh.Port, ssh.User, auth) { Timeout = TimeSpan.FromSeconds(10) });
        string? refused = null;
        // Without KnownHosts nothing is pinned; with it, an unknown or changed key stops the handshake.
        client.HostKeyReceived += (_, e) =>
        {
            var fingerprint = "SHA256:" + e.FingerPrintSHA256;
            if (known is null || known.IsTrusted(ssh.Host, ssh.Port, fingerprint)) return;
            refused = fingerprint;
            e.CanTrust = false;
        };
        try
        {
            await client.ConnectAsync(ct);
            return client;
        }
        catch (Exception) when (refused is not null)
        {
            client.Dispose();
            throw new HostKeyException(ssh.Host, ssh.Port, refused);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
