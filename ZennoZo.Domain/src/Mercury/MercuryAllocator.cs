/*
 * Splits shipped demand lines across stock journal entries and returns the chosen portions
 * together with readable problem messages. Allocate first settles the policy through Resolve, then
 * keeps one map of remaining quantity per stock entry, shared by every demand line. MANUAL checks
 * and applies the caller's choices line by line. FEFO and FIFO greedily take from matching entries
 * in a sorted order. Problems are collected rather than thrown, so a partial result is still
 * returned.
 */
namespace ZennoZo.Domain.Mercury;

/// <summary>
/// The single allocation engine for the three disposition modes (FEFO / FIFO / MANUAL). It only decides how much of
/// each candidate to consume and reports the problems found.
/// </summary>
public static class MercuryAllocator
{
    /// <summary>
    /// A configured policy always wins. Otherwise FEFO is picked when any candidate has an expiry
    /// date, and FIFO when none does, so MANUAL is reached only when configured.
    /// </summary>
    public static MercuryAllocationPolicy Resolve(MercuryAllocationPolicy? configured, IEnumerable<MercuryAllocationCandidate> candidates)
        => configured ?? (candidates.Any(static c => c.ExpiryDate is not null) ? MercuryAllocationPolicy.Fefo : MercuryAllocationPolicy.Fifo);

    public static MercuryAllocationResult Allocate(
        IReadOnlyList<MercuryDemand> demand,
        IReadOnlyList<MercuryAllocationCandidate> candidates,
        MercuryAllocationPolicy? configured,
        IReadOnlyList<MercuryManualChoice>? manual = null)
    {
        var policy = Resolve(configured, candidates);
        // The same map is debited by all lines, so two lines cannot consume the same quantity
        // twice. ToDictionary throws if two candidates share a StockEntryGuid.
        var remaining = candidates.ToDictionary(static c => c.Entry.StockEntryGuid, static c => c.Available);
        var portions = new List<MercuryPortion>();
        var problems = new List<string>();

        if (policy == MercuryAllocationPolicy.Manual)
        {
            if (manual is null || manual.Count == 0)
                return new MercuryAllocationResult(policy, Array.Empty<MercuryPortion>(),
                    new[] { "Политика «вручную»: выберите запись складского журнала для каждой строки." });
            // Demand rows with the same LineNo are treated as one line whose required amount is
            // their summed quantity.
            foreach (var line in demand.GroupBy(static d => d.LineNo))
            {
                var required = line.Sum(static d => d.Quantity);
                foreach (var choice in manual.Where(m => m.LineNo == line.Key).ToList())
                {
                    var source = candidates.FirstOrDefault(c => c.Entry.StockEntryGuid == choice.StockEntryGuid);
                    // A line's product is taken from its first demand row.
                    if (source is null || source.Lot.ProductId != line.First().ProductId)
                    {
                        problems.Add($"Строка {line.Key}: выбранная запись журнала {Short(choice.StockEntryGuid)} не относится к этому товару или не связана с партией.");
                        continue;
                    }
                    if (!line.Any(d => source.Lot.Matches(d.Lot, d.ExpiryDate)))
                    {
                        problems.Add($"Строка {line.Key}: запись журнала {Short(choice.StockEntryGuid)} — другая партия, чем физически отгружена.");
                        continue;
                    }
                    // The choice is checked against what is still left after earlier choices, not
                    // against the entry's original availability.
                    if (choice.Quantity <= 0 || choice.Quantity > remaining[source.Entry.StockEntryGuid])
                    {
                        problems.Add($"Строка {line.Key}: в записи журнала {Short(choice.StockEntryGuid)} доступно {remaining[source.Entry.StockEntryGuid]}, выбрано {choice.Quantity}.");
                        continue;
                    }
                    remaining[source.Entry.StockEntryGuid] -= choice.Quantity;
                    portions.Add(new MercuryPortion(line.Key, source.Lot.ProductId, source, choice.Quantity, policy));
                }
                // Rejected choices add nothing here, so they also show up as a shortfall against
                // the required amount.
                var allocated = portions.Where(p => p.LineNo == line.Key).Sum(static p => p.Quantity);
                if (allocated != required)
                    problems.Add($"Строка {line.Key}: отгружено {required}, выбрано в записях журнала {allocated}.");
            }
            return new MercuryAllocationResult(policy, portions, problems);
        }

        foreach (var d in demand)
        {
            var left = d.Quantity;
            // Under FIFO the first key is a constant, so ordering falls to ReceivedAt. Under FEFO,
            // entries without an expiry date sort last. The ordinal GUID tie-break keeps results
            // repeatable.
            var orderedCandidates = candidates
                .Where(c => c.Lot.ProductId == d.ProductId && c.Lot.Matches(d.Lot, d.ExpiryDate) && c.Entry.HasStock)
                .OrderBy(c => policy == MercuryAllocationPolicy.Fefo ? (c.ExpiryDate ?? DateOnly.MaxValue) : DateOnly.MinValue)
                .ThenBy(static c => c.ReceivedAt)
                .ThenBy(static c => c.Entry.StockEntryGuid, StringComparer.Ordinal)
                .ToList();
            foreach (var source in orderedCandidates)
            {
                if (left <= 0) break;
                // MIN(Требуется списать, остаток партии) на запись журнала.
                var take = Math.Min(left, remaining[source.Entry.StockEntryGuid]);
                if (take <= 0) continue;
                remaining[source.Entry.StockEntryGuid] -= take;
                left -= take;
                portions.Add(new MercuryPortion(d.LineNo, d.ProductId, source, take, policy));
            }
            // Any unmet remainder is reported as a problem. Portions already taken for this row
            // are kept.
            if (left > 0)
                problems.Add($"Строка {d.LineNo}: в Меркурии не хватает {left} {d.Unit} (партия {d.Lot ?? "любая"}{(d.ExpiryDate is { } expiry ? $", годен до {expiry:dd.MM.yyyy}" : "")}).");
        }
        return new MercuryAllocationResult(policy, portions, problems);
    }

    /// <summary>
    /// Returns at most the first eight characters of the id, or a dash when it is null or empty.
    /// </summary>
    public static string Short(string? id) => string.IsNullOrEmpty(id) ? "—" : id[..Math.Min(8, id.Length)];
}
