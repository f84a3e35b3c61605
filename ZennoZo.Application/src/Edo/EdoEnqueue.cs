/*
 * Immutable records that bundle a title's recipient, signer and numbering data with the file,
 * operation identifiers and timestamp it belongs to.
 */
using ZennoZo.Domain.Edo;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Edo;

public sealed record EdoTitleMeta(
    string Title,
    string? DocflowId,
    Guid? InboxDocumentId,
    string Number,
    DateOnly Date,
    string RecipientInn,
    string? RecipientKpp,
    string? RecipientParticipantId,
    UpdPerson Signer,
    UpdAcceptance? Acceptance = null,
    UpdDocument? Document = null)
{
    public const string Buyer = "BUYER";
    public const string Seller = "SELLER";
    /// <summary>
    /// Title is compared with Buyer using ordinal, case-sensitive equality, so "buyer", Seller or
    /// any other value yields false.
    /// </summary>
    public bool IsBuyer => Title == Buyer;
}

public sealed record EdoTitleInput(
    Guid OperationId,
    Guid SubjectId,
    OperationKind Kind,
    Guid? ParentId,
    string Subject,
    UpdFile File,
    EdoTitleMeta Meta,
    DateTimeOffset At,
    object? AuditDetails = null);
