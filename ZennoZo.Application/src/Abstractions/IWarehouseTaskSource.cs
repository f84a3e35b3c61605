namespace ZennoZo.Application.Abstractions;

/// <summary>
/// Порт источника заданий склада из учётной системы.
/// </summary>
public interface IWarehouseTaskSource
{
    /// <summary>
    /// Returns the open tasks in the accounting system.
    /// </summary>
    Task<IReadOnlyList<SourceTask>> GetOpenTasksAsync(CancellationToken ct = default);
}
