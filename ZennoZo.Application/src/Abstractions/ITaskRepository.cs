/*
 * Storage port for warehouse tasks: find one by id or by source id, list those available or
 * recently completed, and save changes.
 */
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Abstractions;

public interface ITaskRepository
{
    Task<WarehouseTask?> FindByIdAsync(Guid id, CancellationToken ct = default);

    Task<WarehouseTask?> FindBySourceIdAsync(string sourceId, CancellationToken ct = default);

    /// <summary>
    /// Задания, доступные к выполнению (<c>recentlyCompleted=false</c>) либо недавно
    /// завершённые (<c>true</c>).
    /// </summary>
    Task<IReadOnlyList<WarehouseTask>> ListActiveAsync(bool recentlyCompleted = false,
        CancellationToken ct = default);

    Task SaveAsync(WarehouseTask task, CancellationToken ct = default);
}
