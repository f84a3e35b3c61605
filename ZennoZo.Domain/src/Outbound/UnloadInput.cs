/*
 * Immutable data for one unload event at a required stop.
 */
namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Optional members default to null, Quantity to zero.
/// </summary>
public sealed record UnloadInput(
    Guid EventId,
    int StopSequence,
    string Actor,
    DateTimeOffset At,
    int? LineNo = null,
    decimal Quantity = 0,
    IReadOnlyList<string>? Codes = null,
    Guid? DeviceId = null,
    Guid? StagingLocationId = null,
    string? Reason = null);
