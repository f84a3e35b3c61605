using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Где лежит товар: размещение (его Id нужен ручному подбору), товар, ячейка, состояние, партия и
/// сколько из этого свободно.</summary>
public sealed record PlacementDto(
    Guid Id, Guid ProductId, string? ProductName, LocationDto? Location, string State, decimal Quantity, decimal Reserved, string? Lot, DateOnly? ExpiryDate)
{
    public static PlacementDto From(StockPlacement p, string? productName, LocationTree tree) =>
        new(p.Id, p.ProductId, productName, tree.Find(p.LocationId) is { } l ? LocationDto.From(l, tree) : null, ApiEnum.Name(p.State),
            p.Quantity, p.Reserved, string.IsNullOrEmpty(p.Lot) ? null : p.Lot, p.ExpiryDate);
}
