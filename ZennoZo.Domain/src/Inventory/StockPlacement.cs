using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Inventory;

/// <summary>One placement of a particular product — a row of the source system's <c>r_remains</c>.
/// <para>Mutations carry <c>internal</c> visibility: only the <c>Inventory.Stock</c> aggregate
/// may perform them. A placement can never reach a negative quantity — a domain invariant,
/// not a database constraint.</para></summary>
public sealed class StockPlacement
{
    public StockPlacement(
        Guid id, StockKey key, decimal quantity, decimal reserved, DateTimeOffset updatedAt)
    {
        if (quantity < 0)
            throw new DomainException("stock.negative", "Placement quantity cannot be negative.");
        // This is the same invariant that Remove, Reserve and Unreserve keep: 0 ≤ Reserved ≤
        // Quantity.
        if (reserved < 0 || reserved > quantity)
            throw new DomainException("stock.invalid_reserved", "Reserved quantity must be between 0 and quantity.");
        Id = id;
        Key = key;
        Quantity = quantity;
        Reserved = reserved;
        UpdatedAt = updatedAt;
    }

    public Guid Id { get; }
    public StockKey Key { get; }
    /// <summary>
    /// These properties read through to Key, so they cannot change for the life of a placement.
    /// </summary>
    public Guid ProductId => Key.ProductId;
    public Guid LocationId => Key.LocationId;
    public StockState State => Key.State;
    public string Lot => Key.Lot;
    public DateOnly? ExpiryDate => Key.ExpiryDate;
    public string AggregateId => Key.AggregateId;
    public string MarkedCode => Key.MarkedCode;
    public decimal Quantity { get; private set; }
    public decimal Reserved { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>Free quantity: only an available placement's unreserved part can be taken.</summary>
    public decimal Available => State == StockState.Available ? Quantity - Reserved : 0;

    internal void Add(decimal quantity, DateTimeOffset at)
    {
        Quantity += quantity;
        UpdatedAt = at;
    }

    /// <summary>Removes <paramref name="quantity"/> of goods themselves. When
    /// <paramref name="consumeReservation"/> is true (an assembly/disassembly) the placement's
    /// reservation ledger shrinks too — the claimed goods are physically moving, so the
    /// reservation is consumed in kind rather than kept against stock that is no longer here.
    /// A sale/shipment (<c>consumeReservation=false</c>) cannot touch reserved goods: the
    /// reservation ledger still counts the full amount, so removal beyond the surplus
    /// above Reserved is refused rather than silently corrupting it.</summary>
    internal void Remove(decimal quantity, bool consumeReservation, DateTimeOffset at)
    {
        if (quantity > Quantity)
            throw new DomainException("stock.insufficient",
                $"Only {Quantity} at this placement, {quantity} requested — a placement can never go negative.");
        if (consumeReservation)
        {
            // Reserved never exceeds Quantity, so passing this check keeps both within range. For
            // example, with Quantity 10 and Reserved 4, consuming 3 leaves 7 with 1 reserved.
            if (quantity > Reserved)
                throw new DomainException("reservation.insufficient",
                    $"Only {Reserved} reserved here, {quantity} requested.");
            Reserved -= quantity;
        }
        else if (Quantity - quantity < Reserved)
        {
            throw new DomainException("stock.reserved",
                $"{Reserved} of {Quantity} is reserved; only {Quantity - Reserved} can be moved without its reservation.");
        }
        // The checks above compare against Quantity before this subtraction, so they must run
        // before it.
        Quantity -= quantity;
        UpdatedAt = at;
    }

    internal void Reserve(decimal quantity, DateTimeOffset at)
    {
        // Available is already 0 for other states, but this check gives them their own error code
        // instead of "exceeds available".
        if (State != StockState.Available)
            throw new DomainException("reservation.not_available",
                $"Stock in state {State} cannot be reserved.");
        if (quantity > Available)
            throw new DomainException("reservation.exceeds_available",
                $"Only {Available} available, {quantity} requested.");
        Reserved += quantity;
        UpdatedAt = at;
    }

    internal void Unreserve(decimal quantity, DateTimeOffset at)
    {
        // Releasing more than is reserved clears the reservation to zero instead of failing, so a
        // repeated or oversized release cannot make Reserved negative.
        Reserved = Math.Max(0, Reserved - quantity);
        UpdatedAt = at;
    }
}
