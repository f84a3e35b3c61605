/*
 * Status of a backlog item; DecideAsync receives it as the decision.
 */
namespace ZennoZo.Application.External;

public enum LicenseBacklogStatus
{
    Held,
    Released,
    Dismissed
}
