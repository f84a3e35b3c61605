/*
 * Holds one lookup result: a kind, an optional location and product, a serial, placements, and a
 * marked unit that is null unless given.
 */
using ZennoZo.Domain;

namespace ZennoZo.Agent.Endpoints;

public sealed record LookupDto(
    string Kind,
    LocationDto? Location,
    ProductDto? Product,
    string Serial,
    IReadOnlyList<PlacementDto> Placements,
    MarkedUnitDto? Unit = null);
