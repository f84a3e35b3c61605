using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Где лежит товар: ячейка, состояние, партия и сколько из этого свободно.</summary>
public sealed record PlacementDto(
    LocationDto? Location, string State, decimal Quantity, decimal Reserved, string? Lot, DateOnly? ExpiryDate)
{
    public static PlacementDto From(StockPlacement p, LocationTree tree) =>
        new(tree.Find(p.LocationId) is { } l ? LocationDto.From(l, tree) : null, ApiEnum.Name(p.State),
            p.Quantity, p.Reserved, string.IsNullOrEmpty(p.Lot) ? null : p.Lot, p.ExpiryDate);
}
