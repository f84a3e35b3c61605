namespace ZennoZo.Application.Etrn;

/// <summary>Сводка контура в жизненном цикле кассы без HTTP и CommonLib.</summary>
public sealed record EtrnCycleSummary(
    bool InShift,
    bool MandatoryOnline,
    int? LastApiError,
    string? LastApiMessage,
    int PendingEntityItems,
    DateTime? LastOnlineOkUtc,
    DateTime? LastOnlineFailUtc,
    DateTime? LastApiFailUtc,
    int DeferredAfterApiFail,
    int TotalGisDeferOccurrences,
    /// <summary>Последний API-fail без приписки к отчёту смены (таймеры ожидания GIS).</summary>
    DateTime? LastApiFailUtcGlobal);

/// <summary>
/// Audit entry compared by value, so two notes with the same actor, action and detail count as
/// equal.
/// </summary>
public sealed record EtrnAuditNote(string Actor, string Action, string Detail);
