using System.Security.Cryptography;
using System.Text;
using EasyDB.Core.Store;

namespace EasyDB.Core.Secrets;

/// <summary>Where connections keep their passwords, by account name.</summary>
public interface ISecretStore
{
    string? Get(string account);
    /// <summary>A null value deletes the secret.</summary>
    void Set(string account, string? value);
}

/// <summary>
/// Account names of a connection's secrets. They start with "{id}/", which is how
/// LocalStore.Delete finds them.
/// </summary>
public static class SecretAccount
{
    public static string DbPassword(Guid connectionId) => $"{connectionId}/db-password";
    public static string SshPassword(Guid connectionId) => $"{connectionId}/ssh-password";
    public static string SshPassphrase(Guid connectionId) => $"{connectionId}/ssh-passphrase";
}

/// <summary>
/// Secrets in the local store's secrets table. On Windows each blob is protected for the
/// current user with DPAPI; elsewhere it is stored as is, inside the user's data folder.
/// </summary>
public sealed class SecretStore(LocalStore store, Action<string> log) : ISecretStore
{
    public string? Get(string account)
    {
        var blob = store.SecretBlob(account);
        if (blob is null) return null;
        try
        {
            if (OperatingSystem.IsWindows()) blob = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(blob);
        }
        catch (CryptographicException e)
        {
            // A blob protected for another user or machine reads as no password.
            log($"Could not read the saved secret {account}: {e.Message}");
            return null;
        }
    }

    public void Set(string account, string? value)
    {
        if (value is null) { store.SetSecretBlob(account, null); return; }
        var blob = Encoding.UTF8.GetBytes(value);
        if (OperatingSystem.IsWindows()) blob = ProtectedData.Protect(blob, null, DataProtectionScope.CurrentUser);
        store.SetSecretBlob(account, blob);
    }
}
