using ZennoZo.Domain.Sync;

namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>
/// Планируемое внешнее действие. Это НАМЕРЕНИЕ: доменное событие внутри
/// склада состоялось, и внешнюю систему можно уведомить.
/// </summary>
/// <param name="Operation">Имя операции во внешней системе.</param>
/// <param name="Outcome">Решение: что с операцией делать — см. <see cref="PlannedActionOutcome"/>.</param>
/// <param name="Consignment">
/// Партия, из-за которой принято решение. Для событий без партии — null.
/// </param>
/// <param name="ProductGroup">
/// Группа маркировки товара, ради которой сформировано действие, — «обувь»,
/// «вода». Может быть пустой.
/// </param>
/// <param name="RuleId">Код применённого правила.</param>
/// <param name="RuleVersion">Версия применённого правила.</param>
/// <param name="Source">Источник правила.</param>
/// <param name="Reason">Пояснение решения — человеческим языком.</param>
public sealed record PlannedExternalAction(
    string Key,
    ExternalSystem System,
    string Operation,
    PlannedActionOutcome Outcome,
    string Title,
    string? Consignment,
    string? ProductGroup,
    string? RuleId,
    int? RuleVersion,
    string? Source,
    IReadOnlyList<int> Lines,
    IReadOnlyList<string> Codes,
    string Reason);
