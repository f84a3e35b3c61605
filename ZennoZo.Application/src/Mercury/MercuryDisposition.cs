/*
 * Defines an immutable record of one product quantity disposition, with its kind and audit fields.
 */
namespace ZennoZo.Application.Mercury;

using ZennoZo.Domain.Mercury;

/// <summary>
/// OccurredAt and CreatedAt are kept apart; Reason, LotId and StockEntryGuid may be null.
/// </summary>
public sealed record MercuryDisposition(
    Guid Id,
    MercuryDispositionKind Kind,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string Unit,
    string? Reason,
    Guid? LotId,
    string? StockEntryGuid,
    DateTimeOffset OccurredAt,
    string CreatedBy,
    DateTimeOffset CreatedAt);
