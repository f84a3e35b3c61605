using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Domain.Receiving;

/// <summary>
/// Normalised result of a PHYSICALLY CONFIRMED inbound task — what the 1С
/// integration consumes instead of reaching into domain aggregates.
///
/// It is built from the persisted task — never from an HTTP response — so it
/// survives a scanner crash exactly like the task it describes.
///
/// The point of this record is that 1С gets the TRUTH about the receipt, not
/// the happy path dressed up: accepted quantity, quarantine, damage, shortage,
/// rejections and which codes were scanned are all here explicitly.
/// </summary>
public sealed record ReceiptResult(
    Guid TaskId,
    string SourceId,
    string Number,
    DateTimeOffset ConfirmedAt,
    string ConfirmedBy,
    IReadOnlyList<ReceiptResultLine> Lines,
    IReadOnlyList<ReceiptResultDiscrepancy> Discrepancies)
{
    /// <summary>Confirmed without a single exception or surplus.</summary>
    public bool IsClean =>
        Lines.All(l => l.IsClean) &&
        Discrepancies.All(d => d.Resolution == DiscrepancyResolution.Dismissed ||
                               d.Type == DiscrepancyType.Duplicate);

    /// <summary>
    /// Builds the result from a confirmed task. Requires the task to carry a
    /// `ConfirmedAt` completion timestamp.
    /// </summary>
    public static ReceiptResult From(WarehouseTask receipt)
    {
        // ConfirmedAt is bound here so the result always carries a non-null confirmation time.
        if (receipt.Status != WarehouseTaskStatus.PhysicallyConfirmed ||
            receipt.ConfirmedAt is not { } confirmedAt)
        {
            throw new DomainException("receipt.not_confirmed",
                "Only a physically confirmed receipt has a final result.");
        }

        // Recompute pallet attribution EXACTLY as confirmation did, so the
        // quantities below match what actually went onto the pallets.
        var raw = RawByIdentity(receipt);
        IReadOnlyList<PutAwayLineSpec> plan = PutAwayPlanner.Plan(receipt);

        var lines = receipt.Lines.Select(line =>
        {
            // A line with no plan entries reports zero placed quantities and empty code lists.
            var planned = plan.Where(p => p.SourceLineNo == line.LineNo).ToList();

            // A code with no scan event recorded for its identity falls back to the identity
            // itself as its raw value.
            IReadOnlyList<ReceiptCode> CodesOf(StockState state) => planned
                .Where(p => p.State == state)
                .SelectMany(p => p.MarkedCodes ?? [])
                .Select(identity => new ReceiptCode(identity,
                    raw.GetValueOrDefault(identity, identity)))
                .ToList();

            decimal Placed(StockState state) => planned
                .Where(p => p.State == state)
                .Sum(p => p.Quantity);

            // A rejected exception was sent back, so it is reported with its
            // own quantity and codes rather than as placed stock.
            List<Discrepancy> rejectedDiscrepancies = receipt.Discrepancies
                .Where(d => d.LineNo == line.LineNo &&
                            d.Resolution == DiscrepancyResolution.Rejected)
                .ToList();

            // Rejections without a payload, or whose payload yields no identity, are dropped here.
            // Distinct makes two rejections of one code count once in scan mode.
            List<ReceiptCode> rejectedCodes = rejectedDiscrepancies
                .Select(d => d.RawPayload is null
                    ? null
                    : ScanCodeParser.Parse(d.RawPayload).IdentityKey)
                .OfType<string>()
                .Distinct()
                .Select(identity => new ReceiptCode(identity,
                    raw.GetValueOrDefault(identity, identity)))
                .ToList();

            // A manual-quantity rejection has no scan to point at, so its
            // quantity is the only honest source; in scan mode each distinct
            // rejected code counts once.
            decimal rejectedCount = line.Mode == ReconciliationMode.Quantity
                ? rejectedDiscrepancies.Sum(d => d.Quantity)
                : rejectedCodes.Count;

            // The first quantity sums every planned portion of the line, so it includes
            // quarantined and damaged stock. Shortfall is clamped at zero: expected 10 with 12
            // processed reports 0, not -2.
            return new ReceiptResultLine(
                line.LineNo, line.ProductId, line.ProductName, line.Gtin, line.Unit,
                line.ExpectedQuantity,
                planned.Sum(p => p.Quantity),
                Placed(StockState.Quarantine),
                Placed(StockState.Damaged),
                rejectedCount,
                Math.Max(0m, line.ExpectedQuantity - line.ProcessedQuantity),
                CodesOf(StockState.Receiving),
                CodesOf(StockState.Quarantine),
                CodesOf(StockState.Damaged),
                rejectedCodes);
        }).ToList();

        var discrepancies = receipt.Discrepancies
            .Select(d => new ReceiptResultDiscrepancy(
                d.Type, d.LineNo, d.Quantity, d.Resolution, d.RawPayload, d.Note,
                d.ResolutionNote))
            .ToList();

        return new ReceiptResult(
            receipt.Id, receipt.SourceId, receipt.Number, confirmedAt,
            ConfirmedBy: receipt.ConfirmedBy ?? "",
            Lines: lines, Discrepancies: discrepancies);
    }

    /// <summary>
    /// Maps each code identity to the first raw payload scanned for it. Two
    /// different raw encodings can map onto one identity; the first one wins.
    /// </summary>
    private static Dictionary<string, string> RawByIdentity(WarehouseTask receipt)
    {
        var raw = new Dictionary<string, string>();
        foreach (ScanEvent scan in receipt.ScanEvents)
        {
            // A payload that yields no identity is left out of the map entirely.
            string? identity = ScanCodeParser.Parse(scan.RawPayload).IdentityKey;
            if (identity is not null)
            {
                // TryAdd keeps the first raw payload for an identity, so later scans that encode
                // the same identity differently never replace it.
                raw.TryAdd(identity, scan.RawPayload);
            }
        }
        return raw;
    }
}
