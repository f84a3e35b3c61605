/*
 * Receiving stages, declared from Receive through Available and numbered from zero.
 */
namespace ZennoZo.Domain.Receiving;

public enum ReceivingStage
{
    Receive,
    Reconcile,
    Accept,
    PutAwayRequired,
    PuttingAway,
    Available,
}
