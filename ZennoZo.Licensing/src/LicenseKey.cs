using System;
using System.Security.Cryptography;

namespace ZennoZo.Licensing;

/// <summary>
/// One entry of the embedded registry. <see cref="PublicKey"/> is the
/// X.509 SubjectPublicKeyInfo of a P-256 key, base64-encoded.
/// </summary>
/// <param name="Note">Where the key is held, for the operators. Never interpreted.</param>
public sealed record LicenseKey(
    string KeyId,
    string Algorithm,
    string PublicKey,
    bool Revoked = false,
    string? Note = null)
{
    /// <summary>
    /// Import the key for verification. The caller owns the result and must
    /// dispose it; an ECDsa is never cached because a disposed key throws on
    /// every use after.
    /// </summary>
    public ECDsa CreateVerifier()
    {
        var key = ECDsa.Create();
        try
        {
            // Bad base64 raises FormatException and a malformed SubjectPublicKeyInfo raises
            // CryptographicException; the filter below turns both into license.unknown_key.
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // A P-384 or P-521 key imports without error, so the size is checked after the import.
            if (key.KeySize != 256)
            {
                throw new LicenseException(
                    "license.algorithm",
                    $"Key '{KeyId}' is not a P-256 key.");
            }
            return key;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // The caller never receives this key, so it is disposed here.
            key.Dispose();
            throw new LicenseException(
                "license.unknown_key",
                $"Key '{KeyId}' cannot be read: {e.Message}");
        }
    }

    /// <summary>
    /// The public half, for registering a key with the issuer or embedding it
    /// here.
    /// </summary>
    public static string PublicKeyOf(ECDsa key) =>
        Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
}
