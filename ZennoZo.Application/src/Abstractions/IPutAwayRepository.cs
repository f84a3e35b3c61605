/*
 * Storage port for put-away tasks: find one by the id of its receiving task, list all, or save
 * one.
 */
using ZennoZo.Domain.PutAway;

namespace ZennoZo.Application.Abstractions;

public interface IPutAwayRepository
{
    Task<PutAwayTask?> FindByReceivingTaskIdAsync(Guid receivingTaskId, CancellationToken ct = default);
    Task<IReadOnlyList<PutAwayTask>> ListAsync(CancellationToken ct = default);
    Task SaveAsync(PutAwayTask task, CancellationToken ct = default);
}
