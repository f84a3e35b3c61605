/*
 * Builds a flat API summary of a domain shipment, turning its enum values into names, totalling
 * line quantities and listing only the destinations of active stops.
 */
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Agent.Endpoints;

/// <summary>
/// The trailing parameters default to not cancelling, nothing to return and no dispatch block, and
/// From never fills the two dispatch-block fields.
/// </summary>
public sealed record ShipmentSummaryDto(
    Guid Id, string Number, string Status, string VehicleId, string VehiclePlate,
    DateOnly PlannedDate, string Policy, IReadOnlyList<string> Stops,
    decimal Ordered, decimal Picked, decimal Loaded, int OpenShortages,
    IReadOnlyList<string> SourceOrders, DateTimeOffset? DispatchedAt,
    bool Cancelling = false, decimal ToReturn = 0m,
    string? DispatchBlockedBy = null, string? DispatchBlockedMessage = null)
{
    /// <summary>
    /// Each quantity is summed across every line, so lines ordered 5 and 3 give Ordered 8; a line
    /// with neither an order number nor an id adds nothing to SourceOrders.
    /// </summary>
    public static ShipmentSummaryDto From(Shipment s) => new(
        s.Id, s.Number, ApiEnum.Name(s.Status), s.Route.Vehicle.Id, s.Route.Vehicle.Plate,
        s.Route.PlannedDate, ApiEnum.Name(s.Policy),
        [.. s.Stops.Where(x => x.IsActive).Select(x => x.Destination.Name)],
        s.Lines.Sum(l => l.OrderedQuantity), s.Lines.Sum(l => l.PickedQuantity),
        s.Lines.Sum(l => l.LoadedQuantity), s.OpenShortages.Count,
        // Номера (или идентификаторы) заказов-источников, по которым сформированы строки, без повторов.
        [.. s.Lines.Select(l => l.SourceOrderNumber ?? l.SourceOrderId).OfType<string>().Distinct()],
        s.DispatchedAt,
        Cancelling: s.IsCancelling,
        // При отмене показывается количество, которое ещё нужно вернуть.
        ToReturn: s.IsCancelling ? s.HeldQuantity : 0m);
}
