/*
 * State of a stored 1C order; New, being zero, is the default.
 */
namespace ZennoZo.Application.OneC;

public enum OneCOrderState
{
    New,
    NotReady,
    InShipment,
    ChangedAfterStart
}
