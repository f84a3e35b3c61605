/*
 * Kind of submission to 1C, one value per named warehouse step.
 */
namespace ZennoZo.Application.OneC;

public enum OneCSubmissionKind
{
    Acceptance,
    Placement,
    Picking,
    Shipment
}
