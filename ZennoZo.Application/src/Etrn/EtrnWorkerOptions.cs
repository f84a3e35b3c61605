namespace ZennoZo.Application.Etrn;

/// <summary>
/// Параметры диспетчера обмена со СДЭ. Задержки задаются в секундах.
/// </summary>
public sealed class EtrnWorkerOptions
{
    /// <summary>Период прохода диспетчера.</summary>
    public int WorkerIntervalSeconds { get; set; } = 30;

    /// <summary>База задержки поллинга.</summary>
    public int PollBaseSeconds { get; set; } = 30;

    /// <summary>Потолок задержки повтора.</summary>
    public int PollMaxSeconds { get; set; } = 3600;

    /// <summary>База задержки повтора после ошибок обмена.</summary>
    public int RetryBaseSeconds { get; set; } = 30;

    /// <summary>База задержки повтора после ошибки подписи на сервере.</summary>
    public int SignatureRetrySeconds { get; set; } = 120;

    /// <summary>Задержка повтора поискового запроса.</summary>
    public int LookupDelaySeconds { get; set; } = 30;
}
