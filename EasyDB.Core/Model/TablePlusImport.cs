/*
 * Turns a TablePlus connection export into one import candidate per saved connection. Load reads a
 * file and accepts only the encrypted form, while Parse takes encrypted or plain bytes and
 * decrypts when the two header bytes match. Parse then picks a reader by content (binary plist,
 * XML plist or JSON), each yielding nested dictionaries, lists, strings and booleans. The
 * Connections list is taken from that tree and each entry is mapped by Candidate to a
 * ConnectionConfig plus its secrets. Errors surface as FormatException with a user-facing message,
 * and the decrypted buffer is zeroed before Parse returns.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace EasyDB.Core.Model;

/// <summary>Reads TablePlus connection exports: either a password-protected
/// .tableplusconnection file, or already decrypted export bytes.</summary>
public static class TablePlusImport
{
    /// <summary>
    /// 16 × 1024 × 1024 bytes; this caps the input size and also any single object length in the
    /// binary plist reader.
    /// </summary>
    const int MaxBytes = 16_777_216;

    public static IReadOnlyList<TablePlusCandidate> Load(string path, string? password = null)
    {
        using var file = File.OpenRead(path);
        // The size is checked before copying, so an oversized file is never read into memory.
        if (file.Length > MaxBytes)
            throw new FormatException("Choose a TablePlus export smaller than 16 MB.");
        using var input = new MemoryStream();
        file.CopyTo(input);
        var data = input.ToArray();
        // Unlike Parse, Load rejects plain exports and requires the encrypted header.
        if (data.Length < 2 || data[0] != 3 || data[1] != 1)
            throw new FormatException("Choose a password-protected .tableplusconnection export with passwords included.");
        return Parse(data, password);
    }

    public static IReadOnlyList<TablePlusCandidate> Parse(byte[] bytes, string? password = null)
    {
        if (bytes.Length > MaxBytes)
            throw new FormatException("Choose a TablePlus export smaller than 16 MB.");
        // Holds only the decrypted buffer so the finally block can wipe it; the caller's array is
        // not touched.
        byte[]? exported = null;
        try
        {
            if (bytes.Length >= 2 && bytes[0] == 3 && bytes[1] == 1)
                bytes = exported = Decrypt(bytes, password);
            object? raw;
            // A "bplist00" prefix selects the binary reader, a leading '<' after trimming selects
            // XML, and anything else is parsed as JSON.
            if (bytes.AsSpan().StartsWith("bplist00"u8)) raw = new BinaryPlist(bytes).Read();
            else
            {
                var text = Encoding.UTF8.GetString(bytes).TrimStart();
                if (text.StartsWith('<'))
                {
                    // The first child of the plist root is the top value; an empty root is
                    // rejected.
                    var plist = XDocument.Parse(text).Root?.Elements().FirstOrDefault()
                                ?? throw new FormatException();
                    raw = ReadXml(plist);
                }
                else
                {
                    using var doc = JsonDocument.Parse(bytes);
                    raw = ReadJson(doc.RootElement);
                }
            }
            // The top value may be the list itself or a dictionary wrapping it under either key
            // spelling; a dictionary with neither key gives null and fails the next check.
            if (raw is Dictionary<string, object?> dict)
                raw = dict.GetValueOrDefault("Connections") ?? dict.GetValueOrDefault("connections");
            // A single non-dictionary entry rejects the whole file rather than being skipped.
            if (raw is not List<object?> items || items.Any(x => x is not Dictionary<string, object?>))
                throw new FormatException();
            // This Select overload also passes the index, which Candidate uses to name unnamed
            // entries.
            return items.Cast<Dictionary<string, object?>>().Select(Candidate).ToList();
        }
        catch (Exception ex) when (ex is JsonException or XmlException or ArgumentException
            or IndexOutOfRangeException or OverflowException)
        {
            // Only the listed exception types are rewrapped; FormatExceptions from Decrypt and the
            // readers pass through with their own messages.
            throw new FormatException("This file is not a supported TablePlus connection export.");
        }
        finally
        {
            if (exported != null) CryptographicOperations.ZeroMemory(exported);
        }
    }

    /// <summary>
    /// The layout read here is: bytes 2–9 are the AES-key salt, 10–17 the MAC-key salt, 18–33 the
    /// CBC IV, then the ciphertext, and the last 32 bytes are an HMAC-SHA256 over everything before
    /// them. The smallest accepted input is 82 bytes (34 + 16 + 32), and the length minus 66 must
    /// divide by 16; for example, 98 bytes leaves two ciphertext blocks.
    /// </summary>
    static byte[] Decrypt(byte[] data, string? password)
    {
        if (data.Length < 82 || (data.Length - 66) % 16 != 0)
            throw new FormatException("The TablePlus export is damaged.");
        if (string.IsNullOrEmpty(password))
            throw new FormatException("Enter the password used to protect this TablePlus export.");
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        // Both keys come from PBKDF2-SHA1 with 10,000 rounds over one password with different
        // salts, so the tag can be checked before any decryption.
        var macKey = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, data.AsSpan(10, 8), 10_000, HashAlgorithmName.SHA1, 32);
        byte[]? aesKey = null;
        try
        {
            // A mismatch means either a wrong password or altered bytes, and both cases get the
            // same message.
            if (!CryptographicOperations.FixedTimeEquals(
                    HMACSHA256.HashData(macKey, data.AsSpan(0, data.Length - 32)), data.AsSpan(^32)))
                throw new CryptographicException();
            aesKey = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, data.AsSpan(2, 8), 10_000, HashAlgorithmName.SHA1, 32);
            using var aes = Aes.Create();
            aes.Key = aesKey;
            // Bad PKCS7 padding also throws CryptographicException and ends in the same message.
            return aes.DecryptCbc(data.AsSpan(34, data.Length - 66), data.AsSpan(18, 16), PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            throw new FormatException("The password is incorrect or the file is damaged. Check the password or export again.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(macKey);
            if (aesKey != null) CryptographicOperations.ZeroMemory(aesKey);
        }
    }

    static TablePlusCandidate Candidate(Dictionary<string, object?> fields, int i)
    {
        var c = new Dictionary<string, object?>(fields, StringComparer.OrdinalIgnoreCase);
        string? S(params string[] keys) => keys.Select(k => c.GetValueOrDefault(k)?.ToString())
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));
        bool B(params string[] keys) => S(keys)?.ToLowerInvariant() is "true" or "1";
        int I(int fallback, params string[] keys) => int.TryParse(S(keys), out var v) ? v : fallback;
        var driver = S("Driver", "DatabaseType") ?? "?";
        var normalized = driver.ToLowerInvariant();
        // Drivers are matched by substring, so "PostgreSQL" or "Redshift" map to Postgres. An
        // unmatched driver leaves kind null, gets a Postgres placeholder config, is excluded and
        // carries a note.
        DatabaseKind? kind = normalized.Contains("postgres") || normalized.Contains("cockroach") || normalized.Contains("redshift") ? DatabaseKind.Postgres
            : normalized.Contains("mysql") || normalized.Contains("mariadb") ? DatabaseKind.Mysql
            : normalized.Contains("sqlite") ? DatabaseKind.Sqlite
            : normalized.Contains("mongo") ? DatabaseKind.Mongo : null;
        // Unnamed entries are numbered by position from 1, so the third becomes "TablePlus 3".
        var config = ConnectionConfig.Create(kind ?? DatabaseKind.Postgres, S("ConnectionName", "Name") ?? $"TablePlus {i + 1}");
        config.Folder = S("GroupName", "Group") ?? "";
        // Unknown or missing environment names give no color.
        config.Color = (S("Enviroment", "Environment")?.ToLowerInvariant()) switch
        {
            "production" => EnvironmentColor.Red, "staging" => EnvironmentColor.Yellow,
            "testing" or "development" => EnvironmentColor.Blue, "integration" => EnvironmentColor.Teal,
            "local" => EnvironmentColor.Green, _ => EnvironmentColor.None
        };
        config.ReadOnly = B("isReadOnly", "ReadOnly");
        var password = S("DatabasePassword");
        string? note = kind == null ? $"{driver} is not supported." : null;
        if (kind == DatabaseKind.Sqlite) config.FilePath = S("DatabasePath", "DatabaseHost", "Path") ?? "";
        else if (kind != null)
        {
            config.Host = S("DatabaseHost", "Host") ?? "localhost";
            var dsn = new[] { password, config.Host }.FirstOrDefault(s =>
                s?.StartsWith("mongodb://") == true || s?.StartsWith("mongodb+srv://") == true);
            // The parsed config replaces the one built so far, so name, folder, color and
            // read-only are copied back onto it.
            if (kind == DatabaseKind.Mongo && dsn != null && ConnectionString.Parse(dsn) is { } parsed)
            {
                var previous = config;
                config = parsed.Config;
                config.Name = previous.Name;
                config.Folder = previous.Folder;
                config.Color = previous.Color;
                config.ReadOnly = previous.ReadOnly;
                // If the string came from the password field, that field held no plain password,
                // so the parsed one is used; otherwise the stored password wins and the parsed one
                // only fills a gap.
                password = dsn == password ? parsed.Password : password ?? parsed.Password;
            }
            else
            {
                config.Port = I(kind.Value.DefaultPort(), "DatabasePort", "Port");
                config.Database = S("DatabaseName", "Database") ?? "";
                config.User = S("DatabaseUser", "User", "Username") ?? "";
                // TLS mode 1 gives Require, 2 gives VerifyFull, and any other or missing value
                // gives Prefer.
                config.SslMode = I(0, "TLSMode", "SSLMode") switch { 1 => SslMode.Require, 2 => SslMode.VerifyFull, _ => SslMode.Prefer };
            }
            config.SslRootCert = S("TLSRootCert", "SSLRootCert", "SSLCACert") ?? "";
            if (B("isOverSSH", "UseSSH") && S("ServerAddress", "SSHHost") is { } sshHost)
            {
                var sshKey = S("ServerPrivateKey", "SSHPrivateKey", "ServerPrivateKeyName") ?? "";
                // Key auth is chosen when the flag is set or any key name is present; otherwise
                // the agent is used.
                var hasKey = B("isUsePrivateKey", "UsePrivateKey") || sshKey.Length > 0;
                var keyPath = ResolveKeyPath(sshKey);
                config.Ssh = new SshConfig
                {
                    Host = sshHost, Port = I(22, "ServerPort", "SSHPort"), User = S("ServerUser", "SSHUser") ?? "",
                    Auth = hasKey ? SshAuth.Key : SshAuth.Agent, KeyPath = keyPath
                };
                // A key missing locally does not stop the import, but its note replaces any
                // earlier one.
                if (hasKey && !File.Exists(Ssh.SshTunnel.ExpandKeyPath(keyPath)))
                    note = "Choose your local SSH private key in Edit Connection before connecting.";
            }
        }
        return new TablePlusCandidate
        {
            Config = config, Driver = driver, Include = kind != null, Note = note,
            DatabasePassword = password, SshPassword = S("ServerPassword"),
            SshPassphrase = S("ServerPrivateKeyPassphrase", "SSHKeyPassphrase", "ServerPassphrase")
        };
    }

    /// <summary>TablePlus stores the SSH private key as a file name. A rooted or
    /// home-relative path is kept as is; a bare file name is looked up under ~/.ssh;
    /// anything else yields an empty path.</summary>
    internal static string ResolveKeyPath(string key)
    {
        // "~/k" and "/home/k" are kept, and "C:\k" passes the drive-letter test. "id_rsa" becomes
        // the ~/.ssh path only if that file exists, and "keys/id" becomes empty.
        if (key.StartsWith('~') || Path.IsPathRooted(key) || key.Length > 2 && char.IsLetter(key[0]) && key[1] == ':')
            return key;
        if (key.Length == 0 || key.Contains('/') || key.Contains('\\')) return "";
        var inUserDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", key);
        return File.Exists(inUserDirectory) ? inUserDirectory : "";
    }

    /// <summary>
    /// Numbers stay as their JSON text, matching the string form the plist readers produce for
    /// integers.
    /// </summary>
    static object? ReadJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => ReadJson(p.Value)),
        JsonValueKind.Array => e.EnumerateArray().Select(ReadJson).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => e.ToString(),
        _ => null
    };

    /// <summary>
    /// Plist dicts alternate key and value elements, so pairs are taken two at a time; an odd count
    /// or a duplicate key throws, and Parse reports the file as unsupported. Other values become
    /// their text.
    /// </summary>
    static object? ReadXml(XElement e) => e.Name.LocalName switch
    {
        "dict" => e.Elements().Chunk(2).ToDictionary(p => p[0].Value, p => ReadXml(p[1])),
        "array" => e.Elements().Select(ReadXml).ToList(),
        "true" => true, "false" => false,
        _ => e.Value
    };

    /// <summary>
    /// Reads from the 32-byte trailer the offset size, reference size, object count, top object id
    /// and offset-table position, then decodes objects on demand by id.
    /// </summary>
    sealed class BinaryPlist
    {
        byte[] data;
        int _offsetSize;
        int _refSize;
        int _count;
        int _table;
        int _objectsRead;
        readonly Dictionary<int, object?> _cache;
        public BinaryPlist(byte[] data)
        {
            this.data = data;
            _cache = new();
        }
        public object? Read()
        {
            if (data.Length < 40) throw new FormatException();
            int t = data.Length - 32;
            _offsetSize = data[t + 6];
            _refSize = data[t + 7];
            _count = checked((int)UInt(t + 8, 8));
            _table = checked((int)UInt(t + 24, 8));
            // Sizes outside 1–8, an empty object set, or an offset table running into the trailer
            // are rejected.
            if (_count <= 0 || _offsetSize is < 1 or > 8 || _refSize is < 1 or > 8 ||
                _table + (long)_count * _offsetSize > t) throw new FormatException();
            return Object(checked((int)UInt(t + 16, 8)), 0);
        }
        ulong UInt(int at, int n)
        {
            if (n is < 1 or > 8 || at < 0 || at + (long)n > data.Length) throw new FormatException();
            ulong v = 0;
            for (int i = 0; i < n; i++) v = v << 8 | data[at + i];
            return v;
        }
        object? Object(int id, int depth)
        {
            // The depth cap of 64 bounds recursion, including reference cycles, which the cache
            // cannot catch because entries are stored only after decoding returns. The visit
            // counter also counts cache hits.
            if (depth > 64 || ++_objectsRead > 1_000_000 || id < 0 || id >= _count) throw new FormatException();
            if (_cache.TryGetValue(id, out var cached)) return cached;
            return _cache[id] = Decode(id, depth);
        }
        object? Decode(int id, int depth)
        {
            // An object must start after the 8-byte header and before the offset table.
            int p = checked((int)UInt(_table + id * _offsetSize, _offsetSize));
            if (p < 8 || p >= _table) throw new FormatException();
            // The high nibble is the type and the low nibble an inline length; 15 means the length
            // follows as an integer. For example, 0x5F then 0x10 0x20 gives length 32.
            byte marker = data[p++]; int type = marker >> 4, n = marker & 15;
            if (type == 0) return n == 9 ? true : n == 8 ? false : null;
            // An integer occupies 2^n bytes and is returned as decimal text.
            if (type == 1) return UInt(p, 1 << n).ToString();
            if (n == 15)
            {
                byte extra = data[p++];
                if (extra >> 4 != 1) throw new FormatException();
                n = checked((int)UInt(p, 1 << (extra & 15)));
                p += 1 << (extra & 15);
            }
            if (n < 0 || n > MaxBytes || p > _table) throw new FormatException();
            object? Child(int i) => Object(checked((int)UInt(p + i * _refSize, _refSize)), depth + 1);
            if (type is 5 or 6)
            {
                // Type 6 counts two-byte big-endian units, so n = 4 reads 8 bytes; type 5 reads n
                // bytes as UTF-8.
                int bytes = checked(n * (type == 6 ? 2 : 1));
                if (p + (long)bytes > _table) throw new FormatException();
                return (type == 6 ? Encoding.BigEndianUnicode : Encoding.UTF8).GetString(data, p, bytes);
            }
            if (type is 10 or 13)
            {
                // Arrays hold n references and dictionaries 2n, with all keys first and then all
                // values; a non-string key rejects the file.
                if (p + (long)n * _refSize * (type == 13 ? 2 : 1) > _table) throw new FormatException();
                if (type == 10) return Enumerable.Range(0, n).Select(Child).ToList();
                return Enumerable.Range(0, n).ToDictionary(i => Child(i) as string ?? throw new FormatException(),
                    i => Child(n + i));
            }
            // Types 2, 3, 4 and 8 are accepted as null; any other type rejects the file.
            return type is 2 or 3 or 4 or 8 ? null : throw new FormatException();
        }
    }
}
