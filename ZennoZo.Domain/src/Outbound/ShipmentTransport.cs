using ZennoZo.Domain.Catalog;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Transport of a 1C order: loading and unloading addresses, the vehicle's and trailer's plates,
/// the driver and the carrier. Any of them may be missing.
/// </summary>
public sealed record ShipmentTransport(
    string? LoadingAddress,
    string? UnloadingAddress,
    string? Vehicle,
    string? Trailer,
    Driver? Driver,
    Counterparty? Carrier);
