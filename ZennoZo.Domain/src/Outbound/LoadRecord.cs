namespace ZennoZo.Domain.Outbound;

/// <summary>
/// One outbound load fact: goods taken from a storage unit for a vehicle / stop.
/// What is loaded is the identity keys recorded from the scanned tags; the quantity is
/// the portion quantity. Serialized into OutboundTask.LoadRecordJson.
/// </summary>
public sealed record LoadRecord(
    Guid EventId,
    int StopSequence,
    int LineNo,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    string? VehicleId,
    string? OutOfSequenceReason,
    string Actor,
    DateTimeOffset At,
    Guid? DeviceId,
    IReadOnlyList<LoadPortion> Portions);
