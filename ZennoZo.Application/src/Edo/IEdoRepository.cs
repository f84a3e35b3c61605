/*
 * Persists inbound exchange documents. They are found by their own Guid or by the provider plus
 * docflow id pair, and listed per optional task with a default cap of 200. They are updated by
 * task match or provider status.
 */
namespace ZennoZo.Application.Edo;

public interface IEdoRepository
{
    Task<EdoInboxDocument> FindAsync(Guid id, CancellationToken ct = default);
    Task<EdoInboxDocument> FindByDocflowAsync(string provider, string docflowId, CancellationToken ct = default);
    Task<IReadOnlyList<EdoInboxDocument>> ListAsync(Guid? taskId = null, int limit = 200, CancellationToken ct = default);
    Task<bool> InsertAsync(EdoInboxDocument document, CancellationToken ct = default);
    Task SetMatchAsync(Guid id, Guid? taskId, string by, string reason, DateTimeOffset at, CancellationToken ct = default);
    Task SetStatusAsync(Guid id, string providerStatus, CancellationToken ct = default);
}
