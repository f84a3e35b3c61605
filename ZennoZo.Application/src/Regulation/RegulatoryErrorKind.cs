using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Класс ошибки вызова регулятора.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RegulatoryErrorKind
{
    /// <summary>
    /// Интеграция не настроена.
    /// </summary>
    NotConfigured,
    /// <summary>
    /// Credentials or rights were rejected by the provider.
    /// </summary>
    Unauthorized,
    /// <summary>
    /// Отказ провайдера по бизнес-правилам, повтор не поможет.
    /// </summary>
    Refused,
    /// <summary>
    /// Транспорт/сервис недоступен.
    /// </summary>
    Unavailable,
}
