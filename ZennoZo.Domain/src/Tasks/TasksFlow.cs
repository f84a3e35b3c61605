/*
 * Enumerations for warehouse task type and status, the kinds of discrepancy found and how a
 * discrepancy is resolved.
 */
using ZennoZo.Domain.Receiving;

namespace ZennoZo.Domain.Tasks;

public enum WarehouseTaskType
{
    Receiving,
    Picking,
    Shipping,
    Transfer,
    Inventory,
    ReturnCustomer,
    ReturnSupplier,
}

public enum WarehouseTaskStatus
{
    New,
    Ready,
    Assigned,
    InProgress,
    NeedsReview,
    PhysicallyConfirmed,
    Synchronizing,
    Completed,
    Blocked,
    SyncFailed,
    Cancelled,
}

public enum DiscrepancyType
{
    Shortage,
    Excess,
    WrongProduct,
    WrongCode,
    Damaged,
    Expired,
    Duplicate,
    /// <summary>
    /// Rejected is 7 here but 1 in DiscrepancyResolution; the two enums are separate types, so a
    /// cast between them gives a different member.
    /// </summary>
    Rejected,
    Unknown,
}

public enum DiscrepancyResolution
{
    Accepted,
    Rejected,
    Quarantined,
    Dismissed,
}
