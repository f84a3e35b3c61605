using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Domain.PutAway;

/// <summary>
/// Turns a CONFIRMED task into the abstract line of a PUTAWAY task: a deterministic
/// function of the task's own lines and discrepancy decisions. Resolving a
/// discrepancy is a property of the DECISION, not of the original line:
///   - Accepted   — goods that DID arrive; they are usable stock, joining the sellable RECEIVING
///                  pool (Excess→Accepted) or DAMAGED (Damaged/Expired→Accepted). Not a shortage,
///                  never QUARANTINE.
///   - Quarantined — goods that ARRIVED but are held for inspection → QUARANTINE.
///   - Rejected   — goods that ARRIVED but never became stock → no stock at all.
/// For a marked line the operator has already recorded the serial codes, and each resolved group
/// becomes its OWN line carrying exactly the codes that resolved the same way. Accepted excess
/// adds its codes to the accepted set rather than adding a bare number.
/// </summary>
public static class PutAwayPlanner
{
    public static IReadOnlyList<PutAwayLineSpec> Plan(WarehouseTask receipt)
    {
        var result = new List<PutAwayLineSpec>();
        foreach (var line in receipt.Lines)
        {
            // Any mode other than Quantity is planned per code, not per quantity.
            if (line.Mode != ReconciliationMode.Quantity)
            {
                PlanMarked(receipt, line, result);
                continue;
            }

            // Unresolved discrepancies are ignored, so their units stay in RECEIVING.
            var resolved = receipt.Discrepancies
                .Where(d => d.LineNo == line.LineNo && d.Resolution.HasValue)
                .ToList();

            decimal SumOf(Func<Discrepancy, bool> predicate) =>
                resolved.Where(predicate).Sum(d => d.Quantity);

            decimal quarantined = SumOf(d =>
                d.Type == DiscrepancyType.Excess &&
                d.Resolution == DiscrepancyResolution.Quarantined) + SumOf(d =>
                d.Type is DiscrepancyType.Damaged or DiscrepancyType.Expired or DiscrepancyType.Rejected &&
                d.Resolution == DiscrepancyResolution.Quarantined);

            decimal damaged = SumOf(d =>
                d.Type is DiscrepancyType.Damaged or DiscrepancyType.Expired &&
                d.Resolution == DiscrepancyResolution.Accepted);

            decimal rejected = SumOf(d =>
                d.Type is DiscrepancyType.Damaged or DiscrepancyType.Expired or DiscrepancyType.Rejected &&
                d.Resolution == DiscrepancyResolution.Rejected);

            // Only the quarantined damaged, expired or rejected units count against what arrived;
            // quarantined excess is extra on top of ActualQuantity. Example: actual 10,
            // quarantined excess 2, quarantined damaged 3 gives quarantined 5 and this 3.
            decimal quarantinedShortage = quarantined - SumOf(d =>
                d.Type == DiscrepancyType.Excess &&
                d.Resolution == DiscrepancyResolution.Quarantined);

            // Clamped at zero so over-resolved discrepancies never yield a negative RECEIVING
            // portion. Example: actual 10, shortage 3, damaged 1, rejected 2 leaves 4.
            decimal receiving = Math.Max(0m,
                line.ActualQuantity - quarantinedShortage - damaged - rejected);

            Add(receiving, StockState.Receiving);
            Add(quarantined, StockState.Quarantine);
            Add(damaged, StockState.Damaged);

            // Zero portions produce no line; line numbers run 1, 2, 3 across the whole plan
            // because they follow result.Count.
            void Add(decimal quantity, StockState state)
            {
                if (quantity > 0)
                    result.Add(new PutAwayLineSpec(
                        result.Count + 1, line.LineNo, line.ProductId, line.ProductName, line.Unit, quantity, state));
            }
        }

        return result;
    }

    private static void PlanMarked(WarehouseTask receipt, TaskLine line, List<PutAwayLineSpec> result)
    {
        // Accepted codes form the RECEIVING line. Excess resolved Accepted
        // APPENDS to the codes accepted so far; Excess and WrongCode resolved Quarantined go to
        // QUARANTINE. Quarantined / Rejected / Damaged / Expired codes MOVE out of the accepted set
        // into their own lines, per the decision in the same line's discrepancy record — never
        // because the scanner supplied a different code.
        var accepted = new List<string>(receipt.AcceptedCodes(line.LineNo));
        var quarantined = new List<string>();
        var damagedCodes = new List<string>();

        foreach (var d in receipt.Discrepancies.Where(d =>
                     d.LineNo == line.LineNo && d.Resolution.HasValue && d.RawPayload is not null))
        {
            // Resolved records whose payload yields no identity key are skipped and leave the
            // accepted set unchanged.
            var code = ScanCodeParser.Parse(d.RawPayload!).IdentityKey;
            if (code is null)
                continue;

            switch (d.Type)
            {
                case DiscrepancyType.Excess when d.Resolution == DiscrepancyResolution.Accepted:
                    accepted.Add(code);
                    break;
                case DiscrepancyType.Excess when d.Resolution == DiscrepancyResolution.Quarantined:
                case DiscrepancyType.WrongCode when d.Resolution == DiscrepancyResolution.Quarantined:
                    quarantined.Add(code);
                    break;
                case DiscrepancyType.Damaged or DiscrepancyType.Expired or DiscrepancyType.Rejected
                    when d.Resolution == DiscrepancyResolution.Quarantined:
                    accepted.Remove(code);
                    quarantined.Add(code);
                    break;
                case DiscrepancyType.Damaged or DiscrepancyType.Expired
                    when d.Resolution == DiscrepancyResolution.Accepted:
                    accepted.Remove(code);
                    damagedCodes.Add(code);
                    break;
                case DiscrepancyType.Damaged or DiscrepancyType.Expired or DiscrepancyType.Rejected
                    when d.Resolution == DiscrepancyResolution.Rejected:
                    accepted.Remove(code);
                    break;
            }
        }

        // Emission order is RECEIVING, QUARANTINE, DAMAGED, matching the counted path.
        Add(accepted, StockState.Receiving);
        Add(quarantined, StockState.Quarantine);
        Add(damagedCodes, StockState.Damaged);

        void Add(List<string> codes, StockState state)
        {
            if (codes.Count > 0)
                result.Add(new PutAwayLineSpec(
                    result.Count + 1, line.LineNo, line.ProductId, line.ProductName, line.Unit,
                    codes.Count, state, MarkedCodes: codes.Distinct(StringComparer.Ordinal).ToList()));
        }
    }
}
