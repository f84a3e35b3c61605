using ZennoZo.Domain.Outbound;

namespace ZennoZo.Domain.Etrn;

/// <summary>
/// One ETRN transport document (товарно-транспортная накладная).
/// Represents one trip to one consignee.
/// </summary>
public sealed record TransportDocumentGroup(
    string Key,
    Guid ShipmentId,
    string Number,
    IReadOnlyList<int> Stops,
    Party Consignee,
    string DeliveryAddress,
    Party Consignor,
    bool DefaultConsignor,
    IReadOnlyList<TransportDocumentLine> Lines,
    string Rule)
{
    /// <summary>
    /// Whether this document covers a specific stop sequence.
    /// </summary>
    public bool Covers(int stopSequence) => Stops.Contains(stopSequence);
}
