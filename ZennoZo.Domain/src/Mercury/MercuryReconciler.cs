/*
 * Compares the stock entries we expect with a snapshot of Mercury stock entries and returns one
 * report item per expected entry, plus one per unclaimed active Mercury entry; neither input is
 * changed. Compare indexes Mercury's active entries by entry GUID, then classifies each expected
 * entry by presence, quantity, record version and whether our operation is still in flight. It
 * then appends Mercury entries that nothing on our side claims. Title turns each resulting state
 * into a short Russian label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoZo.Domain.Mercury
{
    /// <summary>
    /// Read-only audit reconciliation: compares our expected EXPENSE
    /// entries against the stock-entry SNAPSHOT received from Mercury and reports mismatches. "No
    /// match — no auto-correction": never edits either side; status is NeedsReview.
    /// </summary>
    public static class MercuryReconciler
    {
        public static IReadOnlyList<MercuryReconciliationItem> Compare(
            IReadOnlyList<MercuryExpectedEntry> expected,
            IReadOnlyList<MercuryStockEntry> mercury,
            IReadOnlySet<string> linkedGuids)
        {
            var items = new List<MercuryReconciliationItem>();
            // Only Active Mercury entries take part, and GUIDs match ignoring case. When several
            // active entries share a GUID, the first in the snapshot wins, so ToDictionary never
            // meets a duplicate key.
            var mercuryByGuid = mercury
                .Where(m => m.Status == MercuryStockEntryStatus.Active)
                .GroupBy(m => m.StockEntryGuid, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Items follow the order of expected, and each expected entry yields exactly one item,
            // even when two entries share a GUID.
            foreach (var e in expected)
            {
                // A Mercury entry with zero or negative quantity counts as absent, so a fully
                // written-off record lands in the same branch as a missing one.
                if (!mercuryByGuid.TryGetValue(e.StockEntryGuid, out var m) || m.Quantity <= 0)
                {
                    // A positive quantity of ours with an operation still in flight is reported as
                    // a pending mismatch, not as missing; the Mercury quantity shows as 0 when no
                    // entry was found. A zero or negative expected quantity means both sides are
                    // empty, hence Matched.
                    if (e.Quantity > 0 && e.InFlight)
                        items.Add(new MercuryReconciliationItem(e.StockEntryGuid, e.LotId, e.Quantity, m?.Quantity ?? 0, e.Unit,
                            e.StockEntryUuid, m?.StockEntryUuid, MercuryReconciliationState.QuantityMismatch,
                            "Наша операция в Меркурии ещё обрабатывается — сверка повторится после её завершения."));
                    else if (e.Quantity > 0)
                        items.Add(new MercuryReconciliationItem(e.StockEntryGuid, e.LotId, e.Quantity, null, e.Unit,
                            e.StockEntryUuid, null, MercuryReconciliationState.MissingInMercury,
                            "В Меркурии нет действующей записи журнала, а по данным СкладСкан товар есть — проверьте вручную."));
                    else
                        items.Add(new MercuryReconciliationItem(e.StockEntryGuid, e.LotId, 0, 0, e.Unit,
                            e.StockEntryUuid, m?.StockEntryUuid, MercuryReconciliationState.Matched, "Списано полностью и у нас, и в Меркурии."));
                    continue;
                }

                // The GUID identifies the stock entry and the UUID its version; equal quantities
                // with different UUIDs mean Mercury holds a newer version than ours.
                var sameVersion = string.Equals(m.StockEntryUuid, e.StockEntryUuid, StringComparison.OrdinalIgnoreCase);
                // Unequal quantities become NeedsReview unless our operation is in flight. The
                // message gives Mercury minus ours: Mercury 12 and ours 10 give a difference of 2.
                if (m.Quantity == e.Quantity)
                    items.Add(sameVersion
                        ? new MercuryReconciliationItem(e.StockEntryGuid, e.LotId, e.Quantity, m.Quantity, e.Unit, e.StockEntryUuid, m.StockEntryUuid, MercuryReconciliationState.Matched, "Совпадает.")
                        : new MercuryReconciliationItem(e.StockEntryGuid, e.LotId, e.Quantity, m.Quantity, e.Unit, e.StockEntryUuid, m.StockEntryUuid, MercuryReconciliationState.StaleMercuryVersion,
                            "Количество совпадает, но в Меркурии новая версия записи — наша запись устарела; обновите версию."));
                else if (e.InFlight)
                    items.Add(new MercuryReconciliationItem(e.StockEntryGuid, e.LotId, e.Quantity, m.Quantity, e.Unit,
                        e.StockEntryUuid, m.StockEntryUuid, MercuryReconciliationState.QuantityMismatch,
                        "Количество отличается, пока наша операция в Меркурии обрабатывается."));
                else
                    items.Add(new MercuryReconciliationItem(e.StockEntryGuid, e.LotId, e.Quantity, m.Quantity, e.Unit, e.StockEntryUuid, m.StockEntryUuid, MercuryReconciliationState.NeedsReview,
                        $"Расхождение: в Меркурии {m.Quantity} {m.Unit}, по данным СкладСкан {e.Quantity} {e.Unit} (разница {m.Quantity - e.Quantity}). "
                        + "Ничего не исправлено автоматически — нужна проверка человеком."));
            }

            // действующие записи Меркурия, которых мы не ждали и которые не связаны ни с одной нашей партией
            var known = expected.Select(e => e.StockEntryGuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Extras must be positive, absent from expected and absent from linkedGuids; they
            // carry no lot, no expected quantity and no UUID of ours.
            foreach (var extra in mercuryByGuid.Values.Where(m => m.Quantity > 0 && !known.Contains(m.StockEntryGuid) && !linkedGuids.Contains(m.StockEntryGuid)))
                items.Add(new MercuryReconciliationItem(extra.StockEntryGuid, null, null, extra.Quantity, extra.Unit,
                    null, extra.StockEntryUuid, MercuryReconciliationState.MissingInZennoZo,
                    "Запись журнала Меркурия не связана ни с одной партией СкладСкан."));

            return items;
        }

        /// <summary>
        /// Unknown enum values fall back to their name.
        /// </summary>
        public static string Title(MercuryReconciliationState s) => s switch
        {
            MercuryReconciliationState.Matched => "совпадает",
            MercuryReconciliationState.QuantityMismatch => "количество отличается (операция в работе)",
            MercuryReconciliationState.MissingInMercury => "нет в Меркурии",
            MercuryReconciliationState.MissingInZennoZo => "нет в СкладСкан",
            MercuryReconciliationState.StaleMercuryVersion => "устаревшая версия записи",
            MercuryReconciliationState.NeedsReview => "нужна проверка",
            _ => s.ToString()
        };
    }
}
