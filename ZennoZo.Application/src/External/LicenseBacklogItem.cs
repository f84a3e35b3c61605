using ZennoZo.Licensing;

namespace ZennoZo.Application.External;

/// <summary>
/// Работа, отложенная из-за лицензии — не отказ. Три причины: запланировано без лицензии;
/// событие пришло без лицензии; или удерживается после того, как лицензия ушла.
/// </summary>
public sealed record LicenseBacklogItem(
    Guid OperationId,
    ExternalSystem System,
    LicenseFeature Module,
    LicenseBacklogReason Reason,
    string Summary,
    DateTimeOffset At,
    LicenseBacklogStatus Status,
    DateTimeOffset? Decided,
    string? DecidedBy,
    string? Reasoning);
