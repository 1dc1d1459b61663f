using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace EasyDB.App.Services;

/// <summary>
/// Windows updates: reads the release manifest, downloads the archive it names while checking its
/// size and SHA-256, and hands it to <see cref="PortableUpdate"/> to install.
/// </summary>
public sealed class WindowsUpdater : IDisposable
{
    /// <summary>The release manifest, a <see cref="WindowsUpdate"/> as JSON. It is served from the
    /// same host as license activation.</summary>
    private static readonly Uri Feed = new("https://activation.example/api/windows-update");

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Version CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);

    /// <summary>The release in the manifest when it is newer than this build and not expired, else null.</summary>
    public async Task<WindowsUpdate?> CheckAsync(CancellationToken ct)
    {
        AppDiagnostics.Shared.Record(DiagnosticAction.UpdateCheck);
        var update = await _http.GetFromJsonAsync<WindowsUpdate>(Feed, ct);
        return update is not null && Version.TryParse(update.Version, out var version) && version > CurrentVersion
            && update.ExpiresAt > DateTimeOffset.UtcNow ? update : null;
    }

    /// <summary>Downloads the release to a temporary file and returns its path. A file whose size or
    /// SHA-256 differs from the manifest is deleted and refused.</summary>
    public async Task<string> DownloadAsync(WindowsUpdate update, IProgress<double> progress, CancellationToken ct)
    {
        AppDiagnostics.Shared.Record(DiagnosticAction.UpdateDownload);
        var path = Path.Combine(Path.GetTempPath(), $"easydb-update-{Guid.NewGuid():N}.zip");
        try
        {
            using var response = await _http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(path))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    // More bytes than announced is refused at once rather than after the whole download.
                    if (total > update.Size) throw new InvalidDataException("The download is larger than the release manifest says.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress.Report((double)total / update.Size);
                }
                if (total != update.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The download does not match the release manifest and was discarded.");
            }
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Installs the downloaded archive; the caller exits once this returns.</summary>
    public async Task StartInstallerAsync(string installer, WindowsUpdate update, Func<string?> blocker, Action persist, CancellationToken ct)
    {
        AppDiagnostics.Shared.Record(DiagnosticAction.UpdateInstall);
        await PortableUpdate.StartAsync(installer, blocker, persist, ct);
    }

    public void Dispose() => _http.Dispose();
}
