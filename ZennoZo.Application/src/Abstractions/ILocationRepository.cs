/*
 * Storage port for locations: find one by id or by OneC identifier, list all, or upsert one.
 */
using ZennoZo.Domain.Locations;

namespace ZennoZo.Application.Abstractions;

public interface ILocationRepository
{
    Task<Location?> FindByIdAsync(Guid id, CancellationToken ct = default);
    Task<Location?> FindByOneCIdAsync(string oneCId, CancellationToken ct = default);
    Task<IReadOnlyList<Location>> ListAsync(CancellationToken ct = default);
    Task UpsertAsync(Location location, CancellationToken ct = default);
}
