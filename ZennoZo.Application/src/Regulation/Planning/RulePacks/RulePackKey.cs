using System;
using System.Security.Cryptography;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// One entry of the trust store: the public half of a release key, and whether
/// it has been revoked.
/// </summary>
public sealed record RulePackKey(
    string KeyId,
    string Algorithm,
    string PublicKey,
    bool Revoked = false,
    string? Note = null)
{
    /// <summary>A verifier for this key, or a typed error if the key material is unusable.</summary>
    public ECDsa CreateVerifier()
    {
        var ecdsa = ECDsa.Create();
        try
        {
            // Expects base64 SubjectPublicKeyInfo; bad base64 throws FormatException, bad key data
            // CryptographicException, both mapped below.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // Only 256-bit keys pass; this error is neither caught type, so it propagates
            // unchanged.
            if (ecdsa.KeySize != 256)
                throw new RulePackException(
                    RulePackCodes.AlgorithmUnsupported,
                    $"Key '{KeyId}' is not a P-256 key.");
            return ecdsa;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // On failure the caller never receives this instance, so it is released here.
            ecdsa.Dispose();
            throw new RulePackException(RulePackCodes.UnknownKey,
                $"Key '{KeyId}' cannot be read: {e.Message}");
        }
    }
}
