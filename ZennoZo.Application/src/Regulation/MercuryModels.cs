/*
 * Immutable records describe a Mercury application: the submission, a ticket carrying an
 * application id and status, and an outcome keyed by the same application id.
 */
using ZennoZo.Domain;
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Record equality compares ApplicationData by array reference, not by its bytes.
/// </summary>
public sealed record MercurySubmission(
    MercuryApplicationKind Kind,
    string LocalTransactionId,
    byte[] ApplicationData);     // сериализованная заявка

public sealed record MercuryApplicationTicket(string ApplicationId, MercuryApplicationStatus Status);

public sealed record MercuryApplicationError(string Code, string Message);

/// <summary>
/// Errors holds code and message pairs returned alongside any stock entries and vet documents.
/// </summary>
public sealed record MercuryApplicationOutcome(
    string ApplicationId,
    MercuryApplicationStatus Status,
    IReadOnlyList<MercuryStockEntry> StockEntries,
    IReadOnlyList<MercuryVetDocument> VetDocuments,
    IReadOnlyList<MercuryApplicationError> Errors);
