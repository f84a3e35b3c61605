using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// A promise from a line to a concrete reservation. It knows how much it has
/// put in a vehicle and which codes, and whether the warehouse has already
/// given up waiting.
/// </summary>
public sealed class Allocation
{
    private readonly List<string> _pickedCodes = new();
    private readonly List<string> _returnedCodes = new();
    /// <summary>
    /// Moved codes are kept as a set, so recording the same code twice leaves one entry; picked and
    /// returned codes are lists and keep duplicates.
    /// </summary>
    private readonly HashSet<string> _movedCodes = new(StringComparer.Ordinal);
    private readonly HashSet<string>? _codes;

    internal Allocation(Guid reservationId, int lineNo, Guid placementId, Guid locationId,
        string? lot, DateOnly? expiryDate, string? aggregateId, decimal quantity,
        IReadOnlyList<string>? codes, DateTimeOffset at)
    {
        ReservationId = reservationId;
        LineNo = lineNo;
        PlacementId = placementId;
        LocationId = locationId;
        Lot = lot;
        ExpiryDate = expiryDate;
        AggregateId = aggregateId;
        Quantity = quantity;
        Codes = codes;
        // Ordinal comparison, so codes differing only in case count as different boxes. A null
        // list means the allocation is not bound to codes.
        _codes = codes is null ? null : new HashSet<string>(codes, StringComparer.Ordinal);
        CreatedAt = at;
    }

    public Guid ReservationId { get; }
    public int LineNo { get; }
    public Guid PlacementId { get; }
    public Guid LocationId { get; }
    public string? Lot { get; }
    public DateOnly? ExpiryDate { get; }
    public string? AggregateId { get; }
    public decimal Quantity { get; }
    public IReadOnlyList<string>? Codes { get; }
    public DateTimeOffset CreatedAt { get; }

    public decimal ConsumedQuantity { get; private set; }

    /// <summary>
    /// Scanned onto the vehicle and still there: what was consumed, less what
    /// was returned.
    /// </summary>
    public decimal PickedQuantity => ConsumedQuantity - ReturnedQuantity;
    public IReadOnlyList<string> PickedCodes
    {
        get
        {
            if (_returnedCodes.Count == 0)
            {
                return _pickedCodes;
            }

            // Removes one occurrence per returned code, so a code picked twice and returned once
            // still appears once.
            var remaining = _pickedCodes.ToList();
            foreach (var code in _returnedCodes)
            {
                remaining.Remove(code);
            }

            return remaining;
        }
    }

    /// <summary>
    /// Put back on the shelf by whoever is loading. A returned code is no
    /// longer promised, so it may be taken again.
    /// </summary>
    public decimal ReturnedQuantity { get; private set; }
    public IReadOnlyList<string> ReturnedCodes => _returnedCodes;

    /// <summary>
    /// Changed shelf instead of being loaded at all.
    /// </summary>
    public decimal MovedQuantity { get; private set; }
    public IReadOnlyCollection<string> MovedCodes => _movedCodes;

    /// <summary>
    /// Given up on by the warehouse. The loaded quantity stays, so the system
    /// never claims a pallet contains something it does not.
    /// </summary>
    public bool IsReleased { get; private set; }
    public decimal ShortQuantity { get; private set; }

    /// <summary>
    /// What the warehouse still owes. A moved box no longer counts towards it.
    /// </summary>
    public decimal RemainingQuantity =>
        IsReleased ? 0 : Quantity - ConsumedQuantity - MovedQuantity;

    /// <summary>What this promise is worth in the plan: taken out, or still to come.</summary>
    public decimal EffectiveQuantity => PickedQuantity + RemainingQuantity;

    public bool IsCodeBound => _codes is not null;

    /// <summary>
    /// Every code in the list is spoken for by this allocation. A box changed
    /// out and a box given back are free again.
    /// </summary>
    public bool Promises(string code) =>
        _codes?.Contains(code) == true && !_movedCodes.Contains(code) && !_returnedCodes.Contains(code);

    /// <summary>
    /// Still to be scanned, without copying the picked list.
    /// </summary>
    public IEnumerable<string> UnpickedCodes
    {
        get
        {
            if (IsReleased)
            {
                return Array.Empty<string>();
            }

            // Returned codes are not excluded here, because a returned code is still in the picked
            // list; a released allocation lists nothing.
            return (Codes ?? Array.Empty<string>())
                .Where(c => !_movedCodes.Contains(c) && !_pickedCodes.Contains(c));
        }
    }

    /// <summary>
    /// No check against Quantity or the code list; the caller decides what may be picked.
    /// </summary>
    internal void RecordPick(decimal quantity, IReadOnlyList<string>? codes)
    {
        ConsumedQuantity += quantity;
        if (codes is not null)
        {
            _pickedCodes.AddRange(codes);
        }
    }

    internal void RecordReturn(decimal quantity, IReadOnlyList<string> codes)
    {
        ReturnedQuantity += quantity;
        _returnedCodes.AddRange(codes);
    }

    internal void RecordMove(decimal quantity, IReadOnlyList<string> codes)
    {
        MovedQuantity += quantity;
        _movedCodes.UnionWith(codes);
    }

    internal void MarkReleased(decimal shortQuantity)
    {
        IsReleased = true;
        // Adds to any earlier shortfall rather than replacing it.
        ShortQuantity += shortQuantity;
    }

    internal static Allocation Restore(AllocationState s)
    {
        var allocation = new Allocation(s.ReservationId, s.LineNo, s.PlacementId, s.LocationId,
            s.Lot, s.ExpiryDate, s.AggregateId, s.Quantity, s.Codes, s.CreatedAt)
        {
            ConsumedQuantity = s.PickedQuantity
        };
        allocation._pickedCodes.AddRange(s.PickedCodes);
        allocation.IsReleased = s.IsReleased;
        allocation.ShortQuantity = s.ShortQuantity;
        allocation.ReturnedQuantity = s.ReturnedQuantity;
        // Older saved states may lack returned or moved codes; null is read as none.
        allocation._returnedCodes.AddRange(s.ReturnedCodes ?? Array.Empty<string>());
        allocation.MovedQuantity = s.MovedQuantity;
        allocation._movedCodes.UnionWith(s.MovedCodes ?? Array.Empty<string>());
        return allocation;
    }

    internal AllocationState ToState() => new(ReservationId, LineNo, PlacementId, LocationId,
        Lot, ExpiryDate, AggregateId, Quantity, Codes, CreatedAt, ConsumedQuantity,
        _pickedCodes.ToList(), IsReleased, ShortQuantity, ReturnedQuantity, _returnedCodes.ToList(),
        MovedQuantity, _movedCodes.ToList());
}
