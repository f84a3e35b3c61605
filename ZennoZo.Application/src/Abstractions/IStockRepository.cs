/*
 * Storage port for stock. Placements, reservations, movements and marked units are each read
 * through their own queries, batched by keys, ids or code identities. A single save call writes
 * all four kinds together, along with the marked units that change state or depart.
 */
using ZennoZo.Domain.Inventory;

namespace ZennoZo.Application.Abstractions;

public interface IStockRepository
{
    Task<IReadOnlyList<StockPlacement>> ListPlacementsAsync(Guid? productId = null, Guid? locationId = null,
        CancellationToken ct = default);
    Task<IReadOnlyList<StockPlacement>> FindPlacementsAsync(IEnumerable<StockKey> keys, CancellationToken ct = default);
    Task<IReadOnlyList<StockPlacement>> FindPlacementsByIdAsync(IEnumerable<Guid> ids, CancellationToken ct = default);

    Task<IReadOnlyList<Reservation>> FindReservationsAsync(IEnumerable<Guid> ids, CancellationToken ct = default);

    /// <summary>
    /// Returns which of the given movement ids are already stored, so a caller can tell existing
    /// movements from new ones.
    /// </summary>
    Task<IReadOnlySet<Guid>> ExistingMovementIdsAsync(IEnumerable<Guid> ids, CancellationToken ct = default);
    Task<IReadOnlyList<Movement>> ListMovementsAsync(Guid? productId = null, Guid? taskId = null,
        int limit = 200, CancellationToken ct = default);

    Task<IReadOnlyList<MarkedUnit>> FindMarkedUnitsAsync(IEnumerable<string> codeIdentities,
        CancellationToken ct = default);
    Task<IReadOnlyList<MarkedUnit>> ListMarkedUnitsAsync(Guid? productId = null, Guid? locationId = null,
        CancellationToken ct = default);
    /// <summary>
    /// Lists the movements of one marked unit, identified by its code identity.
    /// </summary>
    Task<IReadOnlyList<Movement>> MovementsOfMarkedUnitAsync(string codeIdentity, CancellationToken ct = default);

    /// <param name="changedUnits">марки, меняющие состояние в этой записи</param>
    /// <param name="departedUnits">марки, выбывающие в этой записи</param>
    Task SaveAsync(IEnumerable<StockPlacement> placements, IEnumerable<Reservation> reservations,
        IEnumerable<Movement> movements, IEnumerable<MarkedUnit>? changedUnits = null,
        IEnumerable<string>? departedUnits = null, CancellationToken ct = default);
}
