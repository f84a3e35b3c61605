namespace ZennoZo.Domain.Mercury;

/// <summary>Меркурий ВСД.</summary>
public sealed record MercuryVetDocument(
    string Uuid,
    MercuryVetDocumentType Type,
    MercuryVetDocumentStatus Status,
    string Number,
    DateOnly? IssueDate,
    MercuryParty Consignor,
    MercuryParty Consignee,
    string? ProductGuid,
    string? SubProductGuid,
    string? ProductItemGuid,
    string? ProductItemGtin,
    string? ProductName,
    decimal Volume,
    string Unit,
    string? UnitGuid,
    DateOnly? ProductionDate,
    DateOnly? ExpiryDate,
    string? BatchId,
    string? WaybillNumber,
    DateOnly? WaybillDate,
    string? SourceStockEntryGuid = null,
    bool GoodsTravel = true);
