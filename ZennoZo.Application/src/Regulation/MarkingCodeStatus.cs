using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Состояние маркировочного кода у регулятора.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MarkingCodeStatus
{
    /// <summary>Состояние не получено.</summary>
    Unknown,
    /// <summary>
    /// The regulator does not know this code, as opposed to Unknown, where no state was received.
    /// </summary>
    NotFound,
    Emitted,
    Applied,
    Introduced,
    WrittenOff,
    Retired,
    /// <summary>Упаковка расформирована.</summary>
    Disaggregated,
    /// <summary>Код не оплачен.</summary>
    NotPaid,
}
