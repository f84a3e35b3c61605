/*
 * Immutable records for a verified license and a stored license entry, both keeping document
 * bytes, signature, SHA-256 hash and original file bytes.
 */
using System;

namespace ZennoZo.Licensing;

/// <summary>
/// License that passed canonical-document + detached-signature verification.
/// </summary>
public sealed record VerifiedLicense(
    LicenseDocument Document,
    byte[] DocumentBytes,
    string Signature,
    string DocumentSha256,
    string KeyId,
    byte[] FileBytes)
{
    /// <summary>
    /// Read from Document, not stored separately.
    /// </summary>
    public string LicenseId => Document.LicenseId;
}

public sealed record StoredLicense(
    long Seq,
    string LicenseId,
    string KeyId,
    string DocumentSha256,
    byte[] Document,
    string Signature,
    byte[] FileBytes,
    DateTimeOffset InstalledAt,
    string InstalledBy);
