using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// One product as one destination asks for it. <see cref="SourceLineRef"/> is
/// the line on the customer's order.
/// </summary>
public sealed class OutboundLine
{
    private readonly List<Allocation> _allocations = new();

    internal OutboundLine(OutboundLineSpec spec, int stopSequence)
    {
        // Line numbers must be positive because the stop finds lines by number when restoring.
        if (spec.LineNo <= 0)
        {
            throw new DomainException("line.invalid_number", "Line numbers start at 1.");
        }
        if (spec.Quantity <= 0)
        {
            throw new DomainException("line.invalid_quantity", "An outbound line must ask for a positive quantity.");
        }
        // Example: 3.0 passes for an individually tracked line, 2.5 is refused.
        if (spec.Tracking == LineTracking.Individual && spec.Quantity != decimal.Truncate(spec.Quantity))
        {
            throw new DomainException("line.fractional_individual", "Individually tracked lines need a whole quantity.");
        }

        Spec = spec;
        StopSequence = stopSequence;
    }

    internal OutboundLineSpec Spec { get; }
    public int LineNo => Spec.LineNo;
    public int StopSequence { get; }
    public Guid ProductId => Spec.ProductId;
    public string ProductName => Spec.ProductName;
    public string? Gtin => Spec.Gtin;
    public string Unit => Spec.Unit;

    /// <summary>
    /// What the picker is owed. Starts as the order, and moves only when the
    /// warehouse will not have that much — and then keeps what it originally
    /// asked for, in <see cref="Spec"/>, so the shortfall is the difference
    /// between those two numbers rather than something remembered.
    /// </summary>
    public decimal OrderedQuantity => PlannedQuantity ?? Spec.Quantity;
    public decimal? PlannedQuantity { get; private set; }
    public decimal? SourceOrderQuantity => Spec.SourceOrderQuantity;

    /// <summary>
    /// Identifies the source order line: the order, then the line reference,
    /// or the product when the order names no line.
    /// </summary>
    public string? OrderLineKey => SourceOrderId is null
        ? null
        : $"{SourceOrderId}|{SourceLineRef ?? $"product:{ProductId:N}"}";
    public LineTracking Tracking => Spec.Tracking;
    public string? SourceLineRef => Spec.SourceLineRef;
    public string? SourceOrderId => Spec.SourceOrderId;
    public string? SourceOrderNumber => Spec.SourceOrderNumber;

    public IReadOnlyList<Allocation> Allocations => _allocations;
    /// <summary>
    /// Uses effective quantity, so released allocations count only what was actually picked.
    /// </summary>
    public decimal AllocatedQuantity => _allocations.Sum(a => a.EffectiveQuantity);

    /// <summary>
    /// Never negative: reserving more than was ordered is not a shortage.
    /// </summary>
    public decimal UnallocatedQuantity => Math.Max(0, OrderedQuantity - AllocatedQuantity);
    public decimal PickedQuantity => _allocations.Sum(a => a.PickedQuantity);
    public IEnumerable<string> PickedCodes => _allocations.SelectMany(a => a.PickedCodes);

    /// <summary>
    /// Units scanned onto the vehicle, less those taken off again.
    /// </summary>
    public decimal LoadedQuantity { get; private set; }

    internal void Add(Allocation allocation) => _allocations.Add(allocation);
    internal void RecordLoad(decimal quantity) => LoadedQuantity += quantity;
    /// <summary>
    /// No floor at zero; the caller keeps unloads within what was loaded.
    /// </summary>
    internal void RecordUnload(decimal quantity) => LoadedQuantity -= quantity;

    /// <summary>
    /// The warehouse cannot cover the whole ask. The picker is owed only what
    /// exists, and nothing else changes: the allocations stay as they are.
    /// </summary>
    internal void Replan(decimal quantity)
    {
        // Zero is allowed, meaning the warehouse has none to give.
        if (quantity < 0)
        {
            throw new DomainException("line.invalid_quantity", "A planned quantity cannot be negative.");
        }
        PlannedQuantity = quantity;
    }

    internal LineState ToState() => new(LineNo, LoadedQuantity,
        _allocations.Select(a => a.ToState()).ToList(), PlannedQuantity);

    internal void Restore(LineState s)
    {
        LoadedQuantity = s.LoadedQuantity;
        PlannedQuantity = s.PlannedQuantity;
        _allocations.AddRange(s.Allocations.Select(Allocation.Restore));
    }
}

/// <summary>
/// One calling point on a vehicle's plan, with its own lines and its own
/// linear lifecycle.
/// </summary>
public sealed class ShipmentStop
{
    private readonly List<OutboundLine> _lines;

    internal StopSpec Spec { get; }
    internal ShipmentStop(StopSpec spec)
    {
        Spec = spec;
        if (spec.Sequence <= 0)
        {
            throw new DomainException("stop.invalid_sequence", "Stop sequence numbers start at 1.");
        }
        // A null destination is checked before its name is read.
        if (spec.Destination is null || string.IsNullOrWhiteSpace(spec.Destination.Name))
        {
            throw new DomainException("stop.destination_required", "Every stop needs a named destination.");
        }
        if (spec.Lines.Count == 0)
        {
            throw new DomainException("stop.no_lines", $"Stop {spec.Sequence} has nothing to deliver.");
        }

        Sequence = spec.Sequence;
        Destination = spec.Destination;
        // A missing document list is stored as empty, so readers never see null.
        Documents = spec.Documents ?? Array.Empty<SourceDocumentRef>();
        // Each line is created with the stop's sequence and validated by its own constructor, so
        // one bad line rejects the whole stop.
        _lines = spec.Lines.Select(l => new OutboundLine(l, spec.Sequence)).ToList();
    }

    public int Sequence { get; }
    public Party Destination { get; }
    public IReadOnlyList<SourceDocumentRef> Documents { get; }
    public IReadOnlyList<OutboundLine> Lines => _lines;
    public OutboundStatus Status { get; private set; }
    public DateTimeOffset? LoadedAt { get; private set; }
    public DateTimeOffset? DeliveredAt { get; private set; }
    public string? CancelReason { get; private set; }

    public bool IsActive => Status != OutboundStatus.Cancelled;
    public decimal PickedQuantity => _lines.Sum(l => l.PickedQuantity);
    public decimal LoadedQuantity => _lines.Sum(l => l.LoadedQuantity);
    /// <summary>
    /// Can go negative if more has been loaded than is currently picked, for example after a
    /// return.
    /// </summary>
    public decimal LeftToLoad => PickedQuantity - LoadedQuantity;

    internal void TransitionTo(OutboundStatus to)
    {
        if (!OutboundStateMachine.CanTransition(Status, to))
        {
            throw new DomainException("stop.invalid_transition",
                $"Stop {Sequence}: {Status} → {to} is not allowed.");
        }
        Status = to;
    }

    /// <summary>
    /// Unlike TransitionTo, asking for the current status is a no-op rather than an error.
    /// </summary>
    internal void AdvanceTo(OutboundStatus to)
    {
        if (Status != to)
        {
            TransitionTo(to);
        }
    }

    internal void MarkLoaded(DateTimeOffset at)
    {
        TransitionTo(OutboundStatus.Loaded);
        LoadedAt = at;
    }
    internal void MarkDelivered(DateTimeOffset at)
    {
        TransitionTo(OutboundStatus.Delivered);
        DeliveredAt = at;
    }
    internal void ReopenLoading()
    {
        TransitionTo(OutboundStatus.Loading);
        // Reopening clears the load time, so LoadedAt is set only while the stop counts as loaded.
        LoadedAt = null;
    }
    internal void Cancel(string reason)
    {
        TransitionTo(OutboundStatus.Cancelled);
        CancelReason = reason;
    }

    internal StopState ToState() => new(Spec, Status, LoadedAt, DeliveredAt, CancelReason,
        _lines.Select(l => l.ToState()).ToList());

    internal static ShipmentStop Restore(StopState s)
    {
        // The constructor validates the saved spec again and rebuilds empty lines; status is then
        // set directly without going through the state machine.
        var stop = new ShipmentStop(s.Spec)
        {
            Status = s.Status,
            LoadedAt = s.LoadedAt,
            DeliveredAt = s.DeliveredAt,
            CancelReason = s.CancelReason
        };
        foreach (var line in s.Lines)
        {
            // Single throws if a saved line number matches no line, or more than one line, in the
            // spec.
            stop._lines.Single(l => l.LineNo == line.LineNo).Restore(line);
        }
        return stop;
    }
}
