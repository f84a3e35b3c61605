using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Состояние заявления («Принято», «В обработке», «Выполнено», «Отклонено»).
/// Завершённым считается <see cref="Completed"/> и <see cref="Rejected"/>.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MercuryApplicationStatus
{
    /// <summary>
    /// Accepted and InProcess are not final and the result is polled again.
    /// </summary>
    Accepted,
    InProcess,
    Completed,
    Rejected,
}
