namespace ZennoZo.Domain.Tasks;

/// <summary>
/// Legal moves of a <see cref="WarehouseTask"/>. Blocked returns only to the status it was
/// blocked from (<see cref="WarehouseTask.BlockedFrom"/>); the table allows each of them.
/// </summary>
public static class TaskStateMachine
{
    private static readonly Dictionary<WarehouseTaskStatus, WarehouseTaskStatus[]> Allowed = new()
    {
        [WarehouseTaskStatus.New] = [WarehouseTaskStatus.Ready, WarehouseTaskStatus.Blocked, WarehouseTaskStatus.Cancelled],
        [WarehouseTaskStatus.Ready] = [WarehouseTaskStatus.Assigned, WarehouseTaskStatus.InProgress, WarehouseTaskStatus.Blocked, WarehouseTaskStatus.Cancelled],
        [WarehouseTaskStatus.Assigned] = [WarehouseTaskStatus.Ready, WarehouseTaskStatus.InProgress, WarehouseTaskStatus.Blocked, WarehouseTaskStatus.Cancelled],
        // A device may start a task it already works on again; the first start time is kept.
        [WarehouseTaskStatus.InProgress] = [WarehouseTaskStatus.InProgress, WarehouseTaskStatus.NeedsReview, WarehouseTaskStatus.PhysicallyConfirmed,
            WarehouseTaskStatus.Blocked, WarehouseTaskStatus.Cancelled],
        [WarehouseTaskStatus.NeedsReview] = [WarehouseTaskStatus.InProgress, WarehouseTaskStatus.PhysicallyConfirmed, WarehouseTaskStatus.Blocked, WarehouseTaskStatus.Cancelled],
        [WarehouseTaskStatus.PhysicallyConfirmed] = [WarehouseTaskStatus.Synchronizing, WarehouseTaskStatus.Blocked],
        [WarehouseTaskStatus.Synchronizing] = [WarehouseTaskStatus.Completed, WarehouseTaskStatus.SyncFailed],
        [WarehouseTaskStatus.SyncFailed] = [WarehouseTaskStatus.Synchronizing, WarehouseTaskStatus.Blocked],
        [WarehouseTaskStatus.Blocked] = [WarehouseTaskStatus.New, WarehouseTaskStatus.Ready, WarehouseTaskStatus.Assigned, WarehouseTaskStatus.InProgress,
            WarehouseTaskStatus.NeedsReview, WarehouseTaskStatus.PhysicallyConfirmed, WarehouseTaskStatus.SyncFailed, WarehouseTaskStatus.Cancelled],
        [WarehouseTaskStatus.Completed] = [],
        [WarehouseTaskStatus.Cancelled] = [],
    };

    public static bool CanTransition(WarehouseTaskStatus from, WarehouseTaskStatus to) =>
        Allowed[from].Contains(to);

    /// <summary>The physical work is not yet confirmed: lines and findings may still change.</summary>
    public static bool IsBeforePhysicalConfirmation(WarehouseTaskStatus status) =>
        status is WarehouseTaskStatus.New or WarehouseTaskStatus.Ready or WarehouseTaskStatus.Assigned
            or WarehouseTaskStatus.InProgress or WarehouseTaskStatus.NeedsReview or WarehouseTaskStatus.Blocked;
}
