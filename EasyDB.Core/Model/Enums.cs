using System.Text.Json.Serialization;

namespace EasyDB.Core.Model;

/// <summary>The engines a connection can open. Stored by name inside the connection JSON.</summary>
public enum DatabaseKind { Postgres, Mysql, Sqlite, Mongo }

public static class DatabaseKinds
{
    /// <summary>Full name of the engine, as the connection editor and status bar show it.</summary>
    public static string Title(this DatabaseKind kind) => kind switch
    {
        DatabaseKind.Postgres => "PostgreSQL",
        DatabaseKind.Mysql => "MySQL / MariaDB",
        DatabaseKind.Sqlite => "SQLite",
        _ => "MongoDB",
    };

    /// <summary>Engines reached over the network; only these get a host, a port and a tunnel.</summary>
    public static bool IsServer(this DatabaseKind kind) => kind != DatabaseKind.Sqlite;

    /// <summary>The engine's usual port; 0 for a file database.</summary>
    public static int DefaultPort(this DatabaseKind kind) => kind switch
    {
        DatabaseKind.Postgres => 5432,
        DatabaseKind.Mysql => 3306,
        DatabaseKind.Mongo => 27017,
        _ => 0,
    };
}

public enum SqlDialect { Postgres, Mysql, Sqlite, Mongo }

public enum SslMode { Disable, Prefer, Require, VerifyFull }

/// <summary>Csv comes first: it is the default choice and the fallback of the export dialog.</summary>
public enum ExportFormat { Csv, Tsv, Json, Markdown, Insert }

/// <summary>The JSON member name is also the label the filter bar shows.</summary>
public enum FilterOp
{
    [JsonStringEnumMemberName("=")] Eq,
    [JsonStringEnumMemberName("≠")] Neq,
    [JsonStringEnumMemberName(">")] Gt,
    [JsonStringEnumMemberName("≥")] Gte,
    [JsonStringEnumMemberName("<")] Lt,
    [JsonStringEnumMemberName("≤")] Lte,
    [JsonStringEnumMemberName("contains")] Contains,
    [JsonStringEnumMemberName("starts with")] StartsWith,
    [JsonStringEnumMemberName("like")] Like,
    [JsonStringEnumMemberName("is null")] IsNull,
    [JsonStringEnumMemberName("is not null")] NotNull,
    [JsonStringEnumMemberName("in list")] InList,
}

public enum Conjunction { And, Or }

public enum SummaryFunction { Count, Sum, Average, Minimum, Maximum }

/// <summary>Ctid is PostgreSQL's physical row id, RowId SQLite's implicit rowid.</summary>
public enum RowIdentifierKind { None, Ctid, RowId, PrimaryKey }

public enum ObjectKind { Function, Procedure, Trigger, Event, Index }

public enum EnvironmentColor { None, Red, Yellow, Blue, Teal, Green }

public static class EnvironmentColors
{
    /// <summary>The environment the colour tags, e.g. "Production" for red.</summary>
    public static string Label(this EnvironmentColor c) => c switch
    {
        EnvironmentColor.Red => "Production",
        EnvironmentColor.Yellow => "Staging",
        EnvironmentColor.Blue => "Development",
        EnvironmentColor.Teal => "Testing",
        EnvironmentColor.Green => "Local",
        _ => "",
    };

    /// <summary>Colour and meaning, as the connection editor offers it.</summary>
    public static string Title(this EnvironmentColor c) =>
        c == EnvironmentColor.None ? "No tag" : $"{c.Label()} ({c.ToString().ToLowerInvariant()})";
}

public enum SshAuth { Password, Key, Agent }

/// <summary>Supabase's direct endpoint and its two poolers (session on 5432, transaction on 6543).</summary>
public enum SupabaseMode { Session, Transaction, Direct }
