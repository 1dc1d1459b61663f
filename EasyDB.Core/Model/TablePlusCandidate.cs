/*
 * Holds an imported connection candidate with its driver, a user-set Include flag, a note and
 * separately carried secrets. Matches detects an equivalent existing connection.
 */
namespace EasyDB.Core.Model;

public sealed class TablePlusCandidate
{
    public required ConnectionConfig Config { get; init; }
    public required string Driver { get; init; }
    public bool Include { get; set; }
    public string? Note { get; init; }
    public string? DatabasePassword { get; init; }
    public string? SshPassword { get; init; }
    public string? SshPassphrase { get; init; }

    /// <summary>
    /// Compares identifying fields, including SSH host, port and user, but not passwords. Two
    /// configs both lacking SSH match on those fields.
    /// </summary>
    public bool Matches(ConnectionConfig c)
        => Config.Name == c.Name && Config.Kind == c.Kind && Config.Host == c.Host
        && Config.Port == c.Port && Config.User == c.User
        && Config.Database == c.Database && Config.FilePath == c.FilePath
        && Config.Ssh?.Host == c.Ssh?.Host && Config.Ssh?.Port == c.Ssh?.Port
        && Config.Ssh?.User == c.Ssh?.User;
}
