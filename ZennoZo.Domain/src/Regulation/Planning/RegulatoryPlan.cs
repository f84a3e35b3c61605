using ZennoZo.Domain.Sync;

namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>
/// План одного доменного события: какие действия во внешних системах
/// нужны.
/// </summary>
/// <param name="Event">Доменное событие, по которому построен план.</param>
/// <param name="RuleSetVersion">Версия набора правил, по которой принято решение.</param>
/// <param name="Actions">Планируемые действия.</param>
public sealed record RegulatoryPlan(
    WarehouseEvent Event,
    string RuleSetVersion,
    IReadOnlyList<PlannedExternalAction> Actions,
    /// <summary>
    /// Sha256 связки правил, по которой принималось решение,
    /// или null, если он не известен.
    /// </summary>
    string? RulePackSha256 = null)
{
    /// <summary>Действия, которые требуются.</summary>
    public IReadOnlyList<PlannedExternalAction> Required =>
        Actions.Where(a => a.Outcome == PlannedActionOutcome.Required).ToList();

    /// <summary>
    /// Действия, для решения по которым нужна настройка.
    /// </summary>
    public IReadOnlyList<PlannedExternalAction> NeedsConfiguration =>
        Actions.Where(a => a.Outcome == PlannedActionOutcome.NeedsConfiguration).ToList();

    /// <summary>
    /// Человеческий итог: «Нужно: ФСРАР RECEIPT (вода);
    /// Честный Знак ACCEPTANCE (вода). Не требуется: ИСМП. Не определено
    /// — нужна настройка: „1С:ТиС“».
    /// </summary>
    public string Summary
    {
        get
        {
            string Part(string title, PlannedActionOutcome outcome, Func<PlannedExternalAction, string> name)
            {
                // Distinct collapses repeated names, so two not-required actions for the same
                // system show once, while required ones stay separate per system, operation and
                // product group.
                var items = Actions
                    .Where(a => a.Outcome == outcome)
                    .Select(name)
                    .Distinct()
                    .ToList();
                // An empty part returns "" so the filter below drops it and no bare title or extra
                // space appears.
                return items.Count == 0 ? "" : $"{title}: {string.Join("; ", items)}.";
            }
            // Parts keep a fixed order: required, then not required, then needing configuration.
            var text = string.Join(" ", new[]
            {
                Part("Нужно", PlannedActionOutcome.Required, a => $"{RegulatoryOperationPlanner.SystemName(a.System)} {a.Operation}"
                    + (a.ProductGroup is null ? "" : $" ({a.ProductGroup})")),
                Part("Не требуется", PlannedActionOutcome.NotRequired, a => RegulatoryOperationPlanner.SystemName(a.System)),
                Part("Не определено — нужна настройка", PlannedActionOutcome.NeedsConfiguration,
                    a => RegulatoryOperationPlanner.SystemName(a.System)),
            }.Where(p => p.Length > 0));
            // When every part is empty, as with no actions, the fallback sentence replaces an
            // empty string.
            return text.Length == 0 ? "Внешних действий не требуется." : text;
        }
    }
}
