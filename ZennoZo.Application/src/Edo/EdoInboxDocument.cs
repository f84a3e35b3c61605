/*
 * Immutable records holding a received document's raw bytes and parsed form, plus smaller
 * file-reference and parsed-title records.
 */
using System;
using ZennoZo.Domain.Edo;

namespace ZennoZo.Application.Edo;

/// <summary>
/// The match fields default to null, and record equality compares the Xml and SellerSignature
/// arrays by reference, not by content.
/// </summary>
public sealed record EdoInboxDocument(
    Guid Id,
    string Provider,
    string DocflowId,
    string DocumentId,
    string FileName,
    string FileId,
    DateOnly FileDate,
    string FileTime,
    byte[] Xml,
    string XmlSha256,
    byte[] SellerSignature,
    UpdDocument Document,
    string ProviderStatus,
    DateTimeOffset ReceivedAt,
    Guid? TaskId = null,
    string? MatchedBy = null,
    DateTimeOffset? MatchedAt = null,
    string? MatchReason = null);

/// <summary>
/// The signature is held here as Base64 text rather than as a byte array.
/// </summary>
public sealed record UpdSellerFileRef(
    string FileId,
    DateOnly Date,
    string Time,
    string SignatureBase64);

public sealed record UpdParsedSellerTitle(
    string FileId,
    DateOnly FileDate,
    string FileTime,
    UpdDocument Document);
