using System;

namespace ZennoZo.Domain.Scanning;

/// <summary>
/// Единица работы ScanCommandRouter — «что нового приехало со ТСД»
/// за пределами Domain-представления. Содержит сырые данные события
/// (id из локального outbox ТСД, payload, device-ts, количество,
/// опциональные worker_id/location_id), которые затем
/// превращаются в доменный ScanEvent.
/// </summary>
/// <param name="EventId">Глобально-уникальный id события (outbox ТСД).</param>
/// <param name="DeviceId">Идентификатор конкретного ТСД.</param>
/// <param name="RawPayload">Сырая строка сканера (ШК/GS1/SGTIN).</param>
/// <param name="DeviceTimestamp">Часы ТСД на момент события.</param>
/// <param name="Quantity">Количество единиц; для SGTIN = 1.</param>
/// <param name="WorkerId">Кладовщик (если аутентифицирован на ТСД).</param>
/// <param name="LocationId">Текущая локация пользователя, если известна.</param>
public sealed record ScanInput(
    Guid EventId,
    Guid DeviceId,
    string RawPayload,
    DateTimeOffset DeviceTimestamp,
    decimal Quantity = 1m,
    string? WorkerId = null,
    Guid? LocationId = null);
