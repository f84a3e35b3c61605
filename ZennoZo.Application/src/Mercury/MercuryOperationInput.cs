/*
 * Immutable records describe a Mercury operation: the input carries identifiers, a timestamp, an
 * optional payload and a meta record, and the meta may list the source lots used.
 */
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Mercury;

// Meta — чистые данные операции.
public sealed record MercuryOperationMeta(
    MercuryApplicationKind Kind,
    string LocalTransactionId,
    string EnterpriseGuid,
    string? VetDocumentUuid = null,            // ВСД
    Guid? IncomingDocumentId = null,
    IReadOnlyList<MercuryOperationSource>? Sources = null,
    string? ConsigneeEnterpriseGuid = null,
    MercuryTransactionType? TransactionType = null,
    Guid? DispositionId = null,
    string? Title = null,
    string? WaybillNumber = null)
{
    /// <summary>
    /// Gives an empty list when Sources is null, so callers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<MercuryOperationSource> SourceList => Sources ?? [];
}

/// <summary>
/// One source entry, with its Guid, Uuid, Volume and LotId.
/// </summary>
public sealed record MercuryOperationSource(string Guid, string Uuid, decimal Volume, Guid LotId);

/// <summary>
/// Data and AuditDetails may be null; ParentId is optional.
/// </summary>
public sealed record MercuryOperationInput(
    Guid OperationId,
    Guid SubjectId,
    OperationKind Kind,
    Guid? ParentId,
    string Subject,
    byte[]? Data,
    MercuryOperationMeta Meta,
    DateTimeOffset At,
    object? AuditDetails = null);
