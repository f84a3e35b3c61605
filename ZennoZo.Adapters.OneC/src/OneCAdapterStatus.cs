namespace ZennoZo.Adapters.OneC;

/// <summary>
/// Готовность 1С-адаптера: только выпущенный (<see cref="Released"/>) читает и пишет в базу.
/// </summary>
public enum OneCAdapterStatus
{
    /// <summary>Сопоставление с конфигурацией ещё не проверено на реальной базе.</summary>
    Draft,
    /// <summary>Выпущен.</summary>
    Released,
}
