using ZennoZo.Domain;

namespace ZennoZo.Application.Outbound;

/// <summary>Pick one qty of an outbound load list from its declared storage location.</summary>
public sealed record PickCommand(
    Guid EventId,
    int StopSequence,
    string Location,
    string? Staging = null,
    int? LineNo = null,
    decimal Quantity = 0m,
    IReadOnlyList<string>? Codes = null);

/// <summary>Load one qty of an outbound load list onto a transport vehicle (out-of-sequence loads carry a reason).</summary>
public sealed record LoadCommand(
    Guid EventId,
    int StopSequence,
    string Vehicle,
    string? Staging = null,
    int? LineNo = null,
    decimal Quantity = 0m,
    IReadOnlyList<string>? Codes = null,
    string? OutOfSequenceReason = null);

/// <summary>Unload portions of a load back into staging.</summary>
public sealed record UnloadCommand(
    Guid EventId,
    int StopSequence,
    string? Vehicle = null,
    string? Staging = null,
    int? LineNo = null,
    decimal Quantity = 0m,
    IReadOnlyList<string>? Codes = null,
    string? Reason = null);

/// <summary>Put staged goods back into storage, optionally keeping the reservation.</summary>
public sealed record ReturnToStorageCommand(
    Guid EventId,
    string Location,
    string? Staging = null,
    int? StopSequence = null,
    int? LineNo = null,
    decimal Quantity = 0m,
    IReadOnlyList<string>? Codes = null,
    bool? KeepReserved = null,
    string? Reason = null);
