namespace ZennoZo.Application.Edo;

/// <summary>
/// Настройки интеграции с ЭДО (секция <c>Edo</c>).
/// </summary>
public sealed class EdoOptions
{
    /// <summary>
    /// Name of the configuration section these options come from. Intervals below are whole
    /// seconds, except IncomingLookbackDays. Each Base/Max pair sets a starting pause and its
    /// ceiling: retries start at 30 s and stay within 900 s, and status polling starts at 30 s and
    /// stays within 3600 s.
    /// </summary>
    public const string Section = "Edo";

    /// <summary>Период фоновой синхронизации входящих документов (секунды).</summary>
    public int IncomingSyncSeconds { get; set; } = 120;

    /// <summary>Окно захвата входящих документов в днях.</summary>
    public int IncomingLookbackDays { get; set; } = 14;

    /// <summary>
    /// Задержка (секунды) перед поиском документа, создание которого завершилось неопределённым результатом.
    /// </summary>
    public int UncertainLookupDelaySeconds { get; set; } = 60;

    /// <summary>
    /// Пауза (секунды) перед повторной проверкой документа в статусе <c>WAITING_FOR_SIGNATURE</c>.
    /// </summary>
    public int WaitingForSignatureRetrySeconds { get; set; } = 60;

    /// <summary>
    /// Начальная пауза (секунды) перед повторной попыткой при временной ошибке.
    /// </summary>
    public int RetryBaseSeconds { get; set; } = 30;

    /// <summary>Верхняя граница паузы (секунды) для повторных попыток при временных ошибках.</summary>
    public int RetryMaxSeconds { get; set; } = 900;

    /// <summary>
    /// Начальная пауза (секунды) между проверками статуса; растёт до <see cref="PollMaxSeconds"/>.
    /// </summary>
    public int PollBaseSeconds { get; set; } = 30;

    /// <summary>Верхняя граница паузы между проверками статуса (секунды).</summary>
    public int PollMaxSeconds { get; set; } = 3600;
}
