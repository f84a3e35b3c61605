namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>Тип складского события.</summary>
public enum WarehouseEventType
{
    /// <summary>Задание.</summary>
    Task = 1,

    /// <summary>Отгрузка.</summary>
    Shipment = 2,

    /// <summary>Распоряжение по ВСД Меркурий.</summary>
    Disposition = 3,
}
