namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Вход команды погрузки — какую строку реализации (<see cref="LineNo"/>)
/// <b>грузчик</b> поднял в машину на конкретном пункте маршрута
/// <see cref="StopSequence"/>.
/// Для обычной строки заполняется <see cref="Quantity"/>, для серийной —
/// <see cref="Codes"/>.
/// </summary>
/// <param name="EventId">идентификатор события (идемпотентность команды)</param>
/// <param name="StopSequence">номер пункта маршрута</param>
/// <param name="VehicleId">машина</param>
/// <param name="Actor">кто грузил</param>
/// <param name="At">момент скан-подъёма</param>
/// <param name="LineNo">номер позиции реализации; null — не задан</param>
/// <param name="Quantity">количество для строки без кодов</param>
/// <param name="Codes">коды единиц для серийной строки</param>
/// <param name="OutOfSequenceReason">причина погрузки вне очерёдности</param>
/// <param name="DeviceId">устройство-сканер, если есть</param>
/// <param name="StagingLocationId">зона отгрузки, если указана</param>
public sealed record LoadInput(
  Guid EventId,
  int StopSequence,
  string VehicleId,
  string Actor,
  DateTimeOffset At,
  int? LineNo = null,
  decimal Quantity = 0m,
  IReadOnlyList<string>? Codes = null,
  string? OutOfSequenceReason = null,
  Guid? DeviceId = null,
  Guid? StagingLocationId = null);
