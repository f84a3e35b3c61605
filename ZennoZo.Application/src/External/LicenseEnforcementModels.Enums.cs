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
