namespace ZennoZo.Adapters.Mercury.VetIs;

/// <summary>
/// Настройки обмена с ВетИС.API (секция <c>Mercury:VetIs</c>). Адрес, учётные данные и площадки —
/// в <see cref="ZennoZo.Application.Mercury.MercurySettings"/>.
/// </summary>
public sealed class VetIsOptions
{
    /// <summary>Таймаут одного SOAP-запроса, сек.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Чтение (списки и записи по id) — тоже заявка: её результат запрашивается до
    /// <see cref="ResultPollAttempts"/> раз с паузой <see cref="ResultPollMilliseconds"/>.
    /// </summary>
    public int ResultPollAttempts { get; set; } = 10;

    public int ResultPollMilliseconds { get; set; } = 1000;
}
