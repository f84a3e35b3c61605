/*
 * Immutable input records describe a shipment to create, nested as shipment, stops, then each
 * stop's lines.
 */
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Application.Outbound;

/// <summary>
/// Only number, vehicle, date and stops are required; an omitted Policy takes ShortShipmentPolicy's
/// default value.
/// </summary>
public sealed record CreateShipmentCommand(
    string Number,
    Vehicle Vehicle,
    DateOnly PlannedDate,
    IReadOnlyList<CreateStopCommand> Stops,
    Guid? Id = null,
    Driver? Driver = null,
    string? RouteId = null,
    Party? Carrier = null,
    Party? Consignor = null,
    IReadOnlyList<SourceDocumentRef>? Documents = null,
    Guid? WarehouseLocationId = null,
    string? StagingLocation = null,
    ShortShipmentPolicy Policy = default);

/// <summary>
/// Record equality compares these list references, not their contents.
/// </summary>
public sealed record CreateStopCommand(
    int Sequence,
    Party Destination,
    IReadOnlyList<CreateLineCommand> Lines,
    IReadOnlyList<SourceDocumentRef>? Documents = null);

/// <summary>
/// ProductId and Gtin are both optional, so a line may carry either, both or neither.
/// </summary>
public sealed record CreateLineCommand(
    int LineNo,
    decimal Quantity,
    Guid? ProductId = null,
    string? Gtin = null,
    LineTracking? Tracking = null,
    string? SourceOrderId = null,
    string? SourceOrderNumber = null,
    string? SourceLineRef = null,
    decimal? SourceOrderQuantity = null);
