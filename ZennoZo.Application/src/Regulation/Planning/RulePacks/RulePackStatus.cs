namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Жизненный цикл пакета правил.
/// </summary>
public static class RulePackStatus
{
    /// <summary>Новый пакет, не активен.</summary>
    public const string Pending = "PENDING";
    /// <summary>Текущий пакет.</summary>
    public const string Active = "ACTIVE";
    /// <summary>Прежний активный пакет, вытесненный новым.</summary>
    public const string Superseded = "SUPERSEDED";
    /// <summary>Пакет отвергнут проверкой.</summary>
    public const string Rejected = "REJECTED";
}
