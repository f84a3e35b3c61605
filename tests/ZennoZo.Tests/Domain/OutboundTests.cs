using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Tests.Domain;

public sealed class OutboundTests
{
    static readonly DateTimeOffset T = DomainRig.T;

    static PickInput Pick(StockPlacement at, decimal quantity) =>
        new(Guid.NewGuid(), 1, at.Id, "отборщик", T, LineNo: 1, Quantity: quantity);

    static LoadInput Load(decimal quantity) => new(Guid.NewGuid(), 1, "V1", "грузчик", T, LineNo: 1, Quantity: quantity);

    [Fact]
    public void A_shipment_is_allocated_picked_loaded_and_dispatched_and_a_bin_reserved_elsewhere_refuses_the_pick()
    {
        var rig = new DomainRig();
        var milk = Guid.NewGuid();
        var bin1 = DomainRig.Stock(milk, rig.Bin1, 6);
        var bin2 = DomainRig.Stock(milk, rig.Bin2, 10);
        var ledger = rig.Ledger(bin1, bin2);
        var ours = rig.Shipment("ОТГ-1", milk, 6);
        var other = rig.Shipment("ОТГ-2", milk, 4);

        // Bin 1 is wholly ours; the other shipment holds stock in bin 2 only.
        var reservation = ours.Allocate(Guid.NewGuid(), 1, bin1.Id, 6, ledger, T).ReservationId;
        // Allocation only reserves stock; both shipments are confirmed before any pick.
        other.Allocate(Guid.NewGuid(), 1, bin2.Id, 4, ledger, T);
        ours.ConfirmAllocation(T);
        other.ConfirmAllocation(T);

        // The other shipment's reservation lies in bin 2, so its pick from bin 1 is refused even
        // though bin 1 holds stock.
        Assert.Equal("pick.not_allocated_here",
            Assert.Throws<DomainException>(() => other.Pick(Pick(bin1, 4), ledger)).Code);
        // Picking all 6 clears both bin 1's quantity and its reservation.
        ours.Pick(Pick(bin1, 6), ledger);
        Assert.Equal((0m, 0m), (bin1.Quantity, bin1.Reserved));
        // A full pick opens no discrepancies.
        Assert.Empty(ours.FinishPicking(1, ledger, "отборщик", T));

        ours.Load(Load(6), ledger);
        ours.ConfirmStopLoaded(1, T);
        Assert.Equal(OutboundStatus.Loaded, ours.Status);
        // Trace: the ledger records Pick, Load and Dispatch in that order, the first carrying the
        // reservation id from Allocate, and the staging placement ends at 0.
        var facts = ours.Dispatch("диспетчер", T, ledger);

        Assert.Equal(OutboundStatus.Shipped, ours.Status);
        Assert.Equal(6m, facts.Stops.Single().Lines.Single().ShippedQuantity);
        Assert.Equal(new[] { MovementType.Pick, MovementType.Load, MovementType.Dispatch },
            ledger.AppliedMovements.Select(m => m.Type));
        Assert.All(ledger.Placements.Where(p => p.LocationId == rig.Staging.Id), p => Assert.Equal(0m, p.Quantity));
        // Bin 2 is untouched: 10 on hand, with 4 still reserved for the other shipment.
        Assert.Equal((10m, 4m), (bin2.Quantity, bin2.Reserved));
        Assert.Equal(reservation, ledger.AppliedMovements[0].ReservationId);
    }

    [Theory]
    [InlineData(ShortShipmentPolicy.RequireResolution, false)]
    [InlineData(ShortShipmentPolicy.AllowShortShipment, true)]
    public void A_short_pick_opens_a_shortage_that_stops_dispatch_unless_the_policy_allows_it(ShortShipmentPolicy policy, bool dispatches)
    {
        var rig = new DomainRig();
        var milk = Guid.NewGuid();
        var bin = DomainRig.Stock(milk, rig.Bin1, 10);
        var ledger = rig.Ledger(bin);
        var s = rig.Shipment("ОТГ-3", milk, 10, policy);
        s.Allocate(Guid.NewGuid(), 1, bin.Id, 10, ledger, T);
        s.ConfirmAllocation(T);
        // Trace: 10 reserved and 7 picked, so finishing opens a shortage of 3 and the leftover
        // reservation drops to 0.
        s.Pick(Pick(bin, 7), ledger);

        var shortage = Assert.Single(s.FinishPicking(1, ledger, "отборщик", T));
        Assert.Equal((DiscrepancyType.Shortage, 3m, 0m), (shortage.Type, shortage.Quantity, bin.Reserved));
        s.Load(Load(7), ledger);
        s.ConfirmStopLoaded(1, T);

        // Under RequireResolution the open shortage blocks dispatch until it is accepted; under
        // AllowShortShipment dispatch goes ahead, and in both cases the shortage ends closed.
        if (!dispatches)
        {
            Assert.Equal("shipment.open_discrepancies",
                Assert.Throws<DomainException>(() => s.Dispatch("диспетчер", T, ledger)).Code);
            s.ResolveDiscrepancy(shortage.Id, DiscrepancyResolution.Accepted, "диспетчер", T);
        }
        var facts = s.Dispatch("диспетчер", T, ledger);
        Assert.False(shortage.IsOpen);
        // Either way, the dispatch facts report the 3 units short.
        Assert.Equal(3m, facts.Shortages!.Single().Quantity);
    }

    [Fact]
    public void A_marked_unit_held_by_another_shipment_cannot_be_allocated_and_a_retry_reserves_nothing_twice()
    {
        var rig = new DomainRig();
        var cheese = Guid.NewGuid();
        // The ledger learns of the marked unit in bin 1 separately from the placement quantity.
        const string Code = "010400638133393121AAA0001";
        var bin = DomainRig.Stock(cheese, rig.Bin1, 1);
        var ledger = new StockLedger(rig.Tree, [bin],
            markedUnits: [new MarkedUnit(Code, cheese, rig.Bin1.Id, StockState.Available, Guid.NewGuid(), T)]);
        var s = ZennoZo.Domain.Outbound.Shipment.Create(Guid.NewGuid(), "ОТГ-4",
            new RouteInfo(new Vehicle("V1", "А123ВС77"), DateOnly.FromDateTime(T.UtcDateTime)),
            [new StopSpec(1, DomainRig.Party("Магазин", "7701000001"),
                [new OutboundLineSpec(1, cheese, "Сыр", "04006381333931", "шт", 1, LineTracking.Individual)])], T);
        // The registry records the code as held by shipment ОТГ-9, so the first allocation is
        // refused.
        var held = new OutboundCodeRegistry([new ActiveCodeReservation(Code, Guid.NewGuid(), "ОТГ-9")]);

        Assert.Equal("allocation.code_reserved_elsewhere", Assert.Throws<DomainException>(() =>
            s.Allocate(Guid.NewGuid(), 1, bin.Id, 1, ledger, T, [Code], held)).Code);

        // The same allocation id is used twice. The repeat must leave bin 1 reserved at 1 with one
        // active code reservation.
        var id = Guid.NewGuid();
        s.Allocate(id, 1, bin.Id, 1, ledger, T, [Code], OutboundCodeRegistry.Empty);
        s.Allocate(id, 1, bin.Id, 1, ledger, T, [Code], OutboundCodeRegistry.Empty);
        Assert.Equal(1m, bin.Reserved);
        Assert.True(Assert.Single(s.CodeReservations).IsActive);
    }
}
