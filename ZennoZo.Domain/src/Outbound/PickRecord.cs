using ZennoZo.Domain.Inventory;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Факт скан-подъёма комплектовщика — единица работы для команды погрузки:
/// сборка на конкретный <see cref="StopSequence"/> маршрута и строку
/// <see cref="LineNo"/>.
/// </summary>
/// <param name="EventId">идентификатор события, один скан = один id</param>
/// <param name="StopSequence">номер пункта маршрута</param>
/// <param name="LineNo">номер строки реализации</param>
/// <param name="ProductId">товар</param>
/// <param name="ReservationId">резервация</param>
/// <param name="PlacementId">размещение, с которого снят товар</param>
/// <param name="LocationId">ячейка снятия</param>
/// <param name="StagingLocationId">зона отгрузки, куда положен товар</param>
/// <param name="Lot">партия</param>
/// <param name="ExpiryDate">срок годности; может отсутствовать</param>
/// <param name="AggregateId">агрегат</param>
/// <param name="PlacementMarkedCode">маркированный код размещения</param>
/// <param name="Quantity">количество</param>
/// <param name="Codes">отсканированные коды единиц</param>
/// <param name="MovementId">движение</param>
/// <param name="Actor">кто собрал</param>
/// <param name="At">момент скан-подъёма</param>
/// <param name="DeviceId">устройство-сканер, если есть</param>
/// <param name="ProductionDates">даты производства по коду единицы; может отсутствовать</param>
public sealed record PickRecord(
  Guid EventId,
  int StopSequence,
  int LineNo,
  Guid ProductId,
  Guid ReservationId,
  Guid PlacementId,
  Guid LocationId,
  Guid StagingLocationId,
  string? Lot,
  DateOnly? ExpiryDate,
  string AggregateId,
  string PlacementMarkedCode,
  decimal Quantity,
  IReadOnlyList<string> Codes,
  Guid MovementId,
  string Actor,
  DateTimeOffset At,
  Guid? DeviceId,
  IReadOnlyDictionary<string, DateOnly>? ProductionDates = null)
{
  /// <summary>
  /// Ключ стока в зоне отгрузки, куда кладутся собранные коды: идентичность StockKey
  /// вместе с AggregateId и маркированным кодом размещения.
  /// </summary>
  public StockKey StagedKey(StockState state = StockState.Picked) =>
    new(ProductId, StagingLocationId, state, Lot, ExpiryDate, AggregateId, PlacementMarkedCode);

  /// <summary>
  /// Дата производства по коду единицы/набора из <see cref="ProductionDates"/>; null,
  /// если код не в словаре или словаря нет.
  /// </summary>
  public DateOnly? ProductionDateOf(string code) =>
    ProductionDates is not null && ProductionDates.TryGetValue(code, out var date) ? date : null;
}
