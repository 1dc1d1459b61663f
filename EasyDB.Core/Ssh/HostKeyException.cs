namespace EasyDB.Core.Ssh;

/// <summary>
/// The presented host key does not match the pinned fingerprint.
/// </summary>
public sealed class HostKeyException(string host, int port, string fingerprint)
    : Exception($"The SSH host key of {host}:{port} is not trusted yet ({fingerprint}).")
{
    /// <summary>
    /// Host and port identify the entry whose pinned fingerprint did not match the presented key.
    /// </summary>
    public string Host { get; } = host;
    public int Port { get; } = port;
    public string Fingerprint { get; } = fingerprint;
}
