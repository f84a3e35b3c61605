namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Legal moves for one destination's share of a load.
/// </summary>
public static class OutboundStateMachine
{
    /// <summary>
    /// Every status needs an entry here; a missing one makes CanTransition, NextStates and
    /// IsTerminal throw.
    /// </summary>
    private static readonly Dictionary<OutboundStatus, OutboundStatus[]> Allowed = new()
    {
        [OutboundStatus.Planned] = new[] { OutboundStatus.Allocated, OutboundStatus.Cancelled },
        [OutboundStatus.Allocated] = new[] { OutboundStatus.Picking, OutboundStatus.Cancelled },
        [OutboundStatus.Picking] = new[] { OutboundStatus.Picked, OutboundStatus.Cancelled },
        [OutboundStatus.Picked] = new[] { OutboundStatus.Loading, OutboundStatus.Loaded, OutboundStatus.Cancelled },
        // Partial loading: more boxes may be scanned on after the first batch
        // is on the vehicle.
        [OutboundStatus.Loading] = new[] { OutboundStatus.Loaded, OutboundStatus.Cancelled },
        // Topping up an already loaded vehicle puts the state back to Loading;
        // nothing has left the building, so it is not a shipment yet.
        [OutboundStatus.Loaded] = new[] { OutboundStatus.Shipped, OutboundStatus.Loading, OutboundStatus.Cancelled },
        [OutboundStatus.Shipped] = new[] { OutboundStatus.Delivered },
        [OutboundStatus.Delivered] = Array.Empty<OutboundStatus>(),
        [OutboundStatus.Cancelled] = Array.Empty<OutboundStatus>()
    };

    public static bool CanTransition(OutboundStatus from, OutboundStatus to) =>
        Allowed[from].Contains(to);

    public static IReadOnlyList<OutboundStatus> NextStates(OutboundStatus from) => Allowed[from];

    public static bool IsTerminal(OutboundStatus status) => Allowed[status].Length == 0;

    /// <summary>
    /// Stock can be allocated only until picking is finished.
    /// </summary>
    public static bool AcceptsAllocation(OutboundStatus status) =>
        status is OutboundStatus.Planned or OutboundStatus.Allocated or OutboundStatus.Picking;

    /// <summary>
    /// Higher is further along the dock; a cancelled stop ranks below all others.
    /// </summary>
    public static int Rank(OutboundStatus status) => status == OutboundStatus.Cancelled ? -1 : (int)status;
}
