using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Domain.Receiving;

/// <summary>
/// Department's view of one receipt's place on the line, apart from
/// <c>WarehouseTaskStatus</c>. Several statuses can mean one operational stage
/// (<c>New</c>, <c>Ready</c>, <c>Assigned</c> and <c>InProgress</c> all mean
/// "being received"), and the putaway follow-up decides the later stages.
/// </summary>
public enum ReceivingStage
{
    /// <summary>Arrival not yet started: nothing has been worked on at the goods-in desk.</summary>
    NotStarted,

    /// <summary>Arrival in progress: scanning/recording what came in (nothing settled yet).</summary>
    Receive,

    /// <summary>Arrival settled short of accepted: a shortage or other problem to reconcile.</summary>
    Reconcile,

    /// <summary>Arrival done, waiting for the putaway pool.</summary>
    Accept,

    /// <summary>Putaway instructions are waiting.</summary>
    PutAwayRequired,

    /// <summary>A cell has been scanned and quantities are being confirmed.</summary>
    PuttingAway,

    /// <summary>Fully received and on the shelf.</summary>
    Available,

    /// <summary>The arrival task was withdrawn before it was received.</summary>
    Cancelled,
}

/// <summary>
/// The receipt's place on the line, derived on read from its <c>WarehouseTask</c>
/// (arrival) and the putaway follow-up's status (if one exists). Neither input is a
/// separate fact.
/// </summary>
public static class ReceivingStages
{
    /// <summary>
    /// Which task types represent an arrival on this line at all. Anything else
    /// (an inventory count, a transfer between zones, ...) gives <c>false</c>.
    /// </summary>
    public static bool IsReceiving(WarehouseTaskType type) =>
        type == WarehouseTaskType.Receiving || type == WarehouseTaskType.ReturnCustomer;

    /// <summary>
    /// The stage, or <c>null</c> if <paramref name="task"/> is not an arrival at all
    /// (see <see cref="IsReceiving"/>) or was cancelled. <paramref name="putAway"/> is the putaway
    /// follow-up tied to the same receipt, not "the most recent putaway row in the table",
    /// which can belong to a different receipt entirely.
    /// </summary>
    public static ReceivingStage? For(WarehouseTask task, PutAwayTask? putAway)
    {
        // This check runs before the status is read, so for a non-arrival type the putaway
        // argument is ignored and the result is null whatever its state. The task itself is
        // dereferenced here and must not be null.
        if (!IsReceiving(task.Type)) return null;

        // A blocked task shows where it stopped (see BlockedFrom), not as a stage of
        // its own.
        var status = task.Status == WarehouseTaskStatus.Blocked ? (task.BlockedFrom ?? task.Status) : task.Status;

        // Any status not named below reaches the putaway branch, and so does a Blocked task whose
        // BlockedFrom is null, because it keeps Blocked as its status. A missing putaway task and
        // one with a null status both give Accept. Any putaway status other than Required or
        // InProgress gives Available, so a status added to PutAwayStatus later would read as on
        // the shelf unless it gets its own arm here.
        return status switch
        {
            WarehouseTaskStatus.Cancelled => null,
            WarehouseTaskStatus.New or WarehouseTaskStatus.Ready or WarehouseTaskStatus.Assigned or WarehouseTaskStatus.InProgress
                => ReceivingStage.Receive,
            WarehouseTaskStatus.NeedsReview => ReceivingStage.Reconcile,

            // Receiving part is done. Now where does what came in stand with the
            // putaway pool?
            _ => putAway?.Status switch
            {
                null => ReceivingStage.Accept,
                PutAwayStatus.Required => ReceivingStage.PutAwayRequired,
                PutAwayStatus.InProgress => ReceivingStage.PuttingAway,
                _ => ReceivingStage.Available,
            },
        };
    }
}
