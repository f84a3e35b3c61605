using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Tasks;

/// Результат попытки подгрузить внешние задания.
public sealed record TaskFeed(
    IReadOnlyList<WarehouseTask> Tasks,
    bool SourceAvailable,
    DateTimeOffset? LastImportAt,
    string? LastImportError);

/// Итог операции обновления списка заданий.
public sealed record ImportResult(
    int Created,
    int Updated,
    int Unchanged,
    int Locked,
    IReadOnlyList<string> Errors,
    int Blocked = 0);
