/*
 * Represents one put-away line: its spec is checked on creation, then bin placements are added,
 * and the placed quantity, remaining quantity, done state and unplaced marked codes are worked out
 * from them on each read. Only code in the same assembly can create a line, record placements or
 * change its suggested location.
 */
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;

namespace ZennoZo.Domain.PutAway;

public sealed class PutAwayLine
{
    private readonly List<PutAwayPlacement> _placements;

    internal PutAwayLine(PutAwayLineSpec spec, IEnumerable<PutAwayPlacement>? placements = null)
    {
        if (spec.Quantity <= 0m)
        {
            throw new DomainException("putaway.invalid_quantity", "Put-away quantity must be positive.");
        }

        // A marked line needs one code per unit, so a quantity of 3 needs exactly 3 codes; a
        // fractional quantity such as 2.5 can never match.
        if (spec.MarkedCodes is { } marked && marked.Count != spec.Quantity)
        {
            throw new DomainException(
                "putaway.marked_count_mismatch",
                "A marked line must list exactly one code per unit.");
        }

        Spec = spec;
        // Copying into a new list keeps later changes to the caller's sequence out of this line.
        _placements = placements?.ToList() ?? new List<PutAwayPlacement>();
    }

    public PutAwayLineSpec Spec { get; private set; }
    public int LineNo => Spec.LineNo;
    public Guid ProductId => Spec.ProductId;
    public decimal Quantity => Spec.Quantity;
    public StockState State => Spec.State;
    public Guid? SuggestedLocationId => Spec.SuggestedLocationId;

    /// <summary>Where this line's units have been put away so far.</summary>
    public IReadOnlyList<PutAwayPlacement> Placements => _placements;

    public decimal PlacedQuantity => _placements.Sum(p => p.Quantity);
    /// <summary>
    /// Goes negative when placements exceed Quantity; for example, 5 units with 6 placed gives -1,
    /// which IsDone counts as done.
    /// </summary>
    public decimal RemainingQuantity => Quantity - PlacedQuantity;

    /// <summary>True once every unit of the line has a bin.</summary>
    public bool IsDone => RemainingQuantity <= 0m;

    public bool IsTracked => Spec.MarkedCodes is not null;

    /// <summary>
    /// Marked codes not yet assigned to a bin (tracked lines only).
    /// </summary>
    public IReadOnlyList<string> RemainingCodes
        => Spec.MarkedCodes is null
            ? new List<string>()
            : Spec.MarkedCodes
                .Except(_placements.SelectMany(p => p.MarkedCodes ?? Array.Empty<string>()), StringComparer.Ordinal)
                .ToList();

    /// <summary>
    /// Adds the placement without checking its quantity or codes against the spec.
    /// </summary>
    internal void Record(PutAwayPlacement placement) => _placements.Add(placement);

    /// <summary>
    /// Copies the record with only the suggestion changed; placements are kept.
    /// </summary>
    internal void Resuggest(Guid? locationId) =>
        Spec = Spec with { SuggestedLocationId = locationId };
}
