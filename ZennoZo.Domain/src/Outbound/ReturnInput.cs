/*
 * Immutable data for one return event: identity, target location, actor, time and optional line
 * details.
 */
namespace ZennoZo.Domain.Outbound;

/// <summary>
/// An omitted Quantity becomes zero, not null.
/// </summary>
public sealed record ReturnInput(
    Guid EventId,
    Guid TargetLocationId,
    string Actor,
    DateTimeOffset At,
    int? StopSequence = null,
    int? LineNo = null,
    decimal Quantity = 0,
    IReadOnlyList<string>? Codes = null,
    Guid? StagingLocationId = null,
    Guid? DeviceId = null,
    bool? KeepReserved = null,
    string? Reason = null);
