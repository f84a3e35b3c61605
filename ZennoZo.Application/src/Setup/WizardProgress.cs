namespace ZennoZo.Application.Setup;

/// <summary>Прогресс мастера настройки по шагам.</summary>
public sealed class WizardProgress
{
    /// <summary>Шаг, на котором оператор сейчас; <c>null</c> — мастер не начат.</summary>
    public string? CurrentStep { get; set; }

    /// <summary>Пройденные шаги.</summary>
    public List<string> Completed { get; set; } = new();

    /// <summary>Когда мастер завершён; <c>null</c> — ещё нет.</summary>
    public DateTimeOffset? FinishedAt { get; set; }
}
