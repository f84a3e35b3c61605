using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Abstractions;

/// <summary>
/// Порт обратной записи в 1С: отправить готовый пакет данных по заданию.
/// </summary>
public interface IOneCWriteBack
{
    /// <summary>
    /// Отправить пакет данных по заданию с идентификатором источника <paramref name="taskSourceId"/>.
    /// </summary>
    Task<WriteBackResult> SendAsync(string taskSourceId, string payload, CancellationToken ct = default);
}

/// <summary>Чем кончилась отправка в 1С.</summary>
public enum WriteBackOutcome
{
    /// <summary>Принято.</summary>
    Recorded,

    /// <summary>Отклонено.</summary>
    Rejected,

    /// <summary>Не ответил: недоступен, не успел или ответ нечитаем. Исход записи неизвестен.</summary>
    Unavailable
}
