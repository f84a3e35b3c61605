namespace ZennoZo.Domain.Outbound;

using ZennoZo.Domain.Tasks;

/// <summary>
/// Консистентный снимок отгрузки. Включает коллекции. Равенство структурное.
/// </summary>
public sealed record ShipmentState(
    Guid Id,
    string Number,
    RouteInfo Route,
    IReadOnlyList<SourceDocumentRef> Documents,
    Party Consignor,
    Guid? WarehouseLocationId,
    Guid? StagingLocationId,
    ShortShipmentPolicy Policy,
    OutboundStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? AllocatedAt,
    DateTimeOffset? PickedAt,
    DateTimeOffset? LoadedAt,
    DateTimeOffset? DispatchedAt,
    string? DispatchedBy,
    DateTimeOffset? DeliveredAt,
    string? CancelReason,
    int Version,
    IReadOnlyList<StopState> Stops,
    IReadOnlyList<DiscrepancyState> Discrepancies,
    IReadOnlyList<PickRecord> Picks,
    IReadOnlyList<LoadRecord> Loads,
    ShipmentFacts Facts,
    IReadOnlyList<UnloadRecord>? Unloads = null,
    IReadOnlyList<ReturnRecord>? Returns = null,
    IReadOnlyList<Guid>? Journal = null,
    DateTimeOffset? CancelRequestedAt = null,
    string? CancelRequestedBy = null);
