/*
 * Parse turns a postgres, mysql or mongodb URL into a new ConnectionConfig and its password by
 * peeling the text from the outside in: scheme, then query, then database path, then credentials,
 * then host and port, then options. Render goes the other way but writes only MongoDB URIs. The
 * two share the "srv" entry of Extra, which carries the mongodb+srv scheme: Parse sets it, and
 * Render reads it back to choose the scheme and leave out the port.
 */
namespace EasyDB.Core.Model;

/// <summary>Server URLs (postgres://, mysql://, mongodb://, …) to and from connection configs.</summary>
public static class ConnectionString
{
    /// <summary>The config and password a URL names, or null when the text is not such a URL.</summary>
    public static (ConnectionConfig Config, string? Password)? Parse(string text)
    {
        // A result of 0 or less means there is no scheme, or the text begins with "://", so it is
        // not a URL.
        var sep = text.IndexOf("://", StringComparison.Ordinal);
        if (sep <= 0) return null;
        var scheme = text[..sep].ToLowerInvariant();
        DatabaseKind? kind = scheme switch
        {
            "postgres" or "postgresql" => DatabaseKind.Postgres,
            "mysql" or "mariadb" => DatabaseKind.Mysql,
            "mongodb" or "mongodb+srv" => DatabaseKind.Mongo,
            _ => null,
        };
        if (kind is null) return null;
        var c = ConnectionConfig.Create(kind.Value, "");
        var rest = text[(sep + 3)..];
        var query = "";
        // The query is cut off first, so a '/' or '@' inside an option value cannot be read as a
        // path or credentials.
        if (rest.IndexOf('?') is var q and >= 0) { query = rest[(q + 1)..]; rest = rest[..q]; }
        if (rest.IndexOf('/') is var slash and >= 0) { c.Database = Uri.UnescapeDataString(rest[(slash + 1)..]); rest = rest[..slash]; }
        string? password = null;
        // The last '@' is taken, so in "u:p@ss@h" the user is u, the password "p@ss" and the host
        // h.
        if (rest.LastIndexOf('@') is var at and >= 0)
        {
            var credentials = rest[..at];
            rest = rest[(at + 1)..];
            // Only the first colon splits, so a password may itself hold colons.
            var colon = credentials.IndexOf(':');
            c.User = Uri.UnescapeDataString(colon < 0 ? credentials : credentials[..colon]);
            if (colon >= 0) password = Uri.UnescapeDataString(credentials[(colon + 1)..]);
        }
        // A Mongo URI may list several hosts; the first one is the host the form shows.
        var host = rest.Split(',')[0];
        // A bracketed IPv6 host such as "[::1]:5433" gives Host "::1" and leaves ":5433" for the
        // port.
        if (host.StartsWith('[') && host.IndexOf(']') is var end and > 0)
        {
            c.Host = host[1..end];
            host = host[(end + 1)..];
        }
        else
        {
            c.Host = host.Split(':')[0];
            host = host[c.Host.Length..];
        }
        if (host.StartsWith(':'))
            c.Port = int.TryParse(host[1..], out var port) ? port : 0;
        if (c.Host.Length == 0) c.Host = "localhost";
        if (scheme == "mongodb+srv") c.Extra["srv"] = "true";
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            var value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
            switch (key.ToLowerInvariant())
            {
                case "sslmode" or "ssl-mode":
                    c.SslMode = value.ToLowerInvariant() switch
                    {
                        "disable" or "disabled" => SslMode.Disable,
                        "require" or "required" => SslMode.Require,
                        "verify-full" or "verify_identity" or "verify-ca" or "verify_ca" => SslMode.VerifyFull,
                        _ => SslMode.Prefer,
                    };
                    break;
                case "sslrootcert" or "ssl-ca":
                    c.SslRootCert = value;
                    break;
                default:
                    // Unknown options are kept only for MongoDB, where Render writes them back;
                    // for the SQL engines they are dropped.
                    if (kind == DatabaseKind.Mongo) c.Extra[key] = value;
                    break;
            }
        }
        return (c, password);
    }

    /// <summary>The MongoDB URI of a config, with its options, as the dump tools take it.</summary>
    public static string Render(ConnectionConfig c, string? password)
    {
        var srv = c.Extra.GetValueOrDefault("srv") == "true";
        var uri = srv ? "mongodb+srv://" : "mongodb://";
        if (c.User.Length > 0)
            uri += Uri.EscapeDataString(c.User) + (password is null ? "" : ":" + Uri.EscapeDataString(password)) + "@";
        // A host with a colon is an IPv6 address, bracketed so that Parse can split it from the
        // port again.
        uri += c.Host.Contains(':') ? "[" + c.Host + "]" : c.Host;
        if (!srv && c.Port > 0) uri += ":" + c.Port;
        uri += "/" + Uri.EscapeDataString(c.Database);
        // "srv" is left out because the scheme already says it.
        var options = c.Extra.Where(e => e.Key != "srv")
            .Select(e => Uri.EscapeDataString(e.Key) + "=" + Uri.EscapeDataString(e.Value)).ToList();
        if (c.SslRootCert.Length > 0) options.Add("tlsCAFile=" + Uri.EscapeDataString(c.SslRootCert));
        return options.Count > 0 ? uri + "?" + string.Join("&", options) : uri;
    }
}
