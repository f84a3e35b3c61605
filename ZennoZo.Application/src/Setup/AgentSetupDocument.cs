namespace ZennoZo.Application.Setup;

/// <summary>
/// Документ стартовой настройки агента: хранится одной JSON-строкой и читается целиком, поэтому
/// изменяемый класс с конструктором без параметров.
/// </summary>
public sealed class AgentSetupDocument
{
    /// <summary>Выбранные отделения 1С; <c>null</c> — выбор ещё не делали.</summary>
    public IReadOnlyList<WarehouseSelection>? Warehouses { get; set; }

    /// <summary>Прогресс мастера первого запуска.</summary>
    public WizardProgress? Wizard { get; set; } = new();

    /// <summary>Последние проверки связи по разделам (ключ — раздел: onec, edo, …).</summary>
    public Dictionary<string, IntegrationCheckRecord>? Checks { get; set; } = new();
}
