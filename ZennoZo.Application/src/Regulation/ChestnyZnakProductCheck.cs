using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Исход обновления сведений о товаре из Честного ЗНАКа.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ChestnyZnakRefreshStatus
{
    /// <summary>
    /// NotConfigured and NoGtin end the refresh before any call is made. Failed is kept apart from
    /// NotFound.
    /// </summary>
    NotConfigured,
    NoGtin,
    Created,
    Superseded,
    Unchanged,
    NotFound,
    Failed
}

/// <summary>
/// Причина, по которой код маркировки не прошёл проверку.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CodeProblem
{
    /// <summary>
    /// Every value except ProviderError means the code failed the check.
    /// </summary>
    NotFound,
    NotInCirculation,
    WrongOwner,
    WrongGtin,
    HasSpecialState,
    /// <summary>
    /// Честный ЗНАК не ответил, и подлинность не подтверждена: повтор, а не отказ.
    /// </summary>
    ProviderError
}
