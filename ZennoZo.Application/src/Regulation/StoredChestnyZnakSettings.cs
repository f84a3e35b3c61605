namespace ZennoZo.Application.Regulation;

/// <summary>
/// Saved Chestny Znak connection settings. The signer is referenced by certificate thumbprint.
/// </summary>
public sealed record StoredChestnyZnakSettings(
    bool? Enabled,
    string Environment,
    string? Inn,
    string? CertificateThumbprint,
    string SignerMode,
    IReadOnlyList<string> ProductGroups,
    DateTimeOffset UpdatedAt,
    string UpdatedBy,
    string? BaseUrl = null);
