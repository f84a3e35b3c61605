/*
 * Enumerations for the kind of a location, from Organization down to Bin, and the purpose it
 * serves.
 */
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Locations;

public enum LocationKind
{
    Organization,
    Site,
    Building,
    Warehouse,
    Zone,
    Rack,
    Shelf,
    Bin,
}

public enum LocationPurpose
{
    Storage,
    Receiving,
    Quarantine,
    Shipping,
}
