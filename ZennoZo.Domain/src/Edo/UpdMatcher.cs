/*
 * Scores each candidate acceptance against one УПД using supplier INN, document number, date
 * proximity, marking-code overlap and GTIN overlap. Match builds the document's code and GTIN sets
 * once and scores candidates independently, dropping zero scores. It sorts the rest descending and
 * returns a task ID only when the top score reaches AutoMatchScore and leads the runner-up by at
 * least Lead. Otherwise the ID is null, and the result carries a reason and the whole scored list.
 */
namespace ZennoZo.Domain.Edo;

/// <summary>
/// Сопоставление УПД с приёмкой на телефоне.
///
/// Идентификаторов приёмки у нас может не быть вовсе, поэтому сопоставление
/// идёт по признакам: ИНН поставщика + номер + дата + коды маркировки/GTIN.
/// </summary>
public static class UpdMatcher
{
    /// <summary>Минимальный балл для автоматического сопоставления.</summary>
    public const int AutoMatchScore = 50;

    /// <summary>
    /// Разница в очках, при которой лучший кандидат считается однозначным.
    /// Без неё похожие приёмки сопоставятся наугад.
    /// </summary>
    public const int Lead = 15;

    public static UpdMatchResult Match(UpdDocument upd, IEnumerable<UpdMatchCandidate> candidates)
    {
        // Ordinal sets make lookups exact and case-sensitive, and duplicates in the document
        // collapse, so the document-side counts below are of distinct values.
        var updCodes = upd.Codes.ToHashSet(StringComparer.Ordinal);
        var updGtins = upd.Lines.Select(l => l.Gtin).OfType<string>().ToHashSet(StringComparer.Ordinal);

        var scored = new List<UpdMatchScore>();

        foreach (var candidate in candidates)
        {
            var reasons = new List<string>();
            int score = 0;

            // ИНН поставщика — жёсткий фильтр.
            if (!string.IsNullOrWhiteSpace(candidate.SupplierInn) && !string.IsNullOrWhiteSpace(upd.Seller.Inn))
            {
                // A mismatch discards the candidate outright, but a blank INN on either side skips
                // this check and adds nothing.
                if (candidate.SupplierInn.Trim() != upd.Seller.Inn.Trim())
                    continue;
                score += 30;
                reasons.Add("ИНН поставщика совпадает");
            }

            var candidateNumber = Normalize(candidate.Number);
            // A candidate number that normalizes to empty, such as "000", earns nothing, even when
            // the document's number also normalizes to empty.
            if (candidateNumber is { Length: > 0 } && candidateNumber == Normalize(upd.Number))
            {
                score += 30;
                reasons.Add($"номер документа {upd.Number}");
            }

            if (candidate.Date is { } date)
            {
                // The DayNumber difference counts whole calendar days in either direction. The
                // same day adds 10, one to three days apart adds 5, and anything further adds
                // nothing.
                var distance = Math.Abs(date.DayNumber - upd.Date.DayNumber);
                if (distance == 0)
                {
                    score += 10;
                    reasons.Add("та же дата");
                }
                else if (distance <= 3)
                {
                    score += 5;
                    reasons.Add($"дата отличается на {distance} дн.");
                }
            }

            if (updCodes.Count > 0 && candidate.Codes.Count > 0)
            {
                var overlap = candidate.Codes.Count(updCodes.Contains);
                if (overlap > 0)
                {
                    // Any code overlap adds a base of 40 plus up to 20 scaled by the larger count.
                    // For example, 3 shared codes with 4 document codes and 6 candidate codes
                    // gives 40 + round(20*3/6) = 50.
                    score += 40 + (int)Math.Round(20.0 * overlap / Math.Max(updCodes.Count, candidate.Codes.Count));
                    reasons.Add($"совпали коды маркировки: {overlap} из {updCodes.Count}");
                }
            }

            if (updGtins.Count > 0 && candidate.Gtins.Count > 0)
            {
                var overlap = candidate.Gtins.Count(updGtins.Contains);
                if (overlap > 0)
                {
                    // GTINs add only the scaled part, 0 to 20, with no base.
                    score += (int)Math.Round(20.0 * overlap / Math.Max(updGtins.Count, candidate.Gtins.Count));
                    reasons.Add($"совпали GTIN: {overlap} из {updGtins.Count}");
                }
            }

            if (score > 0)
                scored.Add(new UpdMatchScore(candidate.TaskId, score, reasons));
        }

        scored = scored.OrderByDescending(s => s.Score).ToList();

        if (scored.Count == 0)
            return new UpdMatchResult(null, "Подходящей приёмки не найдено.", scored);

        var best = scored[0];

        // Слабое совпадение решать за инспектора опасно: он подтвердит документ,
        // который относится не к той приёмке.
        if (best.Score < AutoMatchScore)
            return new UpdMatchResult(null, $"Лучшее совпадение слабое ({best.Score} < {AutoMatchScore}) — сопоставьте вручную.", scored);

        // Example: scores of 85 and 72 differ by 13, which is less than 15, so no ID is returned
        // even though 85 passes the threshold.
        if (scored.Count > 1 && best.Score - scored[1].Score < Lead)
            return new UpdMatchResult(null, "Несколько приёмок подходят почти одинаково — сопоставьте вручную.", scored);

        return new UpdMatchResult(best.TaskId, string.Join("; ", best.Reasons), scored);
    }

    /// <summary>Убирает разделители и ведущие нули: "00-017" и "17" совпадают.</summary>
    private static string Normalize(string? number)
        => new string((number ?? "").Where(char.IsLetterOrDigit).ToArray())
            .TrimStart('0')
            .ToUpperInvariant();
}
