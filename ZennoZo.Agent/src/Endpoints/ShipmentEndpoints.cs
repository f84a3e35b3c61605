namespace ZennoZo.Agent.Endpoints;

// ── Shipment DTOs ────────────────────────────────────────────────────────────

/// <summary>One line of a shipment set with its per-location allocation breakdown.</summary>
public sealed record ShipmentLineDto(
    int LineNo, Guid ProductId, string ProductName, string? Gtin, string Unit, string Tracking,
    decimal Ordered, decimal Allocated, decimal Picked, decimal InStaging, decimal Loaded, decimal ToPick,
    string? SourceOrderId, string? SourceOrderNumber,
    LocationDto? Suggested, IReadOnlyList<ShipmentAllocationDto> Allocations);

/// <summary>One reservation (pick point) serving a shipment line.</summary>
public sealed record ShipmentAllocationDto(
    Guid ReservationId, string Location, string? Lot, DateOnly? ExpiryDate,
    decimal Quantity, decimal Picked, decimal Remaining, bool Released, int Codes);

/// <summary>An open or resolved shipment discrepancy.</summary>
public sealed record ShortageDto(
    Guid DiscrepancyId, int Stop, string Destination, int LineNo,
    string ProductName, string Unit, decimal Quantity, bool Open, string? ResolvedBy);
