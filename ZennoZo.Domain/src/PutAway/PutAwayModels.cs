/*
 * Two immutable records carry put-away data: a planned line for a product quantity in a stock
 * state, and a placement of a quantity at a location.
 */
using ZennoZo.Domain.Inventory;

namespace ZennoZo.Domain.PutAway;

public sealed record PutAwayLineSpec(
    int LineNo,
    int SourceLineNo,
    Guid ProductId,
    string ProductName,
    string Unit,
    decimal Quantity,
    StockState State,
    Guid? SuggestedLocationId = null,
    IReadOnlyList<string>? MarkedCodes = null);

/// <summary>
/// Records the suggested location next to the actual one, along with the device and time.
/// </summary>
public sealed record PutAwayPlacement(
    Guid MovementId,
    Guid LocationId,
    decimal Quantity,
    Guid? SuggestedLocationId,
    Guid DeviceId,
    DateTimeOffset At,
    IReadOnlyList<string>? MarkedCodes = null);
