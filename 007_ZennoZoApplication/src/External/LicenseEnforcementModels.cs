using ZennoZo.Licensing;

namespace ZennoZo.Application.External;

/// <summary>Why a held audit entry exists.</summary>
public enum LicenseBacklogReason
{
    /// <summary>Module was not licensed or was fail-closed when the event arrived.</summary>
    ModuleUnlicensedAtEventTime = 0,

    /// <summary>The append queue/pipeline was temporarily unavailable.</summary>
    AppendUnavailable = 1,
}

/// <summary>Held-entry processing status.</summary>
public enum LicenseBacklogStatus
{
    /// <summary>Waiting for an operator decision.</summary>
    Held = 0,

    /// <summary>Operator reconciled it into normal audit.</summary>
    Reconciled = 1,

    /// <summary>Operator intentionally rejected it.</summary>
    Rejected = 2,
}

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
