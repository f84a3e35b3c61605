namespace ZennoZo.Domain.Outbound;

/// <summary>Использование строки заказа: сколько уже проведено и в какие отгрузки.
/// Остаток — неотрицательная разница между количеством по заказу и проведённым;
/// без количества по заказу остаток не определён.</summary>
public sealed record OrderLineUse(
    string OrderLineKey,
    string OrderId,
    string OrderNumber,
    string? SourceLineRef,
    decimal? OrderQuantity,
    decimal Committed,
    IReadOnlyList<(Guid ShipmentId, string Number, int LineNo, decimal Quantity)> Shipments)
{
    /// <summary>
    /// Computed on each read, never stored. Example: ordered 10 and committed 4 gives 6; committed
    /// 12 gives 0, so over-commitment never shows as a negative remainder.
    /// </summary>
    public decimal? Remaining => OrderQuantity is { } quantity ? Math.Max(0m, quantity - Committed) : null;
}

/// <summary>Факт сканирования в пике: кто, когда, в каком размещении, по какой строке,
/// в каком количестве и с какими штрихкодами.</summary>
public sealed record PickInput(
    Guid EventId,
    int StopSequence,
    Guid PlacementId,
    string Actor,
    DateTimeOffset At,
    int? LineNo = null,
    decimal Quantity = 0m,
    IReadOnlyList<string>? Codes = null,
    Guid? DeviceId = null,
    Guid? StagingLocationId = null);
