/*
 * Tracks the trial and license state, persists it to a per-user application-data file and decides
 * whether a connection may proceed. The constructor loads the stored record, and every public
 * entry point calls Tick, which refreshes the clock, saves and raises change notifications.
 * ActivateAsync posts a key to the activation service and keeps the receipt only if its verified
 * claims carry the same key. RevalidateIfNeededAsync reruns activation in the background with the
 * stored key once the last successful check is older than a week. ActivationRequested is raised
 * when a connection is refused, when asked for, or when background revalidation is rejected.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyDB.Core.Licensing;

namespace EasyDB.App.ViewModels;

public sealed partial class LicenseViewModel : ObservableObject
{
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9PGx741YNM9RbsvXK8JHLyzaiBDqW7XambBHgHCwFziEVo01pp5oCWlMpR6RaOKXyy10nBnixuvpR/FDdgY0QQ==";
    private TrialRecord _trial; private LicenseReceipt? _receipt;
    private double _lastCheck, _now;
    private readonly string _path;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _storageError;

    public event Action? ActivationRequested;
    /// <summary>
    /// A receipt counts only if Verified returns claims for this machine's id and the embedded key,
    /// so a receipt copied from another machine does not license this one.
    /// </summary>
    public bool Licensed => _receipt?.Verified(_trial.MachineId, PublicKey) != null;
    public int DaysRemaining => _trial.DaysRemaining(_now);
    public bool CanConnect => StorageError is null && (Licensed || DaysRemaining > 0);
    /// <summary>
    /// Storage errors take precedence over license state, and license state over trial days, so the
    /// texts match the order of checks in CanConnect.
    /// </summary>
    public string Status => StorageError is not null ? "Trial storage needs attention"
        : Licensed ? "Full version activated"
        : DaysRemaining > 0 ? $"Free trial · {DaysRemaining} {(DaysRemaining == 1 ? "day" : "days")} left"
        : "Your 14-day trial has ended";

    public LicenseViewModel()
    {
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "EasyDB", "license-v1.dat");
        _now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _trial = TrialRecord.Fresh(_now);
        if (File.Exists(_path))
            try
            {
                var bytes = File.ReadAllBytes(_path);
                // On Windows the file is DPAPI-encrypted for the current user, so it must be
                // unprotected before parsing; on other systems it is plain JSON.
                if (OperatingSystem.IsWindows()) bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                var s = JsonSerializer.Deserialize<Stored>(bytes, LicenseReceipt.Json)
                    ?? throw new JsonException();
                _trial = s.Trial ?? throw new JsonException(); _receipt = s.Receipt; _lastCheck = s.LastCheck;
            }
            catch { _trial = _trial with { StartedAt = 1 }; }
        Tick();
    }
    public void Tick()
    {
        _now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // LastSeen only moves forward: with LastSeen 1000 and a clock set back to 900, it stays
        // 1000.
        _trial = _trial with { LastSeen = Math.Max(_trial.LastSeen, _now) };
        Save(); Notify();
    }
    public bool AllowConnection()
    {
        Tick();
        if (!CanConnect) ActivationRequested?.Invoke();
        return CanConnect;
    }

    public void RequestActivation() => ActivationRequested?.Invoke();

    private void Notify() { OnPropertyChanged(nameof(Licensed)); OnPropertyChanged(nameof(CanConnect)); OnPropertyChanged(nameof(Status)); }
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Stored(_trial, _receipt, _lastCheck), LicenseReceipt.Json);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path + ".tmp", bytes);
            // Writing to a .tmp file and then moving it over the target with overwrite means a
            // failed write leaves the previous file in place.
            File.Move(_path + ".tmp", _path, true);
            StorageError = null;
        }
        catch
        {
            StorageError = "Could not save your trial or license. Check access to your EasyDB application-data folder and try again.";
        }
    }
    public async Task ActivateAsync(string raw, bool background = false)
    {
        if (Busy) return;
        var key = raw.Trim().ToUpperInvariant();
        // After trimming and upper-casing, an empty key or one longer than 80 characters is
        // rejected before any network call.
        if (key.Length is > 80 or 0) { Error = "Enter your EasyDB license key."; return; }
        Busy = true; if (!background) Error = null;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var response = await client.PostAsJsonAsync("https://activation.example/api/activate", new
            {
                key,
                machineId = _trial.MachineId,
                machineFriendlyName = Environment.MachineName
            });
            if (!response.IsSuccessStatusCode)
            {
                // Only a background check answered with 403 or 404 drops the receipt; other
                // failures keep it and leave _lastCheck unchanged, so the next call retries.
                if (background && response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                {
                    _receipt = null; _lastCheck = _now; Save(); ActivationRequested?.Invoke();
                }
                if (!background)
                {
                    var body = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
                    Error = body?.GetValueOrDefault("error") ?? "Activation is unavailable. Please try again.";
                }
                return;
            }
            var r = await response.Content.ReadFromJsonAsync<LicenseReceipt>();
            // The verified claims must carry the exact key that was sent; a null, unverifiable or
            // mismatched receipt is discarded.
            if (r?.Verified(_trial.MachineId, PublicKey)?.Key != key)
            { if (!background) Error = "The license response could not be verified. Please try again."; return; }
            _receipt = r; _lastCheck = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); Save();
        }
        catch { if (!background) Error = "Could not reach activation. Check your internet connection and try again."; }
        finally { Busy = false; Notify(); }
    }
    public async Task RevalidateIfNeededAsync()
    {
        // 604,800 seconds is seven days; with no verifiable receipt, nothing is revalidated.
        Tick(); if (_now - _lastCheck <= 604_800) return;
        var claims = _receipt?.Verified(_trial.MachineId, PublicKey);
        if (claims != null) await ActivateAsync(claims.Key, true);
    }
    private sealed record Stored(TrialRecord Trial, LicenseReceipt? Receipt, double LastCheck);
}
