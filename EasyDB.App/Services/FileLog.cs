namespace EasyDB.App.Services;

/// <summary>Local log file, cleared once it grows past 2,000,000 bytes. Never rethrows — logging must not crash the app.</summary>
public static class FileLog
{
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        // Serializes writers within this process so the size check and append are not interleaved.
        lock (Gate)
        {
            try
            {
                var path = EasyDB.Core.Store.AppPaths.LogPath;
                // Once the file exceeds 2,000,000 bytes it is emptied before appending, so history
                // is lost rather than rotated.
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000) File.WriteAllText(path, "");
                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch
            {
                // Logging failures must never break the caller.
            }
        }
    }
}
