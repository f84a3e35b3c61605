using ZennoZo.Domain.Outbound;

namespace ZennoZo.Application.OneC;

/// <summary>
/// Формирует <see cref="Shipment"/> из выбранных <see cref="Order"/>-ов.
/// <c>WarehouseLocationId</c>/<c>StagingLocation</c> — для
/// прямого задания отгрузочной зоны на старте.
/// </summary>
public sealed record CreateShipmentFromOrdersCommand(
    IReadOnlyList<string> OrderIds,
    string? Number = null,
    Vehicle? Vehicle = null,
    DateOnly? PlannedDate = null,
    Driver? Driver = null,
    Party? Carrier = null,
    string? RouteId = null,
    Guid? WarehouseLocationId = null,
    string? StagingLocation = null,
    ShortShipmentPolicy Policy = ShortShipmentPolicy.RequireResolution,
    Guid? Id = null);
