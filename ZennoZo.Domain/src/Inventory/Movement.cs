using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Inventory;

/// <summary>
/// One immutable fact: stock moved, or the count moved within a location.
///
/// Quantities are always positive. The direction is carried by the Type and by which side is filled
/// in: a receiving has only the destination, a shipment only the source.
///
/// A movement carries the full stock key on both sides. It is not enough to say "5 units moved
/// between locations", because the balance at each end is per product, lot and state.
/// </summary>
public sealed class Movement
{
    /// <summary>
    /// Every check runs before any field is set, so a rejected movement never exists half-built.
    /// </summary>
    public Movement(
        Guid id, MovementType type, Guid productId, decimal quantity,
        Guid? fromLocationId, StockState? fromState,
        Guid? toLocationId, StockState? toState,
        DateTimeOffset at, string actor,
        string? lot = null, DateOnly? expiryDate = null, string? aggregateId = null, string? markedCode = null,
        Guid? taskId = null, Guid? putAwayTaskId = null, Guid? reservationId = null,
        Guid? suggestedLocationId = null, Guid? deviceId = null, string? reason = null,
        IReadOnlyList<string>? markedCodes = null,
        string? vehicleId = null, string? destination = null,
        DateOnly? productionDate = null)
    {
        if (quantity <= 0) throw new DomainException("movement.invalid_quantity", "Movement quantity must be positive.");
        if (fromLocationId is null && toLocationId is null)
            throw new DomainException("movement.no_locations", "A movement needs a source, a destination or both.");
        // A side is either fully named or fully empty: a location without a state, or a state
        // without a location, has no stock key to post against.
        if ((fromLocationId is not null) != (fromState is not null) || (toLocationId is not null) != (toState is not null))
            throw new DomainException("movement.state_required", "Each side of a movement needs both a location and a state.");
        if (string.IsNullOrWhiteSpace(actor)) throw new DomainException("movement.actor_required", "Who made the movement must be recorded.");

        // Quantity is decimal, so a fractional quantity with marked codes can never match a whole
        // count and is always rejected here.
        if (markedCodes is not null)
        {
            // A movement of N marked units names exactly N distinct codes.
            if (markedCodes.Count != quantity) throw new DomainException("movement.marked_count_mismatch",
                $"A movement of {quantity} marked units must name exactly {quantity} codes (got {markedCodes.Count}).");
            // Codes are compared ordinally, so codes differing only in letter case count as
            // different units.
            if (markedCodes.Distinct(StringComparer.Ordinal).Count() != markedCodes.Count)
                throw new DomainException("movement.marked_duplicate", "The same marked unit appears twice in one movement.");
        }

        Id = id; Type = type; ProductId = productId; Quantity = quantity; FromLocationId = fromLocationId; FromState = fromState;
        ToLocationId = toLocationId; ToState = toState; At = at; Actor = actor; Lot = lot; ExpiryDate = expiryDate;
        AggregateId = aggregateId;
        MarkedCode = markedCode; TaskId = taskId; PutAwayTaskId = putAwayTaskId; ReservationId = reservationId;
        SuggestedLocationId = suggestedLocationId; DeviceId = deviceId; Reason = reason; MarkedCodes = markedCodes;
        // Blank or whitespace-only values become null and others are trimmed, so " " and null read
        // the same afterwards.
        VehicleId = string.IsNullOrWhiteSpace(vehicleId) ? null : vehicleId.Trim();
        Destination = string.IsNullOrWhiteSpace(destination) ? null : destination.Trim();
        ProductionDate = productionDate;
    }

    public Guid Id { get; }
    public MovementType Type { get; }
    public Guid ProductId { get; }
    public decimal Quantity { get; }
    public Guid? FromLocationId { get; }
    public StockState? FromState { get; }
    public Guid? ToLocationId { get; }
    public StockState? ToState { get; }
    public DateTimeOffset At { get; }
    public string Actor { get; }

    /// <summary>
    /// Lot, best-before date and AggregateId are stock-key fields: they say WHICH stock
    /// the movement touched. They must be carried here or replaying the log cannot find
    /// the key again.
    /// </summary>
    public string? Lot { get; }
    public DateOnly? ExpiryDate { get; }
    public string? AggregateId { get; }

    /// <summary>
    /// The marked code that is part of the stock key on both sides of this movement.
    /// </summary>
    public string? MarkedCode { get; }

    // Task/device context of the operation that produced this movement.
    // Allows to link a journal entry to a specific task.
    public Guid? TaskId { get; }
    public Guid? PutAwayTaskId { get; }
    public Guid? ReservationId { get; }
    public Guid? SuggestedLocationId { get; }
    public Guid? DeviceId { get; }

    public string? Reason { get; }

    /// <summary>
    /// Which marked units this movement covered. Their number is the movement's Quantity.
    /// Null for movements without marking.
    /// </summary>
    public IReadOnlyList<string>? MarkedCodes { get; }

    // Who carried the stock and for where. Null on a movement the device did not tell this.
    public string? VehicleId { get; }
    public string? Destination { get; }

    /// <summary>
    /// The stock's production date. Null when it was not given.
    /// </summary>
    public DateOnly? ProductionDate { get; }

    /// <summary>
    /// Whether the operator went to the cell the system suggested. True when there was no suggestion.
    /// </summary>
    public bool FollowedSuggestion => SuggestedLocationId is null || SuggestedLocationId == ToLocationId;

    /// <summary>
    /// The null-forgiving state access relies on the constructor check that a filled location
    /// always has a state.
    /// </summary>
    public StockKey? FromKey => FromLocationId is { } l
        ? new StockKey(ProductId, l, FromState!.Value, Lot, ExpiryDate, AggregateId, MarkedCode) : null;

    /// <summary>
    /// Both keys reuse the same Lot, ExpiryDate, AggregateId and MarkedCode, so a movement cannot
    /// change these fields between its two sides; only location and state differ.
    /// </summary>
    public StockKey? ToKey => ToLocationId is { } l
        ? new StockKey(ProductId, l, ToState!.Value, Lot, ExpiryDate, AggregateId, MarkedCode) : null;
}
