/*
 * Picks the marking and tracking rules that apply to a product for one operation on one date,
 * drawing from the profiles kept at construction. Resolve keeps profiles that target the product
 * by id or by normalized GTIN, are valid at the date and cover the operation. It then sorts them
 * so the first is the winner. When a manual profile wins, the best non-manual candidate is
 * reported as overridden and a warning is attached. Explain turns a profile into the reason text,
 * and Day formats its dates.
 */
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Domain.Regulation;

/// <summary>
/// Выбор цепочки маркировки по ТОВАРУ.
/// 
/// Приоритет:
///   1. Записи для данного product_id важнее записей для GTIN.
///   2. Ручная запись важнее записи справочника Честного ЗНАКа, та — записи 1С.
///   3. Затем более поздняя дата начала действия и более свежее изменение.
///   4. Нет подходящих записей — товар считается немаркируемым.
/// </summary>
public sealed class RegulatoryProfileResolver
{
    private readonly IReadOnlyList<RegulatoryProfile> _profiles;

    public RegulatoryProfileResolver(IEnumerable<RegulatoryProfile> profiles)
    {
        // Only profiles flagged IsCurrent are kept. The list is built once here, so later changes
        // to the source sequence do not reach the resolver.
        _profiles = profiles.Where(p => p.IsCurrent).ToList();
    }

    /// <param name="effectiveDate">Дата определения цепочки — действующая дата приёмки.</param>
    public ResolvedRegulation Resolve(
        Product product,
        RegulatedOperation operation,
        DateTimeOffset effectiveDate)
        => Resolve(product.Id, product.Gtin, operation, effectiveDate);

    public ResolvedRegulation Resolve(
        Guid? productId,
        string? gtin,
        RegulatedOperation operation,
        DateTimeOffset effectiveDate)
    {
        // A GTIN that cannot be normalized becomes null, so only profiles bound to the product id
        // can match.
        var gtin14 = Gtin.TryNormalize(gtin, out var n, false) ? n : null;

        // A null ValidFrom sorts as the earliest possible start. The final ascending sort by Id
        // makes the winner deterministic when every other key ties.
        var candidates = _profiles
            .Where(p => Targets(p, productId, gtin14))
            .Where(p => p.IsValidAt(effectiveDate))
            .Where(p => p.AppliesTo(operation))
            // Общий порядок — по product_id над GTIN, ручная над Честным ЗНАКом
            // и 1С, затем по времени.
            .OrderByDescending(p => p.IsProductSpecific)
            .ThenByDescending(p => Rank(p.Source))
            .ThenByDescending(p => p.ValidFrom ?? DateTimeOffset.MinValue)
            .ThenByDescending(p => p.UpdatedAt)
            .ThenBy(p => p.Id)
            .ToList();

        // No matching profile yields the shared Unregulated result, with no profile, reason or
        // warning computed.
        if (candidates.Count == 0)
            return ResolvedRegulation.Unregulated;

        // Если победила ручная запись, первое неручное правило среди кандидатов
        // считается переопределённым: оно попадает в обоснование вместе с
        // предупреждением «Используется ручное правило вместо данных …».
        var overridden = candidates[0].Source == ProfileSource.Manual
            ? candidates.FirstOrDefault(p => p.Source != ProfileSource.Manual)
            : null;
        // Overridden is null whenever a non-manual profile wins, so the warning stays null too.
        var warning = overridden is null ? null : OverrideWarning(overridden.Source);
        var explanation = Explain(candidates[0]);
        // For example, with a manual winner and a ChestnyZnak runner-up, the reason reads as the
        // warning, the manual explanation, then "Вместо:" and the ChestnyZnak explanation.
        if (overridden is not null)
            explanation = $"{warning}. {explanation} Вместо: {Explain(overridden)}";

        return new ResolvedRegulation(
            ChestnyZnakMode: candidates[0].ChestnyZnakMode,
            ChestnyZnakRequired: candidates[0].ChestnyZnakRequired,
            ChestnyZnakGroup: candidates[0].ChestnyZnakGroup,
            MercuryRequired: candidates[0].MercuryRequired,
            EtrnRequired: candidates[0].EtrnRequired,
            Profile: candidates[0],
            Reason: explanation,
            Overrides: overridden,
            Warning: warning);
    }

    /// <summary>Предупреждение о переопределении ручной записью.</summary>
    public static string OverrideWarning(ProfileSource overridden) =>
        overridden == ProfileSource.ChestnyZnak
            ? "⚠ Используется ручное правило вместо данных Честного ЗНАКа"
            : "⚠ Используется ручное правило вместо данных 1С";

    private static bool Targets(RegulatoryProfile p, Guid? productId, string? gtin14)
    {
        // A profile bound to a product matches only that product id, even when its GTIN equals the
        // product's. With a null productId it never matches.
        if (p.ProductId is not null) return p.ProductId == productId;
        // GTIN profiles must hold exactly the normalized value to match, because no normalization
        // is applied to p.Gtin.
        return gtin14 is not null && p.Gtin == gtin14;
    }

    /// <summary>
    /// Any source other than Manual and ChestnyZnak ranks 1, the lowest.
    /// </summary>
    private static int Rank(ProfileSource source) => source switch
    {
        ProfileSource.Manual       => 3, // ручное над всем
        ProfileSource.ChestnyZnak  => 2,
        _                          => 1
    };

    private static string Explain(RegulatoryProfile p)
    {
        var target = p.IsProductSpecific ? "профиль товара" : $"профиль GTIN {p.Gtin}";
        var source = p.Source switch
        {
            ProfileSource.ChestnyZnak => "из каталога Честного ЗНАКа",
            ProfileSource.Manual      => "задан вручную",
            _                         => "из 1С"
        };
        // With only ValidFrom the text is "действует с" plus the day. With neither bound it is
        // empty.
        var validity = (p.ValidFrom, p.ValidTo) switch
        {
            ({ } f, { } t)  => $", действует с {Day(f)} до {Day(t)}",
            ({ } f, null)   => $", действует с {Day(f)}",
            (null, { } t)   => $", действует до {Day(t)}",
            _               => ""
        };
        var kind = p.ChestnyZnakMode switch
        {
            ChestnyZnakMode.Individual => $"Честный ЗНАК («{p.ChestnyZnakGroup}»): поштучно, каждый код",
            ChestnyZnakMode.Aggregate  => $"Честный ЗНАК («{p.ChestnyZnakGroup}»): по кодам упаковок",
            ChestnyZnakMode.Quantity   => $"Честный ЗНАК («{p.ChestnyZnakGroup}»): учёт по количеству",
            _                          => "без маркировки"
        };
        var systems = (p.MercuryRequired ? "; Меркурий (ВСД)" : "")
                    + (p.EtrnRequired ? "; ЭТрН" : "");
        var note = p.Note is null ? "" : $" — {p.Note}";
        var manual = p.Source == ProfileSource.Manual
            ? $" Причина: {p.Reason}. Изменил: {p.ChangedBy}, {Day(p.ChangedAt)}; " +
              $"{(p.ValidTo is { } until ? "действует до " + Day(until) : "до отмены")}."
            : "";
        // Both target strings are non-empty, so the first character exists and is upper-cased for
        // the sentence start.
        return $"{char.ToUpperInvariant(target[0])}{target[1..]} ({source}{validity}): {kind}{systems}.{note}{manual}";
    }

    /// <summary>
    /// Only day, month and year are shown, so the time and offset are dropped. The invariant
    /// culture keeps the dot-separated format fixed.
    /// </summary>
    private static string Day(DateTimeOffset d) =>
        d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
