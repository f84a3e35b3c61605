namespace ZennoZo.Domain.Outbound;

/// <summary>
/// ShortQuantity is never clamped at zero. Ordered 10 and shipped 7 gives 3, but shipped 12 gives
/// -2, so an overshipment shows up as a negative shortfall.
/// </summary>
public sealed record ShippedLine(
    int LineNo,
    Guid ProductId,
    string ProductName,
    string? Gtin,
    string Unit,
    LineTracking Tracking,
    string SourceLineRef,
    decimal OrderedQuantity,
    decimal ShippedQuantity,
    IReadOnlyList<string> Codes,
    IReadOnlyList<ShippedLot> Lots,
    string? SourceOrderId = null,
    string? SourceOrderNumber = null,
    IReadOnlyList<ShippedUnit>? Units = null)
{
    /// <summary>Pieces the destination will show as unshipped.</summary>
    public decimal ShortQuantity => OrderedQuantity - ShippedQuantity;
}

public sealed record ShippedLot(
    string Lot,
    DateOnly? ExpiryDate,
    decimal Quantity,
    IReadOnlyList<string> Codes);

/// <summary>A unit as scanned, for the consignment line's embedded code series.</summary>
public sealed record ShippedUnit(
    string Code,
    string? Lot,
    DateOnly? ExpiryDate,
    DateOnly? ProductionDate);

/// <summary>How much of a planned line was left unshipped.</summary>
public sealed record ShortageFact(
    int StopSequence,
    int LineNo,
    decimal Quantity,
    string? ResolvedBy,
    string? Note);
