namespace ZennoZo.Application.Mercury;

/// <summary>
/// Связка продукта из нашего каталога с глобальными идентификаторами ФГИС «Меркурий»: идентификатор вида
/// продукции (<c>ProductGuid</c>), необязательные идентификатор продукта и номенклатуры (<c>SubProductGuid</c>,
/// <c>ProductItemGuid</c>) и необязательный объём продукции в единице продукта (<c>VolumePerUnit</c>).
/// </summary>
public sealed record MercuryProductLink(
    Guid ProductId,
    string ProductGuid,
    string? SubProductGuid,
    string? ProductItemGuid,
    decimal? VolumePerUnit,
    string Source,
    DateTimeOffset UpdatedAt);
