using ZennoZo.Domain.Common;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Domain.Inventory;

/// <summary>
/// The stock ledger: placements, reservations and marked units, changed only
/// by applying movements. Every movement passes the same checks, so history
/// cannot contradict itself.
///
/// Invariants it maintains:
///  - the same movement applies at most once (the idempotency key is its id);
///  - reserved stock is taken only against an active reservation of the same
///    placement that still covers the quantity;
///  - only stock in storage locations can be reserved;
///  - each movement type has a fixed shape of source, destination and state.
///    PICK and RETURN_TO_STORAGE are the movements that take goods from
///    storage to a shipping location and back.
/// </summary>
public sealed partial class StockLedger
{
    private readonly LocationTree _locations;
    private readonly Dictionary<string, StockPlacement> _placements;
    private readonly Dictionary<Guid, Reservation> _reservations;
    private readonly HashSet<Guid> _appliedIds;

    private readonly Dictionary<Guid, StockPlacement> _changed = new();
    private readonly Dictionary<Guid, Reservation> _changedReservations = new();
    private readonly List<Movement> _applied = new();

    // Marked units, keyed by their code identity.
    private readonly Dictionary<string, MarkedUnit> _units;
    private readonly Dictionary<string, MarkedUnit> _changedUnits = new(StringComparer.Ordinal);
    private readonly HashSet<string> _departedUnits = new(StringComparer.Ordinal);

    public StockLedger(
        LocationTree locations,
        IEnumerable<StockPlacement> placements,
        IEnumerable<Reservation>? reservations = null,
        IEnumerable<Guid>? alreadyAppliedMovementIds = null,
        IEnumerable<MarkedUnit>? markedUnits = null)
    {
        // Codes are compared ordinally, so codes that differ only in case are different units.
        _units = (markedUnits ?? Array.Empty<MarkedUnit>()).ToDictionary(u => u.CodeIdentity, StringComparer.Ordinal);
        _locations = locations;
        // Placements are keyed by the canonical form of their stock key, so two keys with the same
        // canonical form share one placement.
        _placements = placements.ToDictionary(p => p.Key.Canonical);
        _reservations = (reservations ?? Array.Empty<Reservation>()).ToDictionary(r => r.Id);
        _appliedIds = new HashSet<Guid>(alreadyAppliedMovementIds ?? Array.Empty<Guid>());
    }

    public IReadOnlyCollection<StockPlacement> Placements => _placements.Values;
    public IReadOnlyCollection<StockPlacement> ChangedPlacements => _changed.Values;
    public IReadOnlyCollection<Reservation> ChangedReservations => _changedReservations.Values;
    public IReadOnlyList<Movement> AppliedMovements => _applied;
    public IReadOnlyCollection<MarkedUnit> ChangedMarkedUnits => _changedUnits.Values;
    public IReadOnlyCollection<string> DepartedMarkedUnits => _departedUnits;

    public MarkedUnit? FindUnit(string codeIdentity) => _units.GetValueOrDefault(codeIdentity);

    public StockPlacement? Find(StockKey key) => _placements.GetValueOrDefault(key.Canonical);

    public IEnumerable<StockPlacement> ForProduct(Guid productId) =>
        _placements.Values.Where(p => p.ProductId == productId && p.Quantity > 0);

    /// <summary>
    /// Applies one movement. Returns false if this movement was already
    /// applied (safe retry). If it throws, the movement is not marked as
    /// applied.
    /// </summary>
    public bool Apply(Movement m)
    {
        // Add doubles as the duplicate check and the claim, so a second call with the same id
        // returns false before touching any stock.
        if (!_appliedIds.Add(m.Id))
            return false;
        try
        {
            // Both checks run before any stock changes, so a movement rejected here leaves
            // placements, reservations and units as they were.
            Validate(m);
            ValidateMarkedUnits(m);
            if (m.FromKey is { } from)
            {
                var src = Find(from) ?? throw new DomainException("stock.not_found", "There is no such stock at the source location.");
                Reservation? reservation = null;
                if (m.ReservationId is { } rid)
                {
                    reservation = _reservations.GetValueOrDefault(rid)
                        ?? throw new DomainException("reservation.not_found", "Reservation not found.");
                    if (reservation.PlacementId != src.Id)
                        throw new DomainException("reservation.wrong_placement", "Reservation belongs to a different placement.");
                    if (reservation.Status != ReservationStatus.Active || reservation.Remaining < m.Quantity)
                        throw new DomainException("reservation.insufficient", $"Only {reservation.Remaining} left on this reservation.");
                }
                // Without a reservation only the unreserved part of the placement can be taken;
                // with one, the reserved portion may be used, and the reservation was checked
                // above to cover the quantity.
                src.Remove(m.Quantity, consumeReservation: reservation != null, m.At);
                _changed[src.Id] = src;
                if (reservation != null)
                {
                    // Consumed after the stock is removed, so a failed removal leaves the
                    // reservation as it was.
                    reservation.Consume(m.Quantity, m.At);
                    _changedReservations[reservation.Id] = reservation;
                }
            }
            if (m.ToKey is { } to)
            {
                var dst = Find(to);
                if (dst == null)
                {
                    // A destination key seen for the first time gets a fresh empty placement,
                    // registered under its canonical key so later Find calls return it.
                    dst = new StockPlacement(Guid.NewGuid(), to, 0, 0, m.At);
                    _placements[to.Canonical] = dst;
                }
                dst.Add(m.Quantity, m.At);
                _changed[dst.Id] = dst;
            }
            // Units move after the quantities, so a unit is only relocated once the stock move
            // itself has succeeded.
            MoveMarkedUnits(m);
            _applied.Add(m);
            return true;
        }
        catch
        {
            // Not applied: a later retry must not be taken for a duplicate.
            _appliedIds.Remove(m.Id);
            // Stock changes made before the failure are not undone here; only the id is freed for
            // a retry.
            throw;
        }
    }

    /// <summary>
    /// Reserves stock of a storage placement for a task. A reservation id
    /// that is already known returns the existing reservation (safe retry).
    /// </summary>
    public Reservation Reserve(Guid reservationId, Guid placementId, Guid taskId, decimal quantity, DateTimeOffset at)
    {
        // A known id returns the stored reservation even if the placement, task or quantity differ
        // from this call.
        if (_reservations.TryGetValue(reservationId, out var existing))
            return existing;
        // Placements are keyed by stock key, not id, so finding one by id scans every placement.
        var placement = _placements.Values.SingleOrDefault(p => p.Id == placementId)
            ?? throw new DomainException("stock.not_found", "Placement not found.");
        if (quantity <= 0)
            throw new DomainException("reservation.invalid_quantity", "Reservation quantity must be positive.");
        if (_locations.PurposeOf(placement.LocationId) != LocationPurpose.Storage)
            throw new DomainException("reservation.not_storage", "Only stock in storage locations can be reserved.");
        // Registered only after the placement accepts the reservation, so a refused reserve leaves
        // no reservation behind.
        placement.Reserve(quantity, at);
        var reservation = new Reservation(reservationId, placementId, taskId, quantity, quantity, ReservationStatus.Active, at);
        _reservations[reservationId] = reservation;
        _changed[placement.Id] = placement;
        _changedReservations[reservationId] = reservation;
        return reservation;
    }

    /// <summary>
    /// The placement is freed by whatever quantity the reservation reports as released.
    /// </summary>
    public void Release(Guid reservationId, DateTimeOffset at)
    {
        var reservation = _reservations.GetValueOrDefault(reservationId)
            ?? throw new DomainException("reservation.not_found", "Reservation not found.");
        // Single throws if the reservation's placement is not loaded in this ledger.
        var placement = _placements.Values.Single(p => p.Id == reservation.PlacementId);
        placement.Unreserve(reservation.Release(at), at);
        _changed[placement.Id] = placement;
        _changedReservations[reservationId] = reservation;
    }

    /// <summary>
    /// Releases part of a reservation and frees that quantity at its
    /// placement.
    /// </summary>
    public void ReleasePart(Guid reservationId, decimal quantity, DateTimeOffset at)
    {
        var reservation = _reservations.GetValueOrDefault(reservationId)
            ?? throw new DomainException("reservation.not_found", "Reservation not found.");
        var placement = _placements.Values.Single(p => p.Id == reservation.PlacementId);
        // The reservation is reduced first, so a quantity it refuses never reaches the placement.
        reservation.ReleasePart(quantity, at);
        placement.Unreserve(quantity, at);
        _changed[placement.Id] = placement;
        _changedReservations[reservationId] = reservation;
    }
}
