using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Domain.PutAway;

/// <summary>
/// Боевой запрос оператора на «куда положить это».
/// </summary>
public sealed record SuggestionRequest(
    Guid ProductId,
    StockState State,
    Guid WarehouseId,
    LocationTree Locations,
    IReadOnlyCollection<StockPlacement> Placements);
