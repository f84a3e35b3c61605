using System.Collections.Generic;
using System.Linq;
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Outbound;

/// A line can carry only what its source order asked for. The committed quantity of any
/// one order line, summed across every active shipment that plans it, may never
/// exceed that line's ordered quantity; breaching the ceiling names the exact
/// order line and its shipments and issues nothing.
///
/// "Committed" is nothing on a cancelled shipment or an inactive stop; the loaded
/// quantity once the shipment has shipped or completed; the picked quantity on a
/// cancelling shipment or once the stop has reached PICKED; otherwise the as-planned
/// quantity.
///
/// This is per-line and cross-shipment, so it must SEE sibling shipments — which
/// is why it lives here, over everything the caller loaded.
public static class OrderQuantityCap
{
    public const string Exceeded = "order.quantity_exceeded";

    /// The quantity this one line puts against its order line's ordered total.
    public static decimal Committed(Shipment shipment, OutboundLine line)
    {
        var stop = shipment.Stop(line.StopSequence);
        if (shipment.Status == OutboundStatus.Cancelled || !stop.IsActive)
        {
            return 0m;
        }
        // Once shipped or delivered, what was actually loaded counts, even if it differs from the
        // plan.
        if (shipment.Status is OutboundStatus.Shipped or OutboundStatus.Delivered)
        {
            return line.LoadedQuantity;
        }
        // A stop at PICKED or later, or a cancelling shipment, commits only what was picked; e.g.
        // ordered 10, picked 7 gives 7.
        if (shipment.IsCancelling || OutboundStateMachine.Rank(stop.Status) >= OutboundStateMachine.Rank(OutboundStatus.Picked))
        {
            return line.PickedQuantity;
        }
        return line.OrderedQuantity;
    }

    /// All the quantity the supplied shipments put against each order line, with the
    /// shipments that do it.
    public static IReadOnlyList<OrderLineUse> Uses(IEnumerable<Shipment> shipments)
    {
        return shipments
            .DistinctBy(s => s.Id)
            .SelectMany(s => s.Lines.Where(l => l.OrderLineKey is not null).Select(l => (Shipment: s, Line: l)))
            .GroupBy(x => x.Line.OrderLineKey!)
            .Select(g =>
            {
                var first = g.First().Line;
                // Cancelled shipments give no ordered figure; the smallest figure any other
                // shipment carries becomes the ceiling, so disagreeing copies never loosen it.
                var claims = g
                    .Where(x => x.Shipment.Status != OutboundStatus.Cancelled)
                    .Select(x => x.Line.SourceOrderQuantity)
                    .OfType<decimal>()
                    .ToList();
                // Every shipment is listed, cancelled ones too, each with its committed share
                // (zero when cancelled), so the error message names them all.
                var shares = g.Select(x => (x.Shipment.Id, x.Shipment.Number, x.Line.LineNo, Committed(x.Shipment, x.Line))).ToList();
                return new OrderLineUse(g.Key, first.SourceOrderId, first.SourceOrderNumber, first.SourceLineRef,
                    claims.Count > 0 ? claims.Min() : null, shares.Sum(p => p.Item4), shares);
            })
            .ToList();
    }

    /// Throws the named error when any supplied shipment puts more against an order
    /// line than the line asks for.
    public static void Ensure(IEnumerable<Shipment> shipments)
    {
        // Checking stops at the first exceeded line, so one error names one line.
        foreach (var use in Uses(shipments))
        {
            // Equal to the ordered quantity passes; only strictly more throws.
            if (use.OrderQuantity is { } ordered && use.Committed > ordered)
            {
                throw new DomainException(Exceeded,
                    $"Order {use.OrderNumber ?? use.OrderId}, line {use.SourceLineRef ?? "—"}: {use.Committed} would be planned over " +
                    $"{use.Shipments.Count} shipment(s) ({string.Join(", ", use.Shipments.Select(p => $"{p.Number}: {p.Quantity}"))}); " +
                    $"the order has {ordered}.");
            }
        }
    }
}
