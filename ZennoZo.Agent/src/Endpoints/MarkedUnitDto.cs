/*
 * Turns a domain marked unit into a response record, resolving its location through the location
 * tree and turning its state into a name string.
 */
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Единица маркированного товара (экземпляр, отслеживаемый по коду).</summary>
public sealed record MarkedUnitDto(
    string CodeIdentity,
    LocationDto Location,
    string State,
    DateTimeOffset UpdatedAt,
    string? Lot = null,
    DateOnly? ExpiryDate = null,
    DateOnly? ProductionDate = null,
    string? Vehicle = null)
{
    public static MarkedUnitDto? From(MarkedUnit? u, LocationTree tree)
    {
        if (u is null) return null;
        var loc = tree.Find(u.LocationId);
        // If the tree has no location for the unit's id, the result is null, so callers get no
        // record at all for that unit.
        if (loc is null) return null;
        // The Vehicle field takes the unit's VehicleId.
        return new MarkedUnitDto(u.CodeIdentity, LocationDto.From(loc, tree), ApiEnum.Name(u.State), u.UpdatedAt,
            u.Lot, u.ExpiryDate, u.ProductionDate, u.VehicleId);
    }
}
