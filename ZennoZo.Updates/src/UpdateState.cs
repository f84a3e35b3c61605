namespace ZennoZo.Updates;

/// <summary>
/// Состояние проверки обновлений.
/// </summary>
public enum UpdateState
{
    /// <summary>Адрес каталога не задан.</summary>
    Disabled,

    /// <summary>Проверка ещё не выполнялась.</summary>
    NotChecked,

    /// <summary>Установлена последняя версия.</summary>
    UpToDate,

    /// <summary>Есть обновление.</summary>
    Available,

    /// <summary>Проверить обновления не удалось.</summary>
    Failed,
}
