using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Родовой исход регулируемого вызова.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RegulatoryOperationState
{
    /// <summary>
    /// Default value; the outcome is not known yet.
    /// </summary>
    Unknown,
    /// <summary>Операция в обработке: опрос продолжается.</summary>
    Processing,
    /// <summary>Операция завершена положительно.</summary>
    Completed,
    /// <summary>Операция завершена отказом.</summary>
    Rejected,
    /// <summary>Технический сбой обработки.</summary>
    TechnicalError,
    /// <summary>Ожидается действие контрагента.</summary>
    AwaitingCounterparty,
    /// <summary>Операция отменена.</summary>
    Cancelled,
}
