using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.External;

/// <summary>
/// Тайминг операции: задержка проверки неясной отправки, повтор ожидания подписи, рост задержки
/// повтора после ошибки и задержки опроса от базы до потолка.
/// </summary>
public sealed record ExternalOperationTiming(
    TimeSpan UncertainLookupDelay,
    TimeSpan WaitingForSignatureRetry,
    TimeSpan RetryBase,
    TimeSpan RetryMax,
    TimeSpan PollBase,
    TimeSpan PollMax)
{
    /// <summary>Задержка перед повтором после <paramref name="attempts"/> попыток: база, удваиваемая до потолка.</summary>
    public TimeSpan RetryDelay(int attempts) => Backoff(RetryBase, RetryMax, attempts);

    /// <summary>Задержка следующего опроса после <paramref name="polls"/> опросов.</summary>
    public TimeSpan PollDelay(int polls) => Backoff(PollBase, PollMax, polls);

    /// <summary>Первый опрос принятого документа идёт на ближайшем проходе, без задержки.</summary>
    public TimeSpan PollFirst => TimeSpan.Zero;

    private static TimeSpan Backoff(TimeSpan first, TimeSpan max, int count)
    {
        if (count <= 0) return TimeSpan.Zero;
        var factor = Math.Pow(2, Math.Min(count - 1, 30));
        var delay = first.TotalSeconds * factor;
        return delay >= max.TotalSeconds ? max : TimeSpan.FromSeconds(delay);
    }
}
