using ZennoZo.Licensing;

namespace ZennoZo.Application.External;

/// <summary>One held audit event awaiting operator decision.</summary>
public sealed record LicenseBacklogItem(
    Guid OperationId,
    LicenseFeature Module,
    LicenseBacklogReason Reason,
    DateTimeOffset EventAt,
    DateTimeOffset HeldAt,
    LicenseBacklogStatus Status = LicenseBacklogStatus.Held,
    DateTimeOffset? DecidedAt = null,
    string? DecidedBy = null,
    string? DecisionReason = null);

/// <summary>A continuous licensed or unlicensed period used when reasoning about events.</summary>
public sealed record LicenseModulePeriod(
    LicenseFeature Module,
    bool Licensed,
    DateTimeOffset From,
    DateTimeOffset? Until)
{
    /// <summary>Whether the period covers <paramref name="at"/>.</summary>
    public bool Contains(DateTimeOffset at) => From <= at && (Until is null || at < Until.Value);
}
