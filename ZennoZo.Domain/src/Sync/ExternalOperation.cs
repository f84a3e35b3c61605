/*
 * Enumerations for the external systems, the kinds of operation sent to them, the status of one
 * external step, the state of an external action and the status of an operation overall. None
 * carries a JSON converter attribute, so each member's value is its position from zero.
 */
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.Regulation;

namespace ZennoZo.Domain.Sync;

public enum ExternalSystem { OneC, ChestnyZnak, Mercury, Etrn, Edo }

public enum OperationKind
{
    ReceiptAcceptance,
    ReceiptPlacement,
    ChestnyZnakAcceptance,
    EdoBuyerTitle,
    EdoSellerTitle,
    EtrnTitle,
    MercuryIncomingVsd,
    MercuryOutgoingVsd,
    MercuryInventory,
    MercuryWithdrawVsd,
}

public enum ExternalStepStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Skipped,
    Rejected,
    Submitted,
    Uncertain,
    WaitingForSignature,
    AuthRequired,
    Forbidden,
    CredentialInvalid,
}

/// <summary>
/// Many names repeat from ExternalStepStatus, but the values differ: Succeeded is 2 there and 9
/// here, so mapping between the two must go by name, not by casting.
/// </summary>
public enum ExternalActionState
{
    Planned,
    WaitingForProvider,
    NeedsConfiguration,
    NotRequired,
    Pending,
    WaitingForSignature,
    Processing,
    Submitted,
    Uncertain,
    Succeeded,
    Rejected,
    FailedRetryable,
    AuthRequired,
    Forbidden,
    WaitingForLicense,
    CredentialInvalid,
    HeldForApproval,
}

public enum OperationStatus { Pending, Running, Succeeded, PartiallyFailed }
