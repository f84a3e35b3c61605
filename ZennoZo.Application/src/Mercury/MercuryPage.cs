/*
 * Two immutable records carry Mercury vet documents: incoming ones with their matching state and
 * the identifiers that processing fills in, and outgoing ones recorded against an operation.
 */
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Only Id, Document and ReceivedAt are required; MatchState defaults to the enum's zero value.
/// </summary>
public sealed record MercuryIncomingDocument(
    Guid Id,
    MercuryVetDocument Document,
    DateTimeOffset ReceivedAt,
    Guid? TaskId = null,
    int? LineNo = null,
    IncomingVsdMatchState MatchState = default,
    IReadOnlyList<string>? Problems = null,
    string? MatchedBy = null,
    decimal? AcceptedVolume = null,
    Guid? OperationId = null,
    string? ResultStockEntryGuid = null,
    string? ResultStockEntryUuid = null,
    Guid? LotId = null,
    Guid? EdoDocumentId = null,
    DateTimeOffset? UpdatedAt = null)
{
    /// <summary>
    /// Gives callers a non-null list, using an empty array when Problems was left null.
    /// </summary>
    public IReadOnlyList<string> ProblemList => Problems ?? Array.Empty<string>();
}

/// <summary>
/// Unlike the incoming record, Volume is required here and not nullable.
/// </summary>
public sealed record MercuryOutgoingDocument(
    string Uuid,
    Guid SubjectId,
    string? Consignment,
    Guid OperationId,
    string? ApplicationId,
    string? Number,
    string? SourceStockEntryGuid,
    decimal Volume,
    string? Unit,
    string? Status,
    DateTimeOffset RecordedAt);
