/*
 * Enumerations for stock movement types, stock states and reservation status; members take values
 * by position from zero, so inserting one shifts later values.
 */
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Inventory;

public enum MovementType
{
    Receipt,
    PutAway,
    Transfer,
    Pick,
    StatusChange,
    Adjustment,
    Load,
    Dispatch,
    Unload,
    ReturnToStorage,
}

public enum StockState
{
    Receiving,
    Available,
    Quarantine,
    Rejected,
    Damaged,
    Picked,
    Loaded,
}

public enum ReservationStatus
{
    Active,
    Consumed,
    Released,
}
