using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Inventory;

/// <summary>
/// A soft hold on stock for an outgoing task. The balance is unchanged; the reservation is a second
/// balance, `Reserved`, which is what stops two tasks from taking the same five boxes.
/// </summary>
public sealed class Reservation
{
    /// <summary>
    /// Remaining and status are taken as given and not checked against Quantity, so a stored
    /// reservation can be rebuilt in any state it was saved in.
    /// </summary>
    public Reservation(Guid id, Guid placementId, Guid taskId, decimal quantity, decimal remaining,
        ReservationStatus status, DateTimeOffset createdAt, DateTimeOffset? closedAt = null)
    {
        if (quantity <= 0) throw new DomainException("reservation.invalid_quantity", "Reservation quantity must be positive.");
        Id = id; PlacementId = placementId; TaskId = taskId; Quantity = quantity;
        Remaining = remaining; Status = status; CreatedAt = createdAt; ClosedAt = closedAt;
    }

    public Guid Id { get; }
    public Guid PlacementId { get; }
    public Guid TaskId { get; }
    public decimal Quantity { get; }
    public decimal Remaining { get; private set; }
    public ReservationStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset? ClosedAt { get; private set; }

    /// <summary>Stock left the warehouse against this reservation.</summary>
    internal void Consume(decimal quantity, DateTimeOffset at)
    {
        if (Status != ReservationStatus.Active) throw new DomainException("reservation.not_active", $"Reservation is {Status}.");
        // Unlike ReleasePart, zero or negative quantities pass here; a negative one would raise
        // Remaining above its current value.
        if (quantity > Remaining) throw new DomainException("reservation.insufficient", $"Only {Remaining} left on this reservation.");
        Remaining -= quantity;
        // Only an exact zero closes the reservation; with Quantity 5, consuming 2 then 3 leaves 0
        // and marks it Consumed.
        if (Remaining == 0) { Status = ReservationStatus.Consumed; ClosedAt = at; }
    }

    /// <summary>
    /// Part of the reservation is handed back; the reservation stays alive until nothing is left.
    /// </summary>
    internal void ReleasePart(decimal quantity, DateTimeOffset at)
    {
        if (Status != ReservationStatus.Active) throw new DomainException("reservation.not_active", $"Reservation is {Status}.");
        if (quantity <= 0 || quantity > Remaining) throw new DomainException("reservation.insufficient", $"Only {Remaining} left on this reservation.");
        Remaining -= quantity;
        // A reservation emptied by partial releases ends as Released, not Consumed, even if some
        // of it was consumed earlier.
        if (Remaining == 0) { Status = ReservationStatus.Released; ClosedAt = at; }
    }

    /// <summary>Task cancelled or closed; stock stays where it is. Returns what was still held.</summary>
    internal decimal Release(DateTimeOffset at)
    {
        if (Status != ReservationStatus.Active) throw new DomainException("reservation.not_active", $"Reservation is {Status}.");
        // The amount still held is read before it is cleared, so the caller gets back what to
        // return to free stock, for example 3 of an original 5 after 2 were consumed.
        var held = Remaining;
        Remaining = 0;
        Status = ReservationStatus.Released;
        ClosedAt = at;
        return held;
    }
}
