namespace ZennoZo.Agent.Maintenance;

public enum MigrationOutcome
{
    Migrated,
    AlreadyMigrated,
}

/// <summary>migrated-from.json: откуда и когда перенесены данные, с отпечатками того, что перенесено.</summary>
public sealed record MigrationMarker(
    string From,
    DateTimeOffset MigratedAt,
    long SchemaVersion,
    string? CertificateFingerprint,
    string? CertificateSha256,
    string? InstallationId);
