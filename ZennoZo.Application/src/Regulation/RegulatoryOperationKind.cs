using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Родовой вид регулируемой операции, без привязки к конкретной системе.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RegulatoryOperationKind
{
    /// <summary>Приёмка.</summary>
    Acceptance,
    /// <summary>Отгрузка.</summary>
    Shipment,
    /// <summary>Вывод из оборота.</summary>
    WithdrawalFromCirculation,
    /// <summary>Возврат в оборот.</summary>
    ReturnToCirculation,
    /// <summary>Агрегация.</summary>
    Aggregation,
    /// <summary>Расформирование.</summary>
    Disaggregation,
}
