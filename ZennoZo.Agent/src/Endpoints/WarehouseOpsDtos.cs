/*
 * Immutable records carrying shipment data: goods held per stop, the vehicle, and each stop with
 * its lines.
 */
namespace ZennoZo.Agent.Endpoints;

/// <summary>
/// Stop links this line to a stop, and ExpiryDate may be null.
/// </summary>
public sealed record HeldGoodsDto(
    int Stop,
    string Destination,
    int LineNo,
    string ProductName,
    string Unit,
    string Tracking,
    bool OnVehicle,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    string Lot,
    DateOnly? ExpiryDate,
    string Staging,
    LocationDto ReturnTo);

public sealed record ShipmentVehicleDto(string Id, string Plate, string Description);

/// <summary>
/// Picked, Loaded and LeftToLoad are stored as given; nothing here computes them.
/// </summary>
public sealed record ShipmentStopDto(
    int Sequence,
    string Destination,
    string Address,
    string Inn,
    string Status,
    bool Active,
    IReadOnlyList<string> Documents,
    decimal Picked,
    decimal Loaded,
    decimal LeftToLoad,
    IReadOnlyList<ShipmentLineDto> Lines);
