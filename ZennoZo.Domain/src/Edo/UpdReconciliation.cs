using System.Globalization;

namespace ZennoZo.Domain.Edo;

/// <summary>
/// The receiving inspection: after goods arrive, what was received and scanned is reconciled with the
/// UPD it arrived under — a shortage, a damage, a rejection or an unexpected code each
/// becomes a numbered discrepancy for the discrepancy document (УКД), and acceptance proceeds with
/// whatever stands.
/// </summary>
public static class UpdReconciliation
{
    /// <summary>
    /// Compare the UPD lines with what was received. Per UPD line: if the UPD carries codes, every
    /// received code is matched to its line — one signed taking counts accepted, one rejected is a
    /// shortage listing the exact codes. A code line with no codes at all is a whole-line shortage: its
    /// quantity is always measured in codes, and a missing code cannot be taken from a code of the same
    /// product. Without codes the received quantity of that product is deducted against the UPD quantity
    /// up to the line value — only what goes beyond it over the whole consignment is a surplus. Damaged
    /// goods are accepted and claimed as a damage discrepancy; an acceptance with discrepancies leaves a
    /// ready draft УКД.
    /// </summary>
    public static UpdAcceptance Compare(
        UpdDocument upd,
        IReadOnlyList<ReceivedLine> received,
        DateOnly acceptedOn,
        UpdDiscrepancyDocument? discrepancyDocument = null)
    {
        var discrepancies = new List<UpdDiscrepancy>();
        var accepted = new List<UpdAcceptedLine>();

        var takenCodes = received.SelectMany(r => r.TakenCodes).ToHashSet(StringComparer.Ordinal);
        var rejectedCodes = received.SelectMany(r => r.RejectedCodes).ToHashSet(StringComparer.Ordinal);
        var damagedCodes = received.SelectMany(r => r.DamagedCodes).ToHashSet(StringComparer.Ordinal);
        var listedCodes = upd.Codes.ToHashSet(StringComparer.Ordinal);

        // Codeless received pools per product, for the products the UPD accounts by quantity.
        var receivedPools = received
            .Where(r => r.Gtin is not null)
            .GroupBy(r => r.Gtin!)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Accepted));
        var damaged = received
            .Where(r => r.Gtin is not null)
            .GroupBy(r => r.Gtin!)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Damaged));

        // Lines are processed in UPD line order, so earlier quantity lines draw from the shared
        // product pool first and later lines of the same product bear any shortage.
        foreach (var line in upd.Lines.OrderBy(l => l.LineNo))
        {
            if (line.Codes.Count > 0)
            {
                // Code lines are always measured in codes: the UPD lists codes and what arrives must be
                // scanned.
                var taken = line.Codes.Where(takenCodes.Contains).ToList();
                var rejected = line.Codes.Where(rejectedCodes.Contains).ToList();
                // A code both taken and rejected counts as taken and also as rejected; only codes
                // in neither set are missing.
                var missing = line.Codes.Where(c => !takenCodes.Contains(c) && !rejectedCodes.Contains(c)).ToList();
                var takenDamaged = taken.Where(damagedCodes.Contains).ToList();

                accepted.Add(new UpdAcceptedLine(line.LineNo, line.Gtin, line.Quantity, taken.Count, taken, rejected));

                if (rejected.Count > 0)
                    discrepancies.Add(new UpdDiscrepancy(line.LineNo, line.Gtin, UpdDiscrepancyKind.Rejected, rejected.Count, rejected,
                        $"Строка {line.LineNo}: отказ от {rejected.Count} шт. при приёмке"));
                if (missing.Count > 0)
                    discrepancies.Add(new UpdDiscrepancy(line.LineNo, line.Gtin, UpdDiscrepancyKind.MissingCode, missing.Count, missing,
                        $"Строка {line.LineNo}: не поступило {missing.Count} шт. (коды из УПД не отсканированы)"));
                if (takenDamaged.Count > 0)
                    discrepancies.Add(new UpdDiscrepancy(line.LineNo, line.Gtin, UpdDiscrepancyKind.Damaged, takenDamaged.Count, takenDamaged,
                        $"Строка {line.LineNo}: {takenDamaged.Count} шт. принято с повреждением (претензия)"));

                // Only the codeless pool is reduced by scanned codes, so a product appearing in
                // both code and quantity lines is not counted twice. A GTIN with no codeless
                // received row has no pool and is skipped.
                if (line.Gtin is not null && receivedPools.ContainsKey(line.Gtin))
                {
                    receivedPools[line.Gtin] -= taken.Count;
                    damaged[line.Gtin] -= takenDamaged.Count;
                }
            }
            else if (line.Gtin is not null && receivedPools.TryGetValue(line.Gtin, out var pool))
            {
                // No codes in the UPD line: deduct the received quantity against it up to the line value;
                // only the surplus is beyond the document.
                var fromLine = Math.Min(line.Quantity, Math.Max(0m, pool));
                // The pool may go negative only through code-line deductions; clamping to zero
                // above keeps an overdrawn pool from shortening this line twice. Example: pool 7,
                // line 5 leaves 2 for later lines or surplus.
                receivedPools[line.Gtin] = pool - fromLine;
                accepted.Add(new UpdAcceptedLine(line.LineNo, line.Gtin, line.Quantity, fromLine, [], []));
                if (fromLine < line.Quantity)
                    discrepancies.Add(new UpdDiscrepancy(line.LineNo, line.Gtin, UpdDiscrepancyKind.Shortage, line.Quantity - fromLine, [],
                        $"Строка {line.LineNo}: недостача {Qty(line.Quantity - fromLine)} {line.UnitName}"));

                // Damage claimed on a quantity line is capped by what that line actually took, so
                // damage cannot exceed accepted units; the rest stays in the damaged pool for
                // later lines of the same product.
                var fromLineDamaged = Math.Min(fromLine, Math.Max(0m, damaged.GetValueOrDefault(line.Gtin)));
                if (fromLineDamaged > 0)
                {
                    damaged[line.Gtin] -= fromLineDamaged;
                    discrepancies.Add(new UpdDiscrepancy(line.LineNo, line.Gtin, UpdDiscrepancyKind.Damaged, fromLineDamaged, [],
                        $"Строка {line.LineNo}: {Qty(fromLineDamaged)} {line.UnitName} принято с повреждением (претензия)"));
                }
            }
            else if (line.Gtin is null && received.Count > 0)
            {
                // An identification-less UPD line travels with the consignment as a whole.
                accepted.Add(new UpdAcceptedLine(line.LineNo, null, line.Quantity, line.Quantity, [], []));
            }
            else
            {
                accepted.Add(new UpdAcceptedLine(line.LineNo, line.Gtin, line.Quantity, 0, [], []));
                discrepancies.Add(new UpdDiscrepancy(line.LineNo, line.Gtin, UpdDiscrepancyKind.Shortage, line.Quantity, [],
                    $"Строка {line.LineNo}: товар «{line.Name}» не поступил"));
            }
        }

        // Refusals and codes outside the UPD that the per-line loop could not attribute.
        foreach (var row in received.Where(r => r.Rejected > 0 && r.RejectedCodes.Count == 0))
            discrepancies.Add(new UpdDiscrepancy(null, row.Gtin, UpdDiscrepancyKind.Rejected, row.Rejected, [],
                $"«{row.Name}»: отказ от {Qty(row.Rejected)} при приёмке"));

        // A positive remainder means more arrived than all UPD lines of that product absorbed.
        // Products present in the UPD only by code lines also reach here when their codeless rows
        // exceed the scanned codes.
        foreach (var (gtin, leftover) in receivedPools.Where(p => p.Value > 0))
        {
            var unexpected = received.Where(r => r.Gtin == gtin).SelectMany(r => r.TakenCodes)
                .Where(c => !listedCodes.Contains(c)).ToList();
            // First cannot fail: the pool key came from a received row with this GTIN.
            var name = received.First(r => r.Gtin == gtin).Name;
            if (unexpected.Count > 0)
                discrepancies.Add(new UpdDiscrepancy(null, gtin, UpdDiscrepancyKind.UnexpectedCode, unexpected.Count, unexpected,
                    $"«{name}»: принято {unexpected.Count} шт. с кодами, которых нет в УПД"));
            // Leftover counts every taken unit still unattributed, coded or not, so unexpected
            // codes are subtracted to avoid reporting them again as plain excess. Example:
            // leftover 5 with 2 unlisted codes gives excess 3.
            var unattributed = leftover - unexpected.Count;
            if (unattributed > 0)
                discrepancies.Add(new UpdDiscrepancy(null, gtin, UpdDiscrepancyKind.Excess, unattributed, [],
                    $"«{name}»: излишек {Qty(unattributed)} сверх УПД"));
        }

        // NotAccepted means no line took a single unit, regardless of discrepancies; any
        // discrepancy otherwise downgrades to AcceptedWithDiscrepancies, including surplus-only
        // results.
        var result = !accepted.Any(l => l.Accepted > 0) ? UpdAcceptanceResult.NotAccepted
            : discrepancies.Count > 0 ? UpdAcceptanceResult.AcceptedWithDiscrepancies
            : UpdAcceptanceResult.Accepted;
        var summary = result switch
        {
            UpdAcceptanceResult.Accepted => "Товары приняты без расхождений",
            UpdAcceptanceResult.AcceptedWithDiscrepancies => "Товары приняты с расхождениями",
            _ => "Товары не приняты",
        };

        // The correction document is passed on only when something deviates; a clean acceptance
        // always returns null for it.
        return new UpdAcceptance(result, acceptedOn, summary, accepted, discrepancies,
            result == UpdAcceptanceResult.Accepted ? null : discrepancyDocument);
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator stable in discrepancy texts; up to three
    /// fractional digits, so 2.5000 prints as 2.5.
    /// </summary>
    private static string Qty(decimal q) => q.ToString("0.###", CultureInfo.InvariantCulture);
}
