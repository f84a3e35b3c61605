/*
 * Stores 1C orders keyed by their 1C id string; SaveAsync is the only write call.
 */
namespace ZennoZo.Application.OneC;

public interface IOneCOrderRepository
{
    Task<StoredOneCOrder?> FindAsync(string oneCId, CancellationToken ct = default);
    Task<IReadOnlyList<StoredOneCOrder>> ListAsync(CancellationToken ct = default);
    Task SaveAsync(StoredOneCOrder order, CancellationToken ct = default);
}
