namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Текущее состояние отгрузочной остановки: статус, время загрузки и доставки, причина отмены и строки.
/// У каждой строки есть загруженное и плановое количество и аллокации. Аллокация хранит количество,
/// отобранное и недостающее количество, возвраты и перемещения, а также отсканированные коды.
/// </summary>
public sealed record StopState(
    StopSpec Spec,
    OutboundStatus Status,
    DateTimeOffset? LoadedAt,
    DateTimeOffset? DeliveredAt,
    string? CancelReason,
    IReadOnlyList<LineState> Lines);

/// <summary>
/// One stop line. PlannedQuantity stays null when not given. Record equality compares the
/// Allocations list by reference, not by contents.
/// </summary>
public sealed record LineState(
    int LineNo,
    decimal LoadedQuantity,
    IReadOnlyList<AllocationState> Allocations,
    decimal? PlannedQuantity = null);

/// <summary>
/// ReturnedCodes and MovedCodes are null when omitted, unlike Codes and PickedCodes, so readers
/// must check them for null.
/// </summary>
public sealed record AllocationState(
    Guid ReservationId,
    int LineNo,
    Guid PlacementId,
    Guid LocationId,
    string Lot,
    DateOnly? ExpiryDate,
    string AggregateId,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    DateTimeOffset CreatedAt,
    decimal PickedQuantity,
    IReadOnlyList<string> PickedCodes,
    bool IsReleased,
    decimal ShortQuantity,
    decimal ReturnedQuantity = 0,
    IReadOnlyList<string>? ReturnedCodes = null,
    decimal MovedQuantity = 0,
    IReadOnlyList<string>? MovedCodes = null);
