/*
 * Resolves the data directory once per process, from an override variable or the platform's usual
 * per-user location, and creates it; the store, known-hosts and log paths all sit inside it.
 */
using System;
using System.IO;

namespace EasyDB.Core.Store;

/// <summary>OS data-dir resolution: Windows / macOS / Linux.</summary>
public static class AppPaths
{
    /// <summary>Per-OS data directory, created on first access. EASYDB_DATA_DIR overrides.</summary>
    public static string DataDir { get; } = Compute();

    /// <summary>
    /// DataDir is fixed when the type initializes, so a later change to EASYDB_DATA_DIR does not
    /// move these files.
    /// </summary>
    public static string StorePath => Path.Combine(DataDir, "easydb.sqlite");
    public static string KnownHostsPath => Path.Combine(DataDir, "known_hosts");
    public static string LogPath => Path.Combine(DataDir, "easydb.log");

    private static string Compute()
    {
        string? overrideDir = Environment.GetEnvironmentVariable("EASYDB_DATA_DIR");
        string dir;
        // A non-empty override is used as given, without normalization, and wins over every OS
        // rule.
        if (!string.IsNullOrEmpty(overrideDir)) dir = overrideDir;
        else if (OperatingSystem.IsWindows())
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EasyDB");
        else if (OperatingSystem.IsMacOS())
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "Library", "Application Support", "EasyDB.NET");
        else
        {
            // An unset or empty XDG_DATA_HOME falls back to ~/.local/share/EasyDB.
            string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            dir = Path.Combine(string.IsNullOrEmpty(xdg)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                    : xdg,
                "EasyDB");
        }
        // This does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }
}
