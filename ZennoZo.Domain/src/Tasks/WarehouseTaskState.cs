/*
 * Immutable record snapshots of a warehouse task, its lines and its discrepancies, holding state
 * only with no behaviour.
 */
namespace ZennoZo.Domain.Tasks;

/// <summary>
/// Record equality compares Lines and Discrepancies by list reference, not by contents, so two
/// snapshots with equal items in different list instances are unequal.
/// </summary>
public sealed record WarehouseTaskState(
    Guid Id,
    string SourceId,
    string Number,
    WarehouseTaskType Type,
    DateTimeOffset? DocumentDate,
    Guid? WarehouseLocationId,
    string WarehouseName,
    WarehouseTaskStatus Status,
    WarehouseTaskStatus? BlockedFrom,
    string BlockReason,
    Guid? AssignedDeviceId,
    string AssignedWorkerId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? ConfirmedAt,
    string ConfirmedBy,
    DateTimeOffset? CompletedAt,
    string CancelReason,
    string SyncError,
    int Version,
    IReadOnlyList<TaskLineState> Lines,
    IReadOnlyList<DiscrepancyState> Discrepancies)
{
}

/// <summary>
/// Pairs an unchanged line spec with a decimal AcceptedExcess value.
/// </summary>
public sealed record TaskLineState(TaskLineSpec Spec, decimal AcceptedExcess);
