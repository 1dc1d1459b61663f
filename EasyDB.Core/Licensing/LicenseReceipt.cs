using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EasyDB.Core.Licensing;

/// <summary>The signed entitlement blob.</summary>
public sealed record LicenseClaims(string Product, int Version, string Key, string MachineId, double IssuedAt);

/// <summary>
/// A license receipt: `base64(payload json).base64(raw r‖s)`, verified here against the baked-in public key.
/// </summary>
public sealed record LicenseReceipt(string Payload, string Signature)
{
    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, so the payload's
    /// lower-case keys bind to the record.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The claims, or <c>null</c> if the signature, the product, the version or the machine don't match.</summary>
    public LicenseClaims? Verified(
        string machineId,
        string publicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9PGx741YNM9RbsvXK8JHLyzaiBDqW7XambBHgHCwFziEVo01pp5oCWlMpR6RaOKXyy10nBnixuvpR/FDdgY0QQ==")
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            var payload = Convert.FromBase64String(Payload);
            // The signature must be the raw 64-byte r‖s concatenation, not DER; a DER-encoded
            // signature fails verification and yields null.
            if (!ecdsa.VerifyData(
                    payload, Convert.FromBase64String(Signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            // Deserialization runs only on bytes whose signature already verified.
            var claims = JsonSerializer.Deserialize<LicenseClaims>(payload, Json);
            // Every claim must match: product "easydb", version 1, a non-empty key and this
            // machine's id. A receipt copied to another machine verifies but still returns null.
            return claims is { Product: "easydb", Version: 1, MachineId: var id, Key.Length: > 0 } && id == machineId
                ? claims : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            // Malformed base64, a bad key, a bad signature or bad JSON all mean "not licensed"
            // rather than an exception.
            return null;
        }
    }
}

/// <summary>
/// The start of the user's 14-day trial.
/// </summary>
public sealed record TrialRecord(string MachineId, double StartedAt, double LastSeen)
{
    /// <summary>A trial starting now.</summary>
    public static TrialRecord Fresh(double now) => new(Guid.NewGuid().ToString(), now, now);

    /// <summary>Whole days left of trial right now.</summary>
    public int DaysRemaining(double now)
    {
        // A zero start, a last-seen before the start, or a clock more than 300 seconds behind the
        // last sighting all end the trial.
        if (StartedAt <= 0 || LastSeen < StartedAt || now < LastSeen - 300) return 0;
        // Counting from the later of now and LastSeen stops a rolled-back clock from adding days.
        // For example, 13.2 days in leaves 0.8 days, which rounds up to 1; the result stays
        // between 0 and 14.
        return (int)Math.Clamp(Math.Ceiling((StartedAt + 14 * 86400d - Math.Max(now, LastSeen)) / 86400), 0, 14);
    }
}
