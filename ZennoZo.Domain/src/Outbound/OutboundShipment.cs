/*
 * Enumerations for outbound shipment status, reserved code status, whether a line is tracked by
 * quantity or individually, and the short shipment policy.
 */
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;

namespace ZennoZo.Domain.Outbound;

public enum OutboundStatus
{
    Planned,
    Allocated,
    Picking,
    Picked,
    Loading,
    Loaded,
    Shipped,
    Delivered,
    Cancelled,
}

public enum CodeReservationStatus
{
    Allocated,
    Picked,
    Loaded,
    Shipped,
    Released,
}

public enum LineTracking { Quantity, Individual }

public enum ShortShipmentPolicy
{
    RequireResolution,
    AllowShortShipment,
}
