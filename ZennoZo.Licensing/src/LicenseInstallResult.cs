/*
 * Immutable records reporting the outcome of a license install and each store's anchor read
 * status.
 */
namespace ZennoZo.Licensing;

public sealed record AnchorReport(string Store, AnchorReadStatus Status);

public sealed record LicenseInstallResult(
    VerifiedLicense License,
    bool AlreadyInstalled,
    string? PreviousLicenseId,
    bool ClockReset,
    LicenseSnapshot Snapshot);
