/*
 * Builds a small location tree and stock helpers that the domain tests share, all stamped with one
 * fixed instant T. Each instance makes fresh ids, so tests that create their own rig never share
 * locations. Stock and Party are static and need no rig.
 */
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Tests.Domain;

/// <summary>A warehouse with a receiving area, two storage bins and a staging lane.</summary>
sealed class DomainRig
{
    public static readonly DateTimeOffset T = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Created in a field initializer so that the constructor can hang the four children off it.
    /// </summary>
    public readonly Location Warehouse = Location.Root(Guid.NewGuid(), LocationKind.Warehouse, "WH", "Склад");
    public readonly Location Receiving, Bin1, Bin2, Staging;
    public readonly LocationTree Tree;

    public DomainRig()
    {
        Receiving = Warehouse.AddChild(Guid.NewGuid(), LocationKind.Zone, "RCV", "Приёмка", LocationPurpose.Receiving);
        Bin1 = Warehouse.AddChild(Guid.NewGuid(), LocationKind.Bin, "A-1", "Ячейка A-1");
        Bin2 = Warehouse.AddChild(Guid.NewGuid(), LocationKind.Bin, "A-2", "Ячейка A-2");
        Staging = Warehouse.AddChild(Guid.NewGuid(), LocationKind.Zone, "DOCK", "Зона отгрузки", LocationPurpose.Shipping);
        // Lists the root and all four children; ledgers and location purposes are resolved through
        // it.
        Tree = new LocationTree([Warehouse, Receiving, Bin1, Bin2, Staging]);
    }

    public StockLedger Ledger(params StockPlacement[] placements) => new(Tree, placements);

    /// <summary>
    /// Every placement starts Available with nothing reserved, so reservations in tests come only
    /// from allocation.
    /// </summary>
    public static StockPlacement Stock(Guid product, Location at, decimal quantity) =>
        new(Guid.NewGuid(), new StockKey(product, at.Id, StockState.Available), quantity, 0, T);

    public static Party Party(string name, string inn) => new(name, "г. Москва, ул. " + name, new PartyIds(inn, "770101001"));

    public Shipment Shipment(string number, Guid product, decimal quantity, ShortShipmentPolicy policy = ShortShipmentPolicy.RequireResolution) =>
        ZennoZo.Domain.Outbound.Shipment.Create(Guid.NewGuid(), number,
            new RouteInfo(new Vehicle("V1", "А123ВС77"), DateOnly.FromDateTime(T.UtcDateTime)),
            [new StopSpec(1, Party("Магазин", "7701000001"),
                [new OutboundLineSpec(1, product, "Молоко", "04006381333931", "шт", quantity, LineTracking.Quantity)])],
            T, stagingLocationId: Staging.Id, policy: policy);
}
