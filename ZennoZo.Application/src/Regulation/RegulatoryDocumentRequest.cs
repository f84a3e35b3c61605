using System;
using System.Collections.Generic;
using ZennoZo.Domain.Regulation;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Canonical high-level regulatory document request from ZennoZo.
/// Node profiles and format profiles must not leak into this contract.
/// </summary>
public sealed record RegulatoryDocumentRequest(
    Guid IdempotencyKey,
    RegulatoryOperationKind Kind,
    string ProductGroup,
    IReadOnlyList<string> Codes,
    RegulatoryParty? Counterparty = null,
    string? SourceDocumentNumber = null,
    DateTimeOffset? SourceDocumentDate = null,
    IReadOnlyDictionary<string, string>? Attributes = null,
    // Codes from the same command that the client rejected.
    IReadOnlyList<string>? RejectedCodes = null,
    // For write-offs / returns: the code of the receipt / sale whose incoming balance
    // is being consumed.
    string? RelatedDocumentId = null,
    // For inter-warehouse transfers: the date of the transfer.
    DateTimeOffset? TransferDate = null,
    // Legal time of the operation: when the code was actually written-off / returned / sold.
    DateTimeOffset? OccurredAt = null);
