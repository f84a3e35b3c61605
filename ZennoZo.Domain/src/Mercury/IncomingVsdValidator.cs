/*
 * Compares one eVSD with a receipt: it checks status, sender, recipient, product line and
 * quantity, adding a problem or a passed check for each. A utilized document ends the check at
 * once. Otherwise every check runs, and the result is Matched only if no problem was found, else
 * NeedsReview.
 */
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Domain.Mercury;

/// <summary>
/// Проверка того что в адрес площадки пришло: сопоставляет принятый эВСД с Меркурием и
/// с приёмкой под ветконтролем, и объясняет каждое расхождение.
/// </summary>
public static class IncomingVsdValidator
{
    public static IncomingVsdValidation Validate(MercuryVetDocument vsd, MercuryReceiptContext receipt)
    {
        var issues = new List<string>();
        var checks = new List<string>();

        // A utilized document returns with volume 0 and no line, and none of the later checks run.
        if (vsd.Status == MercuryVetDocumentStatus.Utilized)
            return new IncomingVsdValidation(IncomingVsdMatchState.Extinguished, null, 0,
                new[] { "эВСД уже погашен в Меркурии." }, checks);

        // A withdrawn or finalized status is only recorded, so the remaining mismatches are still
        // listed.
        if (vsd.Status is MercuryVetDocumentStatus.Withdrawn or MercuryVetDocumentStatus.Finalized)
            issues.Add("эВСД аннулирован или закрыт — гасить нечего.");

        // --- отправитель = поставщик приёмки, получатель = мы ---
        if (string.IsNullOrWhiteSpace(receipt.SupplierInn))
            issues.Add("Поставщик приёмки неизвестен (нет ИНН) — отправителя эВСД не с чем сравнить.");
        else if (string.IsNullOrWhiteSpace(vsd.Consignor.Inn))
            issues.Add("В эВСД нет ИНН отправителя.");
        else if (vsd.Consignor.Inn.Trim() != receipt.SupplierInn.Trim())
            issues.Add($"Отправитель эВСД (ИНН {vsd.Consignor.Inn}) — не поставщик приёмки (ИНН {receipt.SupplierInn}).");
        else checks.Add($"отправитель: ИНН {vsd.Consignor.Inn}");

        var consigneeGuid = vsd.Consignee.EnterpriseGuid;
        // An empty recipient GUID counts as not ours. GUIDs are compared ignoring case.
        if (string.IsNullOrEmpty(consigneeGuid)
            || !receipt.OurEnterpriseGuids.Contains(consigneeGuid, StringComparer.OrdinalIgnoreCase))
            issues.Add("Получатель эВСД — не наша площадка Меркурия (проверьте GUID предприятий в «Настройка → Меркурий»).");
        else checks.Add("получатель: наша площадка");

        // --- товар: сначала сама ветпозиция, потом — тот же GTIN ---
        var matching = receipt.Lines.Where(l =>
            (!string.IsNullOrEmpty(l.ProductItemGuid)
                && string.Equals(l.ProductItemGuid, vsd.ProductItemGuid, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrEmpty(l.SubProductGuid)
                && l.ProductItemGuid is null
                && string.Equals(l.SubProductGuid, vsd.SubProductGuid, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(l.Gtin) && !string.IsNullOrWhiteSpace(vsd.ProductItemGtin)
                && Gtin(l.Gtin!) == Gtin(vsd.ProductItemGtin!)))
            .ToList();

        MercuryReceiptLine? line = null;
        if (matching.Count == 0)
            issues.Add($"Товар эВСД «{vsd.ProductName}» не сопоставлен ни с одной строкой приёмки под ветконтролем (нет общего GTIN / товара Меркурия).");
        else
        {
            // With several matches, the line with the most unclaimed quantity wins.
            // OrderByDescending is stable, so ties go to the earliest line.
            line = matching.OrderByDescending(l => l.Accepted - l.AlreadyClaimed).First();
            checks.Add($"товар: строка {line.LineNo}");
        }

        // The full document volume is returned even when the quantity check fails or no line
        // matched.
        var toGive = vsd.Volume;

        // --- количество: в единицах эВСД, а приёмка — в своих; пересчёта может не быть ---
        if (line is not null)
        {
            // The line's own VolumePerUnit comes first. Only when it is null does a matching unit
            // give factor 1. Otherwise there is no conversion.
            decimal? factor = line.VolumePerUnit
                              ?? (SameUnit(line.Unit, vsd.Unit) ? 1m : null);

            if (factor is null)
                issues.Add($"Единицы не совпадают: в приёмке «{line.Unit}», в эВСД «{vsd.Unit}» — задайте пересчёт для товара.");
            else
            {
                // Unclaimed quantity in eVSD units: with 10 accepted, 4 claimed and factor 0.5,
                // this gives 3, so a volume of 3.5 is reported.
                var accepted = (line.Accepted - line.AlreadyClaimed) * factor.Value;
                if (accepted < vsd.Volume)
                    issues.Add($"Количество: в эВСД {vsd.Volume} {vsd.Unit}, принято по строке {line.LineNo} {accepted} {vsd.Unit}.");
                else checks.Add($"количество: {vsd.Volume} {vsd.Unit}");
            }
        }

        if (vsd.ExpiryDate is { } exp) checks.Add($"годен до {exp:dd.MM.yyyy}");

        return new IncomingVsdValidation(
            issues.Count == 0 ? IncomingVsdMatchState.Matched : IncomingVsdMatchState.NeedsReview,
            line?.LineNo, toGive, issues, checks);
    }

    /// <summary>GTIN сравнивают дополненным до 14 знаков — EAN-13 и GTIN-14 иначе не сходятся.</summary>
    private static string Gtin(string g) => g.Trim().PadLeft(14, '0');

    /// <summary>«л» и «л.» в разных параметрах одного документа встречались — сравниваем без точки.</summary>
    private static bool SameUnit(string a, string b) =>
        string.Equals(a.Trim().TrimEnd('.'), b.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
}
