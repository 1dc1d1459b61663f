namespace EasyDB.Core.Ssh;

/// <summary>
/// The presented host key does not match the pinned fingerprint.
/// </summary>
public sealed class HostKeyException : Exception
{
    /// <summary>
    /// Host and port identify the entry whose pinned fingerprint did not match the presented key.
    /// </summary>
    public string Host { get; }
    public int Port { get; }
    public string Fingerprint { get; }
}
