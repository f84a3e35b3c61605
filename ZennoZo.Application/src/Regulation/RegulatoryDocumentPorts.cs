/*
 * Three immutable records: a ready-to-send document with its raw bytes, criteria for finding an
 * earlier submission by related document ID and time, and the ID, kind and time of a submitted
 * operation.
 */
using System;
using ZennoZo.Domain.Regulation;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// The body is raw bytes, with its format named separately, and the related document ID is null
/// unless supplied.
/// </summary>
public sealed record PreparedRegulatoryDocument(
    RegulatoryOperationKind Kind,
    string ProductGroup,
    string DocumentType,
    string DocumentFormat,
    byte[] Body,
    string? RelatedDocumentId = null);

/// <summary>Lookup criteria for finding a previously-submitted receipt/sale.</summary>
public sealed record RegulatoryDocumentLookup(
    RegulatoryOperationKind Kind,
    string ProductGroup,
    string RelatedDocumentId,
    DateTimeOffset Since,
    string? DocumentType = null);

public sealed record RegulatoryOperationReceipt(
    string OperationId,
    RegulatoryOperationKind Kind,
    DateTimeOffset SubmittedAt);
