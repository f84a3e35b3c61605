using ZennoZo.Domain;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>Сырое входящее событие от провайдера (ФСРАР ЕТРН / адаптер).</summary>
public sealed record EtrnRemoteEvent(
    string EventId,
    string ProviderDocumentId,
    string Kind,
    EtrnTitleKind? Title,
    DateTimeOffset At,
    string? Detail = null);

/// <summary>Пачка событий + курсор для следующего опроса.</summary>
public sealed record EtrnEventBatch(
    IReadOnlyList<EtrnRemoteEvent> Events,
    string? NextCursor);
