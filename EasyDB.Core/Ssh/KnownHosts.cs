/*
 * Keeps trusted SSH host-key fingerprints in a text file of "host:port fingerprint" lines, which
 * the constructor loads once into memory. IsTrusted checks that map, and Trust updates it and then
 * rewrites the whole file.
 */
namespace EasyDB.Core.Ssh;

/// <summary>
/// App-private known_hosts keyed by host and port, mapping each to a trusted fingerprint.
/// </summary>
public sealed class KnownHosts
{
    private readonly string _path;
    private readonly Dictionary<string, string> _entries = new();

    public KnownHosts(string path)
    {
        _path = path;
        if (File.Exists(path))
            foreach (var line in File.ReadAllLines(path))
            {
                // The line is split at its first space only, so any spaces inside the fingerprint
                // are kept. Lines without two parts are skipped, and a repeated key keeps the last
                // fingerprint read.
                var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2) _entries[parts[0]] = parts[1];
            }
    }

    private static string Key(string host, int port) => $"{host}:{port}";

    public bool IsTrusted(string host, int port, string fingerprint) =>
        _entries.TryGetValue(Key(host, port), out var fp) && fp == fingerprint;

    public void Trust(string host, int port, string fingerprint)
    {
        _entries[Key(host, port)] = fingerprint;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllLines(_path, _entries.Select(e => e.Key + " " + e.Value));
    }
}
