namespace ZennoZo.Application.Mercury;

/// <summary>
/// Настройки робота «Меркурий».
/// </summary>
public sealed class MercuryOptions
{
    /// <summary>
    /// Configuration section name these options bind from.
    /// </summary>
    public const string Section = "Mercury";

    /// <summary>Задержка перед запросом состояния заявки, если исход её
    /// отправки неизвестен.</summary>
    public int UncertainLookupDelaySeconds { get; set; } = 60;
    /// <summary>
    /// Retry delay bounds in seconds: base 30, never configured above 900 by default.
    /// </summary>
    public int RetryBaseSeconds { get; set; } = 30;
    public int RetryMaxSeconds { get; set; } = 900;
    /// <summary>Интервал опроса заявок в работе.</summary>
    public int PollBaseSeconds { get; set; } = 10;
    public int PollMaxSeconds { get; set; } = 600;
    /// <summary>
    /// Defaults: 30 minutes for uncertain proof, 14 days of incoming lookback.
    /// </summary>
    public int UncertainProofMinutes { get; set; } = 30;
    public int IncomingLookbackDays { get; set; } = 14;
}
