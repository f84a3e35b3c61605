namespace ZennoZo.Domain.Mercury;

/// <summary>Аналог FgisReceiptLine для Меркурия.</summary>
public sealed record MercuryReceiptLine(
    int LineNo,
    Guid ProductId,
    string ProductName,
    string Gtin,
    string Unit,
    decimal Accepted,
    decimal AlreadyClaimed = 0,
    string? ProductItemGuid = null,
    string? SubProductGuid = null,
    decimal? VolumePerUnit = null);
