using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Снимок запуска сверки с «Меркурием»: когда и кем запущена, найденные позиции.
/// <see cref="Error"/> — ошибка запуска или null.
/// </summary>
public sealed record MercuryReconciliationRun(
    Guid Id,
    DateTimeOffset At,
    string By,
    IReadOnlyList<MercuryReconciliationItem> Items,
    string? Error = null);
