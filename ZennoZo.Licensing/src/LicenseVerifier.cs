/*
 * Verifies a licence file offline in a fixed order: size cap, envelope JSON, format tag, signature
 * and document presence, a pinned unrevoked key, the algorithm, base64 decoding, the ECDSA
 * signature over the decoded document, then the signed document's JSON, its key id and Validate's
 * structural checks. It then rebuilds a canonical envelope from the verified parts and requires
 * the input to equal it byte for byte, so the unsigned envelope text cannot differ from what
 * LicenseFile.AboutFor derives. Each failure throws a LicenseException whose code LicenseMessages
 * turns into user text.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZennoZo.Licensing;

/// <summary>
/// Verifies a signed licence file entirely offline against the public keys pinned in this build.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>A licence file is a handful of kilobytes; anything large is not one.</summary>
    public const int MaxBytes = 65536;

    /// <summary>
    /// Checks the file's structure, its signature and that the signing key is pinned and not revoked.
    /// Throws a <see cref="LicenseException"/> carrying a stable error code otherwise.
    /// </summary>
    public static VerifiedLicense Verify(byte[] file, LicenseTrust trust)
    {
        // Checked before any parsing, so oversized input never reaches the JSON reader; the
        // message reports 65536 / 1024 = 64 KB.
        if (file.Length > MaxBytes)
            throw new LicenseException("license.too_large", $"A licence file may be at most {MaxBytes / 1024} KB.");

        LicenseFile envelope;
        try
        {
            // A JSON null literal deserializes to null and is turned into a JsonException so it is
            // reported as malformed.
            envelope = JsonSerializer.Deserialize<LicenseFile>(file, LicenseJson.Options)
                       ?? throw new JsonException("empty");
        }
        catch (JsonException ex)
        {
            throw new LicenseException("license.malformed", "Not a licence file (JSON): " + ex.Message);
        }

        // Ordinal comparison; a missing format also fails here.
        if (envelope.Format != "zennozo.license-file.v1")
            throw new LicenseException("license.format", $"Unsupported licence file format '{envelope.Format}'.");

        var signature = envelope.Signature;
        if (signature is null || string.IsNullOrWhiteSpace(signature.Value))
            throw new LicenseException("license.unsigned", "The licence is not signed.");

        if (string.IsNullOrEmpty(envelope.Document))
            throw new LicenseException("license.malformed", "The licence file has no document.");

        var key = trust.Find(signature.KeyId)
                  ?? throw new LicenseException("license.unknown_key",
                        $"The licence is signed with an unknown key '{signature.KeyId}'.");
        // Revocation is checked before any cryptography runs.
        if (key.Revoked)
            throw new LicenseException("license.key_revoked", $"The key '{key.KeyId}' that signed this licence is revoked.");

        // The algorithm declared in the file and the one on the pinned key must both match.
        if (signature.Algorithm != "ECDSA-P256-SHA256" || key.Algorithm != "ECDSA-P256-SHA256")
            throw new LicenseException("license.algorithm", $"Unsupported signature algorithm '{signature.Algorithm}'.");

        byte[] documentBytes, signatureBytes;
        try
        {
            // The signature covers the decoded document bytes, not the base64 text.
            documentBytes = Convert.FromBase64String(envelope.Document);
            signatureBytes = Convert.FromBase64String(signature.Value);
        }
        catch (FormatException)
        {
            throw new LicenseException("license.malformed", "The licence document or signature is not base64.");
        }

        using var ecdsa = key.CreateVerifier();
        // IeeeP1363 expects the raw r‖s concatenation (64 bytes for P-256), not a DER-encoded
        // signature.
        if (!ecdsa.VerifyData(documentBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new LicenseException("license.bad_signature",
                "The licence signature does not verify: it was changed after signing or signed with another key.");

        LicenseDocument document;
        try
        {
            // The document is parsed only after its signature has verified.
            document = JsonSerializer.Deserialize<LicenseDocument>(documentBytes, LicenseJson.Options)
                       ?? throw new JsonException("empty");
        }
        catch (JsonException ex)
        {
            throw new LicenseException("license.malformed", "The signed licence document is not valid JSON: " + ex.Message);
        }

        // The document must name the same key as its signature.
        if (!string.Equals(document.KeyId, signature.KeyId, StringComparison.Ordinal))
            throw new LicenseException("license.bad_signature", "The licence names another signing key than its signature.");

        Validate(document);

        // The file must be exactly the canonical serialisation of the envelope rebuilt from its verified parts.
        var canonical = new LicenseFile("zennozo.license-file.v1", LicenseFile.AboutFor(document), envelope.Document,
            new LicenseSignature(signature.KeyId, signature.Algorithm, signature.Value));
        // Any difference in whitespace, field order or the unsigned fields makes the bytes differ
        // and fails here.
        if (!LicenseFile.Serialize(canonical).AsSpan().SequenceEqual(file))
            throw new LicenseException("license.malformed", "The licence file was changed after it was issued (it is not byte for byte what was signed).");

        return new VerifiedLicense(document, documentBytes, signature.Value, LicenseJson.Sha256(documentBytes), key.KeyId, file);
    }

    /// <summary>Structural checks on a document whose signature has verified.</summary>
    public static void Validate(LicenseDocument document)
    {
        // Runs its checks in order and throws on the first failure; Verify calls it only after the
        // signature has verified.
        if (document.Schema != "zennozo.license.v1")
            throw new LicenseException("license.schema", $"Unsupported licence schema '{document.Schema}' (expected zennozo.license.v1).");

        if (string.IsNullOrWhiteSpace(document.LicenseId) || document.LicenseId.Length > 64)
            throw new LicenseException("license.schema", "The licence has no valid licence id.");

        if (!Guid.TryParse(document.InstallationId, out _))
            throw new LicenseException("license.schema", "The licence has no valid installation id.");

        var binding = document.MachineBinding;
        // The hash must be 64 hex characters, the length of a SHA-256 digest in hex, and the
        // factors must include installation-id.
        if (binding is null || binding.Hash.Length != 64 || !binding.Hash.All(Uri.IsHexDigit) || binding.Factors is not { Count: > 0 } ||
            !binding.Factors.Contains("installation-id"))
            throw new LicenseException("license.schema", "The licence has no valid machine binding.");

        var customer = document.Customer;
        if (customer is null || string.IsNullOrWhiteSpace(customer.Name))
            throw new LicenseException("license.schema", "The licence names no customer.");

        // Equal start and end dates are rejected too, because the end must be strictly later.
        if (document.ValidUntil <= document.ValidFrom)
            throw new LicenseException("license.dates", "The licence ends before it starts.");
        // A default DateTimeOffset means the field was absent from the JSON.
        if (document.IssuedAt == default || document.ValidFrom == default)
            throw new LicenseException("license.dates", "The licence has no issue or start date.");

        var limits = document.Limits;
        // Null limits and zero limits pass; only negative limits are rejected.
        if (limits is not null && (limits.Warehouses < 0 || limits.MobileDevices < 0))
            throw new LicenseException("license.schema", "The licence has negative limits.");

        if (string.IsNullOrWhiteSpace(document.KeyId))
            throw new LicenseException("license.schema", "The licence names no key.");
    }
}
