namespace ZennoZo.Application.Setup;

/// <summary>Сохранённый отчёт о последней проверке связи с 1С.</summary>
/// <param name="At">Момент проверки.</param>
/// <param name="Status">Категория результата.</param>
/// <param name="Summary">Итоговая строка для человека.</param>
public sealed record IntegrationCheckRecord(DateTimeOffset At, string Status, string Summary);

/// <summary>Сохранённая настройка агента со сведениями о последнем изменении.</summary>
/// <param name="Document">Сохранённый документ.</param>
/// <param name="UpdatedAt">Момент последнего сохранения.</param>
/// <param name="UpdatedBy">Автор последнего сохранения.</param>
public sealed record StoredAgentSetup(
    AgentSetupDocument Document,
    DateTimeOffset UpdatedAt,
    string UpdatedBy);

/// <summary>Выбранный оператором склад.</summary>
/// <param name="SourceId">Идентификатор источника.</param>
/// <param name="Name">Человекочитаемое наименование.</param>
public sealed record WarehouseSelection(string SourceId, string Name);
