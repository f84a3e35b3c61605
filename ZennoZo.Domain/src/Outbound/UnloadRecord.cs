namespace ZennoZo.Domain.Outbound;

/// <summary>
/// One event in an unload halt. The vehicle moves goods back to a Staging
/// location.
/// </summary>
public sealed record UnloadRecord(
    Guid EventId,
    int StopSequence,
    int LineNo,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    string VehicleId,
    string Actor,
    DateTimeOffset At,
    Guid? DeviceId,
    IReadOnlyList<LoadPortion> Portions,
    string? Reason = null);

/// <summary>
/// One event in a return halt. <see cref="TargetLocationId"/> is the
/// location the returned goods go to.
/// </summary>
public sealed record ReturnRecord(
    Guid EventId,
    int StopSequence,
    int LineNo,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    Guid TargetLocationId,
    string Actor,
    DateTimeOffset At,
    Guid? DeviceId,
    IReadOnlyList<LoadPortion> Portions,
    IReadOnlyList<Guid> RestoredReservations,
    string? Reason = null);

/// <summary>
/// Units of an order line held in one physical Staging row for a halt.
/// </summary>
/// <param name="StagingLocationId">LocationId of the staging row ("<c>PRIJEMKA NEREAL</c>", etc.).</param>
/// <param name="FromLocationId">Original location — the shelf the unit was pulled/shipped from.</param>
/// <param name="Lot">May be null.</param>
public sealed record HeldGoods(
    int StopSequence,
    int LineNo,
    Guid ProductId,
    Guid StagingLocationId,
    string? Lot,
    DateOnly? ExpiryDate,
    bool OnVehicle,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    Guid FromLocationId
);
