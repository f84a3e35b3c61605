namespace ZennoZo.Domain.Outbound;

/// <summary>What the adapter captures once the printed waybill is known but the warehouse may still
/// correct the scanned count: identity + snapshot + destinations. The
/// producer emits action=confirm — destination_iln is the receiver's preview; delivery_iln is firm the
/// moment the warehouse has picked its stock (ShippedLine.DeliveryIln).</summary>
public sealed record PreDispatchFacts(
    Guid ShipmentId,
    string Number,
    IReadOnlyList<SourceDocumentRef> Documents,
    Party Consignor,
    RouteInfo Route,
    DateTimeOffset FrozenAt,
    IReadOnlyList<StopFacts> Stops);
