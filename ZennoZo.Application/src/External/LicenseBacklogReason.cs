/*
 * Reason stored in LicenseBacklogItem.Reason for an operation put on hold.
 */
namespace ZennoZo.Application.External;

public enum LicenseBacklogReason
{
    PlannedUnlicensed,
    EventUnlicensed,
    HeldUnlicensed
}
