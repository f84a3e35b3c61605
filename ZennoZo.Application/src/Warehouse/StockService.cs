/*
 * Applies stock movements, opens reservations and releases them, each inside a unit-of-work
 * transaction. Every operation loads the locations into a LocationTree and builds a StockLedger
 * seeded only with the records it touches. The ledger changes those records, and then only its
 * changed collections are saved. A movement or reservation id that is already known does not
 * change stock again.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Application.Warehouse;

/// <summary>
/// The single place movements are applied to stock: they are idempotent by movement id, run
/// inside a transaction, and the resulting ledger diff is persisted with its consequences.
/// </summary>
public sealed class StockService
{
    private readonly IStockRepository _stock;
    private readonly ILocationRepository _locations;
    private readonly IUnitOfWork _uow;
    private readonly IClock _clock;

    public StockService(IStockRepository stock, ILocationRepository locations, IUnitOfWork uow, IClock clock)
    {
        _stock = stock;
        _locations = locations;
        _uow = uow;
        _clock = clock;
    }

    /// <summary>Applies movements; already known ids are skipped silently.</summary>
    public Task<int> ApplyAsync(IReadOnlyList<Movement> movements, CancellationToken ct = default) =>
        _uow.InTransactionAsync(async () =>
        {
            // Known ids are looked up in one query. For three movements where one was already
            // applied, fresh holds two, and only those reach the ledger.
            var existing = await _stock.ExistingMovementIdsAsync(movements.Select(m => m.Id), ct);
            var fresh = movements.Where(m => !existing.Contains(m.Id)).ToList();
            // A batch made up entirely of replays returns 0 before any location or stock reads.
            if (fresh.Count == 0) return 0;

            var tree = new LocationTree(await _locations.ListAsync(ct));
            // Both sides of each movement are gathered, and OfType drops a null side, so a
            // movement with only a source or only a destination contributes one key.
            var keys = fresh.SelectMany(m => new[] { m.FromKey, m.ToKey }).OfType<StockKey>();
            // The ledger gets only the placements, reservations and marked units that the fresh
            // movements mention, plus the known ids.
            var ledger = new StockLedger(tree,
                await _stock.FindPlacementsAsync(keys, ct),
                await _stock.FindReservationsAsync(fresh.Select(m => m.ReservationId).OfType<Guid>(), ct),
                existing,
                await _stock.FindMarkedUnitsAsync(fresh.SelectMany(m => m.MarkedCodes ?? Array.Empty<string>()), ct));

            foreach (var movement in fresh) ledger.Apply(movement);

            await _stock.SaveAsync(ledger.ChangedPlacements, ledger.ChangedReservations, ledger.AppliedMovements, ledger.ChangedMarkedUnits, ledger.DepartedMarkedUnits, ct);
            // The count comes from the ledger's applied list rather than fresh.Count.
            return ledger.AppliedMovements.Count;
        }, ct);

    /// <summary>Opens a reservation against free stock; an already known reservation id returns the existing one.</summary>
    public Task<Reservation> ReserveAsync(Guid reservationId, Guid placementId, Guid taskId,
        decimal quantity, CancellationToken ct = default) =>
        _uow.InTransactionAsync(async () =>
        {
            // A known id returns the stored reservation unchanged, even when this call's
            // placement, task or quantity differ.
            var existing = (await _stock.FindReservationsAsync(new[] { reservationId }, ct)).SingleOrDefault();
            if (existing is not null) return existing;

            // All placements are listed and filtered in memory for the requested id.
            var placement = (await _stock.ListPlacementsAsync(ct: ct)).SingleOrDefault(p => p.Id == placementId)
                            ?? throw new DomainException("stock.not_found", "Placement not found.");
            var ledger = new StockLedger(new LocationTree(await _locations.ListAsync(ct)), new[] { placement });
            var reservation = ledger.Reserve(reservationId, placementId, taskId, quantity, _clock.UtcNow);
            // An empty movement list is saved because reserving moves no stock.
            await _stock.SaveAsync(ledger.ChangedPlacements, ledger.ChangedReservations, Array.Empty<Movement>(), ct: ct);
            return reservation;
        }, ct);

    /// <summary>Closes a reservation without moving the stock; releasing an unknown one fails loudly.</summary>
    public Task ReleaseAsync(Guid reservationId, CancellationToken ct = default) =>
        _uow.InTransactionAsync(async () =>
        {
            var reservation = (await _stock.FindReservationsAsync(new[] { reservationId }, ct)).SingleOrDefault()
                              ?? throw new DomainException("reservation.not_found", "Reservation not found.");
            // Single throws if the reservation's placement no longer exists.
            var placement = (await _stock.ListPlacementsAsync(ct: ct)).Single(p => p.Id == reservation.PlacementId);
            var ledger = new StockLedger(new LocationTree(await _locations.ListAsync(ct)), new[] { placement }, new[] { reservation });

            ledger.Release(reservationId, _clock.UtcNow);
            await _stock.SaveAsync(ledger.ChangedPlacements, ledger.ChangedReservations, Array.Empty<Movement>(), ct: ct);
            // The true value only satisfies the generic InTransactionAsync, and callers receive a
            // plain Task.
            return true;
        }, ct);
}
