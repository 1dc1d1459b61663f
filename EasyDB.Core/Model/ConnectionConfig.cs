using System.Text.Json.Serialization;

namespace EasyDB.Core.Model;

/// <summary>
/// A saved connection. LocalStore keeps it as JSON; its passwords are never part of it and live
/// in the secret store under the connection's Id.
/// </summary>
public sealed class ConnectionConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DatabaseKind Kind { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Database { get; set; } = "";
    public string User { get; set; } = "";
    /// <summary>The database file of a SQLite connection.</summary>
    public string FilePath { get; set; } = "";
    public string Folder { get; set; } = "";
    public bool IsFavorite { get; set; }
    public EnvironmentColor Color { get; set; }
    /// <summary>Enforced by the server session where the engine can, and by the app elsewhere.</summary>
    public bool ReadOnly { get; set; }
    public SslMode SslMode { get; set; } = SslMode.Prefer;
    public string SslRootCert { get; set; } = "";
    public SshConfig? Ssh { get; set; }
    public SupabaseConfig? Supabase { get; set; }
    /// <summary>Engine options with no field of their own, e.g. "srv" and TLS options for MongoDB.</summary>
    public Dictionary<string, string> Extra { get; set; } = [];

    /// <summary>The name, or for an unnamed connection what it points at.</summary>
    [JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name
        : Kind == DatabaseKind.Sqlite ? Path.GetFileName(FilePath)
        : Database.Length > 0 ? $"{Database} on {Host}" : Host;

    /// <summary>A new connection of the kind, with a fresh Id and the kind's default port.</summary>
    public static ConnectionConfig Create(DatabaseKind kind, string name) => new()
    {
        Kind = kind, Name = name, Port = kind.DefaultPort(), Host = kind.IsServer() ? "localhost" : "",
    };

    /// <summary>A deep copy with the same Id: the tunnel, Supabase settings and options are copied too.</summary>
    public ConnectionConfig Clone()
    {
        var copy = (ConnectionConfig)MemberwiseClone();
        copy.Ssh = Ssh is null ? null : Ssh.Copy();
        copy.Supabase = Supabase is null ? null : Supabase.Copy();
        copy.Extra = new Dictionary<string, string>(Extra);
        return copy;
    }
}

public sealed class SshConfig
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "";
    public SshAuth Auth { get; set; }
    /// <summary>Private key file for key authentication; may start with "~".</summary>
    public string KeyPath { get; set; } = "";

    internal SshConfig Copy() => (SshConfig)MemberwiseClone();
}

/// <summary>A Supabase project: the host, port and user follow from its ref, region and mode.</summary>
public sealed class SupabaseConfig
{
    public SupabaseMode Mode { get; set; }
    public string ProjectRef { get; set; } = "";
    public string Region { get; set; } = "";
    /// <summary>The pooler's host; derived from the region when empty.</summary>
    public string PoolerHost { get; set; } = "";

    internal SupabaseConfig Copy() => (SupabaseConfig)MemberwiseClone();

    /// <summary>Fills host, port, user and database from the project ref and the connection mode.</summary>
    public void Apply(ConnectionConfig c)
    {
        if (PoolerHost.Length == 0 && Region.Length > 0) PoolerHost = $"aws-0-{Region}.pooler.supabase.com";
        c.Database = c.Database.Length > 0 ? c.Database : "postgres";
        c.SslMode = SslMode.Require;
        if (Mode == SupabaseMode.Direct)
        {
            c.Host = ProjectRef.Length > 0 ? $"db.{ProjectRef}.supabase.co" : c.Host;
            c.Port = 5432;
            c.User = "postgres";
        }
        else
        {
            c.Host = PoolerHost.Length > 0 ? PoolerHost : c.Host;
            c.Port = Mode == SupabaseMode.Transaction ? 6543 : 5432;
            c.User = ProjectRef.Length > 0 ? "postgres." + ProjectRef : c.User;
        }
    }
}
