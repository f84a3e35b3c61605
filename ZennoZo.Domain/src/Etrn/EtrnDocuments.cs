namespace ZennoZo.Domain.Etrn;

/// <summary>
/// Одна позиция груза ЭТрН.
/// </summary>
/// <param name="LineNo">Порядковый номер позиции.</param>
/// <param name="Name">Наименование.</param>
/// <param name="Gtin">GTIN товара.</param>
/// <param name="Unit">Единица измерения.</param>
/// <param name="Quantity">Количество по позиции.</param>
/// <param name="MarkedUnits">Количество маркированных единиц по позиции.</param>
/// <param name="SourceOrderNumber">Номер исходного заказа, из которого
/// собрана позиция. <see langword="null"/> — номер не задан.</param>
/// <param name="GrossWeightKg">Масса брутто, кг.
/// <see langword="null"/> = масса не исчислена.</param>
/// <param name="NetWeightKg">Масса нетто, кг.
/// <see langword="null"/> = масса не исчислена.</param>
/// <param name="VolumeM3">Объём, м³.
/// <see langword="null"/> = объём не исчислен.</param>
/// <param name="PackageCount">Количество мест упаковки.
/// <see langword="null"/> = количество не исчислено.
/// </param>
/// <remarks>
/// Для массы, объёма и количества мест <see langword="null"/> означает
/// «не исчислено» и не равносильно нулю.
/// </remarks>
public sealed record EtrnCargoLine(
    int LineNo,
    string Name,
    string Gtin,
    string Unit,
    decimal Quantity,
    int MarkedUnits,
    string? SourceOrderNumber = null,
    decimal? GrossWeightKg = null,
    decimal? NetWeightKg = null,
    decimal? VolumeM3 = null,
    int? PackageCount = null);

/// <summary>
/// Сопроводительный документ ЭТрН: вид, идентификатор и, при наличии,
/// номер и дата.
/// </summary>
public sealed record EtrnSupportingDocument(
    string Kind,
    string Id,
    string? Number = null,
    DateOnly? Date = null);
