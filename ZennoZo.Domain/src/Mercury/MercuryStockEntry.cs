/*
 * Immutable record of one stock entry's product, quantity, dates, source document and status, with
 * trailing fields defaulting to null.
 */
namespace ZennoZo.Domain.Mercury;

public sealed record MercuryStockEntry(
    string EnterpriseGuid,
    string StockEntryGuid,
    string StockEntryUuid,
    string ProductGuid,
    string? SubProductGuid,
    string? ProductItemGuid,
    decimal Quantity,
    string Unit,
    DateOnly? ProductionDate,
    DateOnly? ExpiryDate,
    string? SourceVetDocumentGuid,
    string? SourceVetDocumentUuid,
    MercuryStockEntryStatus Status,
    DateTimeOffset UpdatedAt,
    string? EntryNumber = null,
    string? BatchId = null,
    string? ProductName = null,
    string? UnitGuid = null,
    DateTimeOffset? CreatedAt = null
)
{
    /// <summary>
    /// Stock counts only when the entry is Active and its quantity is above zero, so an Active
    /// entry with quantity 0 returns false.
    /// </summary>
    public bool HasStock => Status == MercuryStockEntryStatus.Active && Quantity > 0m;
}
