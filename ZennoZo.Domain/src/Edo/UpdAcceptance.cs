namespace ZennoZo.Domain.Edo;

/// <summary>
/// Результат приёмки по строке УПД.
/// </summary>
public enum UpdAcceptanceResult
{
    /// <summary>Принято полностью: количество и коды совпали с документом.</summary>
    Accepted = 1,

    /// <summary>Принято с расхождениями.</summary>
    AcceptedWithDiscrepancies = 2,

    /// <summary>Отказ от позиции целиком.</summary>
    NotAccepted = 3,
}

/// <summary>Вид расхождения между фактом на телефоне и УПД.</summary>
public enum UpdDiscrepancyKind
{
    /// <summary>Получено меньше, чем в УПД.</summary>
    Shortage = 0,

    /// <summary>Получено больше, чем в УПД.</summary>
    Excess = 1,

    /// <summary>Часть товара отбракована.</summary>
    Rejected = 2,

    /// <summary>Повреждение.</summary>
    Damaged = 3,

    /// <summary>Код из УПД не отсканирован.</summary>
    MissingCode = 4,

    /// <summary>Отсканированного кода нет в УПД.</summary>
    UnexpectedCode = 5,
}
