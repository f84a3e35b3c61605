namespace ZennoZo.Domain.Mercury;

/// <summary>
/// Ожидаемая ZennoZo-сторона записи Mercury ВСД.
/// </summary>
public sealed record MercuryExpectedEntry(
    string StockEntryGuid,
    string StockEntryUuid,
    decimal Quantity,
    string Unit,
    Guid? LotId,
    bool InFlight = false);

/// <summary>
/// Строка сверки ожидаемой записи с остатком в Mercury.
/// </summary>
public sealed record MercuryReconciliationItem(
    string StockEntryGuid,
    Guid? LotId,
    decimal? Expected,
    decimal? InMercury,
    string Unit,
    string? ExpectedUuid,
    string? MercuryUuid,
    MercuryReconciliationState State,
    string? Note)
{
    /// <summary>
    /// Mercury minus expected, so a surplus in Mercury is positive: expected 10 and 12 in Mercury
    /// gives 2, while 8 gives -2. Null when either quantity is absent.
    /// </summary>
    public decimal? Difference =>
        Expected.HasValue && InMercury.HasValue
            ? InMercury.Value - Expected.Value
            : null;
}
