using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// The outbound order — the mirror of the receipt.
///
/// A shipment is a <b>trip</b>: one vehicle, driven from the warehouse to several
/// places, dropping goods at <see cref="ShipmentStop">each of them</see>. Its lines are
/// filled from stock by <b>allocation</b> (<see cref="Allocate"/>, backed by a reservation in
/// the ledger): allocation reserves, and only <b>picking</b> (<see cref="Pick"/>) moves the
/// goods off the shelf.
///
/// Events, in order:
///  • <see cref="Create">Create</see> — plan: vehicle, stops, lines.
///  • <see cref="Allocate">Allocate</see> — claim a placement against a line.
///  • <see cref="ConfirmAllocation">ConfirmAllocation</see> — confirm what is planned.
///  • <see cref="Pick">Pick</see> — items of a stop leave the bins. Codes, or a quantity.
///  • <see cref="FinishPicking">FinishPicking(sequence)</see> — the warehouse is done with one
///    stop; what was not picked becomes a <see cref="DiscrepancyType.Shortage"/>.
///  • <see cref="Load">Load</see> — a stop's goods go on the vehicle.
///  • <see cref="LoadingOrder"/> — the back-to-front order, from the stop sequences.
///  • <see cref="ConfirmStopLoaded">ConfirmStopLoaded(sequence)</see> — a stop's portion all on.
///  • <see cref="Dispatch">Dispatch</see> — the vehicle leaves.
///  • <see cref="MarkStopDelivered">MarkStopDelivered(sequence)</see> — a stop is delivered.
///
/// Once a shipment is being cancelled (<see cref="IsCancelling"/>), its goods only go back.
/// </summary>
public sealed class Shipment
{
    private readonly List<ShipmentStop> _stops;
    private ShipmentFacts? _facts;

    private readonly List<Discrepancy> _discrepancies = new();
    private readonly List<PickRecord> _pickList = new();
    private readonly List<LoadRecord> _loadList = new();
    private readonly Dictionary<Guid, PickRecord> _picks = new();
    private readonly Dictionary<Guid, LoadRecord> _loads = new();

    // To answer "is this unit already picked / loaded?" without walking every record.
    private readonly Dictionary<string, PickRecord> _pickedCodes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _loadedCodes = new(StringComparer.Ordinal);
    /// <summary>Picked units already loaded, per <see cref="PickRecord.EventId">pick</see>.</summary>
    private readonly Dictionary<Guid, decimal> _loadedFromPick = new();

    private readonly List<UnloadRecord> _unloadList = new();
    private readonly List<ReturnRecord> _returnList = new();
    private readonly Dictionary<Guid, UnloadRecord> _unloads = new();
    private readonly Dictionary<Guid, ReturnRecord> _returns = new();

    /// <summary>Units taken back to storage, per pick.</summary>
    private readonly Dictionary<Guid, decimal> _returnedFromPick = new();

    private readonly List<Guid> _journal = new();

    private Shipment(Guid id, string number, RouteInfo route, IReadOnlyList<SourceDocumentRef> documents,
        Party? consignor, Guid? warehouseLocationId, Guid? stagingLocationId,
        ShortShipmentPolicy policy, List<ShipmentStop> stops, DateTimeOffset createdAt)
    {
        Id = id;
        Number = number;
        Route = route;
        Documents = documents;
        Consignor = consignor;
        WarehouseLocationId = warehouseLocationId;
        StagingLocationId = stagingLocationId;
        Policy = policy;
        _stops = stops;
        CreatedAt = createdAt;
    }

    public Guid Id { get; }
    public string Number { get; }
    public RouteInfo Route { get; }
    public IReadOnlyList<SourceDocumentRef> Documents { get; }
    public Party? Consignor { get; }
    public Guid? WarehouseLocationId { get; }
    public Guid? StagingLocationId { get; }
    public ShortShipmentPolicy Policy { get; }
    public int Version { get; private set; }
    public OutboundStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset? AllocatedAt { get; private set; }

    /// <summary>The warehouse finished picking.</summary>
    public DateTimeOffset? PickedAt { get; private set; }

    /// <summary>Every unit is on the vehicle.</summary>
    public DateTimeOffset? LoadedAt { get; private set; }

    /// <summary>The vehicle left the dock.</summary>
    public DateTimeOffset? DispatchedAt { get; private set; }
    public string? DispatchedBy { get; private set; }

    /// <summary>Every stop is delivered.</summary>
    public DateTimeOffset? DeliveredAt { get; private set; }

    public string? CancelReason { get; private set; }

    /// <summary>
    /// The cancellation was asked for: nothing may leave, and once nothing is held any more
    /// the shipment is <see cref="OutboundStatus.Cancelled">Cancelled</see>. Not a status:
    /// while it is set, the only events left are the ones that take goods back
    /// (<see cref="Unload"/>, <see cref="ReturnToStorage"/>).
    /// </summary>
    public DateTimeOffset? CancelRequestedAt { get; private set; }
    public string? CancelRequestedBy { get; private set; }
    public bool IsCancelling => CancelRequestedAt is not null && Status != OutboundStatus.Cancelled;

    /// <summary>Stops by sequence — 1 is the first to deliver (<see cref="ShipmentStop.Sequence"/>).</summary>
    public IReadOnlyList<ShipmentStop> Stops => _stops;
    public IReadOnlyList<Discrepancy> Discrepancies => _discrepancies;
    public IReadOnlyList<PickRecord> Picks => _pickList;
    public IReadOnlyList<LoadRecord> Loads => _loadList;
    public IReadOnlyList<UnloadRecord> Unloads => _unloadList;
    public IReadOnlyList<ReturnRecord> Returns => _returnList;

    /// <summary>Every line, of every stop.</summary>
    public IEnumerable<OutboundLine> Lines => _stops.SelectMany(s => s.Lines);

    public bool HasBlockingDiscrepancies => _discrepancies.Any(d => d.BlocksConfirmation);

    /// <summary>The distinct source-order ids of the lines.</summary>
    public IReadOnlyList<string> SourceOrderIds => Lines.Select(l => l.SourceOrderId).OfType<string>().Distinct().ToList();

    // ------------------------------------------------------------- situation now
    //
    // Every derived number below is recomputed from the journal, never stored.

    /// <summary>What of this pick is still in staging: neither returned nor loaded.</summary>
    public decimal LeftInStaging(PickRecord pick) =>
        pick.Quantity
        - _returnedFromPick.GetValueOrDefault(pick.EventId)
        - _loadedFromPick.GetValueOrDefault(pick.EventId);

    /// <summary>Of this pick, what is on the vehicle right now.</summary>
    public decimal OnVehicle(PickRecord pick) => _loadedFromPick.GetValueOrDefault(pick.EventId);

    /// <summary>The codes of this pick that are still held — in staging or on the vehicle.</summary>
    private List<string> HeldCodes(PickRecord pick) =>
        pick.Codes.Where(c => _pickedCodes.TryGetValue(c, out var p) && p.EventId == pick.EventId).ToList();

    /// <summary>Picked units of the active stops.</summary>
    public decimal HeldQuantity => _stops.Where(s => s.IsActive).Sum(s => s.PickedQuantity);

    /// <summary>
    /// Everything of this shipment that is being held right now, per place — in staging
    /// or on the vehicle — with the codes held there, ordered by stop, line and place.
    /// </summary>
    public IReadOnlyList<HeldGoods> Held =>
        _pickList
            .SelectMany(p =>
            {
                // A pick half-loaded holds its codes in both places.
                var codes = HeldCodes(p);
                return new (PickRecord p, bool vehicle, decimal qty, List<string> codes)[]
                {
                    (p, false, LeftInStaging(p), codes.Where(c => !_loadedCodes.Contains(c)).ToList()),
                    (p, true, OnVehicle(p), codes.Where(_loadedCodes.Contains).ToList())
                };
            })
            .Where(x => x.qty > 0m)
            .GroupBy(x => (x.p.StopSequence, x.p.LineNo, x.p.StagingLocationId, x.p.Lot, x.p.ExpiryDate, x.vehicle,
                x.p.LocationId))
            .OrderBy(h => h.Key.StopSequence).ThenBy(h => h.Key.LineNo).ThenBy(h => h.Key.vehicle)
            .Select(g => new HeldGoods(g.Key.StopSequence, g.Key.LineNo, g.First().p.ProductId,
                g.Key.StagingLocationId, g.Key.Lot, g.Key.ExpiryDate, g.Key.vehicle,
                g.Sum(x => x.qty), [.. g.SelectMany(x => x.codes)], g.Key.LocationId))
            .ToList();

    /// <summary>Shortages still awaiting a decision.</summary>
    public IReadOnlyList<Discrepancy> OpenShortages =>
        _discrepancies.Where(d => d.IsOpen && d.Type == DiscrepancyType.Shortage).ToList();

    /// <summary>
    /// Which of this shipment's unit codes are spoken for right now, by what, and where.
    /// Picked codes are tagged by their pick; codes an allocation names but nobody picked
    /// are tagged by the allocation; codes picked and sent back are released. Once the
    /// shipment has been dispatched, it holds nothing.
    /// </summary>
    public IReadOnlyList<CodeReservation> CodeReservations
    {
        get
        {
            var shipped = Status is OutboundStatus.Shipped or OutboundStatus.Delivered;
            var result = new Dictionary<string, CodeReservation>(StringComparer.Ordinal);
            void Add(CodeReservation c)
            {
                // An existing entry is replaced only when it is inactive and the new one is
                // active. The first active entry for a code wins, and an active entry always beats
                // a released one.
                if (!result.TryGetValue(c.Code, out var existing) || !existing.IsActive && c.IsActive) result[c.Code] = c;
            }
            foreach (var line in Lines)
            {
                // The reservation is reported under the stop of the line, so a code moves with its
                // line.
                var stop = Stop(line.StopSequence);                                  // the badge belongs to the stop
                foreach (var alloc in line.Allocations)
                {
                    foreach (var code in alloc.PickedCodes)                           // the unit is picked
                    {
                        // Picked codes are set directly without Add. A picked unit always
                        // overrides any allocated or released entry for the same code.
                        var status = shipped ? CodeReservationStatus.Shipped
                            : _loadedCodes.Contains(code) ? CodeReservationStatus.Loaded
                            : CodeReservationStatus.Picked;
                        result[code] = new CodeReservation(code, stop.Sequence, line.LineNo, alloc.ReservationId, status);
                    }

                    // Codes a pick has taken are skipped here. A unit can then appear only as
                    // Picked, Loaded or Shipped once it leaves the bin.
                    foreach (var code in alloc.Codes ?? [])                           // an allocated unit in its pool
                        if (!_pickedCodes.ContainsKey(code))
                        {
                            // A promised code counts as Allocated only while its allocation is
                            // live, still promises the code, and its stop and the shipment are
                            // active and not yet shipped.
                            var status = alloc.IsReleased || !alloc.Promises(code) || alloc.PickedCodes.Contains(code)
                                               || !stop.IsActive || Status == OutboundStatus.Cancelled || shipped
                                ? CodeReservationStatus.Released : CodeReservationStatus.Allocated;
                            Add(new CodeReservation(code, stop.Sequence, line.LineNo, alloc.ReservationId, status));
                        }

                    // A returned code that was picked again is tracked by the newer pick, so only
                    // codes not picked at the moment are released here.
                    foreach (var code in alloc.ReturnedCodes)                         // picked, sent back
                        if (!_pickedCodes.ContainsKey(code))
                            Add(new CodeReservation(code, stop.Sequence, line.LineNo, alloc.ReservationId,
                                CodeReservationStatus.Released));
                }
            }
            return result.Values.ToList();
        }
    }

    /// <summary>
    /// Which stop a unit code is with right now: the stop of its pick; the stop an
    /// allocation promised it to, while that allocation is not released; otherwise null.
    /// </summary>
    public int? StopOfCode(string code)
    {
        // Codes are normalised before any lookup. Every map is keyed by the identity form.
        code = OutboundCodes.Identity(code);
        if (_pickedCodes.TryGetValue(code, out var p)) return p.StopSequence;
        var promise = FindPromised(code);
        // A code whose only promise has been released belongs to no stop and can be allocated
        // again.
        return promise is { Allocation.IsReleased: false } ? promise.Value.Line.StopSequence : null;
    }

    /// <summary>
    /// The back-to-front order the vehicle is loaded in — furthest stop first, so the
    /// goods for the first delivery end up in front and are taken off first.
    /// </summary>
    public IReadOnlyList<int> LoadingOrder =>
        _stops.Where(s => s.IsActive).OrderByDescending(s => s.Sequence).Select(s => s.Sequence).ToList();

    /// <summary>Plan lines that still want more stock.</summary>
    public IReadOnlyList<OutboundLine> UnderAllocatedLines =>
        _stops.Where(s => s.IsActive).SelectMany(s => s.Lines).Where(l => l.UnallocatedQuantity > 0m).ToList();

    public ShipmentStop Stop(int sequence) =>
        _stops.SingleOrDefault(s => s.Sequence == sequence)
        ?? throw new DomainException("stop.not_found", $"Shipment {Number} has no stop {sequence}.");

    public OutboundLine Line(int lineNo) =>
        Lines.SingleOrDefault(l => l.LineNo == lineNo)
        ?? throw new DomainException("line.not_found", $"Shipment {Number} has no line {lineNo}.");

    // ------------------------------------------------------------------ creation

    /// The route: where the vehicle goes first, next, and last.
    public static Shipment Create(Guid id, string number, RouteInfo route, IReadOnlyList<StopSpec> stops,
        DateTimeOffset createdAt,
        IReadOnlyList<SourceDocumentRef>? documents = null, Party? consignor = null,
        Guid? warehouseLocationId = null, Guid? stagingLocationId = null,
        ShortShipmentPolicy policy = ShortShipmentPolicy.RequireResolution)
    {
        if (string.IsNullOrWhiteSpace(number))
            throw new DomainException("shipment.number_required", "A shipment needs a number.");

        // The person at the dock reads this back; a half-filled vehicle is no vehicle.
        if (route?.Vehicle is null || string.IsNullOrWhiteSpace(route.Vehicle.Id) || string.IsNullOrWhiteSpace(route.Vehicle.Plate))
            throw new DomainException("shipment.vehicle_required", "A shipment needs a vehicle with an id and a plate.");

        if (stops.Count == 0)
            throw new DomainException("shipment.no_stops", "A shipment needs at least one stop.");

        if (stops.Select(s => s.Sequence).Distinct().Count() != stops.Count)
            throw new DomainException("shipment.duplicate_stop", "Stop sequence numbers must be unique.");

        // Stops are kept sorted by sequence, so Stops and any reading of it follow the delivery
        // order.
        var made = stops.OrderBy(s => s.Sequence).Select(s => new ShipmentStop(s)).ToList();

        // A line number names a sticker and a picking list, so it must be unique across
        // all stops of the shipment.
        var lineNos = made.SelectMany(s => s.Lines).Select(l => l.LineNo).ToList();
        // Line numbers are checked across all stops, because Line(lineNo) searches the whole
        // shipment and expects a single match.
        if (lineNos.Distinct().Count() != lineNos.Count)
            throw new DomainException("shipment.duplicate_line_numbers",
                "Line numbers must be unique across the shipment.");

        // The number is stored trimmed, after the blank check on the raw value.
        return new Shipment(id, number.Trim(), route, documents ?? [], consignor,
            warehouseLocationId, stagingLocationId, policy, made, createdAt);
    }

    // -------------------------------------------------------------- persistence

    /// Rebuild exactly as stored. Codes and stock are replayed from this shipment's
    /// own event journal.
    public static Shipment Restore(ShipmentState state)
    {
        var shipment = new Shipment(state.Id, state.Number, state.Route, state.Documents, state.Consignor,
            state.WarehouseLocationId, state.StagingLocationId, state.Policy,
            state.Stops.Select(ShipmentStop.Restore).ToList(), state.CreatedAt)
        {
            Status = state.Status,
            AllocatedAt = state.AllocatedAt,
            PickedAt = state.PickedAt,
            LoadedAt = state.LoadedAt,
            DispatchedAt = state.DispatchedAt,
            DispatchedBy = state.DispatchedBy,
            DeliveredAt = state.DeliveredAt,
            CancelReason = state.CancelReason,
            CancelRequestedAt = state.CancelRequestedAt,
            CancelRequestedBy = state.CancelRequestedBy,
            Version = state.Version,
            _facts = state.Facts
        };

        // Discrepancies are taken as stored, not replayed. Their open or resolved state is
        // persisted directly.
        shipment._discrepancies.AddRange(state.Discrepancies.Select(d => d.ToDiscrepancy()));

        var pickById = state.Picks.ToDictionary(p => p.EventId);
        var loadById = state.Loads.ToDictionary(l => l.EventId);
        var unloadById = (state.Unloads ?? []).ToDictionary(u => u.EventId);
        var returnById = (state.Returns ?? []).ToDictionary(r => r.EventId);

        // The journal orders the records so the in-memory lists and the code maps end
        // exactly where they were. A state without a journal is replayed in
        // picks-then-loads order.
        var order = state.Journal
            ?? state.Picks.Select(p => p.EventId).Concat(state.Loads.Select(l => l.EventId)).ToList();
        foreach (var entryId in order)
        {
            // Replay uses the same Remember methods as live events. The in-memory lists, the code
            // maps and the rebuilt journal come out identical.
            if (pickById.TryGetValue(entryId, out var pick)) shipment.RememberPick(pick);
            else if (loadById.TryGetValue(entryId, out var load)) shipment.RememberLoad(load);
            else if (unloadById.TryGetValue(entryId, out var unload)) shipment.RememberUnload(unload);
            else if (returnById.TryGetValue(entryId, out var ret)) shipment.RememberReturn(ret);
        }
        return shipment;
    }

    public ShipmentState ToState() => new(Id, Number, Route, Documents, Consignor,
        WarehouseLocationId, StagingLocationId, Policy, Status, CreatedAt,
        AllocatedAt, PickedAt, LoadedAt, DispatchedAt, DispatchedBy, DeliveredAt, CancelReason,
        Version, _stops.Select(s => s.ToState()).ToList(), _discrepancies.Select(DiscrepancyState.From).ToList(),
        _pickList.ToList(), _loadList.ToList(), _facts, _unloadList.ToList(), _returnList.ToList(),
        _journal.ToList(), CancelRequestedAt, CancelRequestedBy);

    public void MarkPersisted(int version) => Version = version;

    // --------------------------------------------------------------- allocation

    /// <summary>
    /// Claim <paramref name="quantity"/> of a product at a placement against a plan
    /// line, writing a stock reservation into the ledger, so no other shipment can take it.
    ///
    /// Idempotent on <paramref name="reservationId"/>: a retried request returns the
    /// allocation it already made and reserves nothing twice.
    /// </summary>
    public Allocation Allocate(Guid reservationId, int lineNo, Guid placementId, decimal quantity,
        StockLedger ledger, DateTimeOffset at,
        IReadOnlyList<string>? codes = null, OutboundCodeRegistry? otherShipments = null)
    {
        // Idempotency is answered before any guard: a replay of an allocation that
        // succeeded once must not throw.
        var replay = Lines.SelectMany(l => l.Allocations).FirstOrDefault(a => a.ReservationId == reservationId);
        if (replay is not null) return replay;

        EnsureNotCancelling();

        if (!OutboundStateMachine.AcceptsAllocation(Status))
            throw new DomainException("shipment.allocation_closed", $"Shipment is {Status}; allocation is closed.");

        // The line names where the goods are going — or there is no line at all.
        var line = Line(lineNo);
        var stop = Stop(line.StopSequence);

        if (!OutboundStateMachine.AcceptsAllocation(stop.Status))
            throw new DomainException("stop.allocation_closed", $"Stop {stop.Sequence} is {stop.Status}; allocation is closed.");

        if (quantity <= 0)
            throw new DomainException("allocation.invalid_quantity", "Allocated quantity must be positive.");

        // Example: ordered 10 with 7 allocated refuses an allocation of 4 and takes 3.
        if (line.AllocatedQuantity + quantity > line.OrderedQuantity)
            throw new DomainException("allocation.exceeds_ordered",
                $"Line {lineNo} needs {line.OrderedQuantity}; {line.AllocatedQuantity} is already allocated.");

        var placement = ledger.Placements.SingleOrDefault(p => p.Id == placementId)
            ?? throw new DomainException("stock.not_found", "Placement not found.");

        if (placement.ProductId != line.ProductId)
            throw new DomainException("allocation.wrong_product", $"That placement holds a different product than line {lineNo}.");

        // A marked allocation names the units it claims.
        IReadOnlyList<string>? members = null;
        if (codes is { Count: > 0 })
        {
            if (line.Tracking != LineTracking.Individual)
                throw new DomainException("allocation.codes_not_tracked", $"Line {lineNo} is tracked by quantity; it takes no codes.");

            members = codes.Select(OutboundCodes.Identity).ToList();
            // A code-named allocation must name exactly one code per unit. A fractional quantity
            // can never match a code count.
            if (members.Count != quantity)
                throw new DomainException("allocation.code_count_mismatch", $"{members.Count} codes named for {quantity} units.");
            if (members.Distinct(StringComparer.Ordinal).Count() != members.Count)
                throw new DomainException("allocation.code_duplicate", "The same code is named twice.");

            foreach (var code in members)
            {
                // A unit is with at most one stop at a time.
                if (StopOfCode(code) is { } stopOfUnit)
                    throw new DomainException("allocation.code_already_allocated",
                        $"Code {code} is already allocated to stop {stopOfUnit} ({Stop(stopOfUnit).Destination.Name}).");
                // Codes reserved by other shipments are off the table.
                otherShipments?.EnsureFree(code, Id, "allocation.code_reserved_elsewhere");

                // The unit must be available stock of this product at the chosen bin.
                var unit = ledger.FindUnit(code);
                if (unit is null || unit.ProductId != line.ProductId
                    || unit.LocationId != placement.LocationId || unit.State != StockState.Available)
                    throw new DomainException("allocation.code_not_in_stock",
                        $"Code {code} is not available stock of this product at the chosen bin.");
                // The unit must match the placement's lot and expiry, so the allocation and its
                // codes describe the same stock.
                if (unit.Lot != placement.Lot || unit.ExpiryDate != placement.ExpiryDate)
                    throw new DomainException("allocation.code_other_lot",
                        $"Code {code} is lot {unit.Lot ?? "—"}, not the lot of the chosen placement ({placement.Lot ?? "—"}).");
            }
        }
        else if (line.Tracking == LineTracking.Individual && quantity != decimal.Truncate(quantity))
        {
            throw new DomainException("line.fractional_individual", "Individually tracked lines need a whole quantity.");
        }

        // The ledger reserves before the allocation is added. A refused reservation leaves the
        // line unchanged.
        ledger.Reserve(reservationId, placement.Id, Id, quantity, at);

        var allocation = new Allocation(reservationId, lineNo, placement.Id, placement.LocationId,
            placement.Lot, placement.ExpiryDate, placement.AggregateId, quantity, members, at);
        line.Add(allocation);
        return allocation;
    }

    /// <summary>The dispatcher confirms the plan. Picking begins for the whole trip.</summary>
    public void ConfirmAllocation(DateTimeOffset at)
    {
        EnsureNotCancelling();
        EnsureStatus("shipment.not_planned", OutboundStatus.Planned);

        // Only active stops count, so a plan whose only allocations sit on cancelled stops cannot
        // be confirmed.
        if (!_stops.Where(s => s.IsActive).SelectMany(s => s.Lines).Any(l => l.AllocatedQuantity > 0m))
            throw new DomainException("shipment.nothing_allocated", "Nothing is allocated; there is nothing to pick.");

        // Every active stop moves to Allocated together with the shipment; picking starts for the
        // whole trip at once.
        foreach (var stop in _stops.Where(s => s.IsActive)) stop.TransitionTo(OutboundStatus.Allocated);
        TransitionTo(OutboundStatus.Allocated);
        AllocatedAt = at;
    }

    // -------------------------------------------------------------------- picking

    /// <summary>
    /// The items of a stop leave the bins. With <paramref name="input"/><c>.Codes</c> the
    /// worker scans each unit's label — always required for individually tracked goods,
    /// and it tells which allocation the units came out of. With a quantity, only loose
    /// goods may be picked that way, and the line is named.
    /// </summary>
    public PickRecord Pick(PickInput input, StockLedger ledger, OutboundCodeRegistry? otherShipments = null)
    {
        // A replayed pick returns the stored record before any status check, so a retry after the
        // stop has finished picking still succeeds.
        if (_picks.TryGetValue(input.EventId, out var already))
            return already;

        EnsureNotCancelling();

        EnsureStatus("shipment.not_picking", OutboundStatus.Allocated, OutboundStatus.Picking);
        var stop = Stop(input.StopSequence);
        if (stop.Status is not (OutboundStatus.Allocated or OutboundStatus.Picking))
            throw new DomainException("stop.not_picking",
                $"Stop {stop.Sequence} is {stop.Status}; it cannot be picked.");

        // The input's staging location wins over the shipment default. With neither given, the
        // pick is refused.
        var staging = input.StagingLocationId ?? StagingLocationId
            ?? throw new DomainException("pick.staging_required", "Name the staging location the picked goods go to.");

        var placement = ledger.Placements.SingleOrDefault(p => p.Id == input.PlacementId)
            ?? throw new DomainException("stock.not_found", "Placement not found.");

        OutboundLine line;
        Allocation allocation;
        decimal quantity;
        IReadOnlyList<string>? codes = null;

        if (input.Codes is { Count: > 0 } scanned)
        {
            codes = scanned.Select(OutboundCodes.Identity).ToList();
            if (codes.Distinct(StringComparer.Ordinal).Count() != codes.Count)
                throw new DomainException("pick.code_duplicate", "The same code was scanned twice.");
            // A quantity of 0 with codes means "count the codes". Any other quantity must equal
            // the number of codes.
            if (input.Quantity != 0m && input.Quantity != codes.Count)
                throw new DomainException("pick.code_count_mismatch", $"{codes.Count} codes scanned for {input.Quantity} units.");

            (line, allocation) = AllocationForCodes(codes, stop, placement, ledger, otherShipments);
            quantity = codes.Count;

            if (input.LineNo is { } named && named != line.LineNo)
                throw new DomainException("pick.code_not_on_line", $"The scanned codes belong to line {line.LineNo}, not {named}.");
        }
        else
        {
            if (input.LineNo is not { } no) throw new DomainException("pick.line_required", "A quantity pick must name its line.");
            line = Line(no);
            if (line.StopSequence != stop.Sequence)
                throw new DomainException("pick.line_for_other_stop",
                    $"Line {no} goes to stop {line.StopSequence} ({Stop(line.StopSequence).Destination.Name}), not stop {stop.Sequence}.");
            if (line.Tracking == LineTracking.Individual)
                throw new DomainException("pick.codes_required", "Marked goods are picked by scanning each unit's code.");
            if (input.Quantity <= 0m) throw new DomainException("pick.invalid_quantity", "Picked quantity must be positive.");

            var here = line.Allocations.Where(a => a.PlacementId == placement.Id && a.RemainingQuantity > 0m).ToList();
            if (here.Count == 0) throw new DomainException("pick.not_allocated_here", $"Nothing of line {no} is reserved at this bin.");

            // The first allocation at this bin that can cover the whole quantity.
            allocation = here.FirstOrDefault(a => a.RemainingQuantity >= input.Quantity)
                      ?? throw new DomainException("pick.exceeds_allocation",
                             $"Only {here.Max(a => a.RemainingQuantity)} of line {no} is reserved at this bin.");
            quantity = input.Quantity;
        }

        var movement = new Movement(input.EventId, MovementType.Pick, line.ProductId, quantity,
            placement.LocationId, StockState.Available, staging, StockState.Picked, input.At, input.Actor,
            placement.Lot, placement.ExpiryDate, placement.AggregateId, placement.MarkedCode,
            taskId: Id, reservationId: allocation.ReservationId, deviceId: input.DeviceId, markedCodes: codes);

        // The movement runs before the allocation and the pick maps are updated. A refused
        // movement leaves no trace in the shipment.
        ApplyOrRefuse(ledger, movement);

        // The production date of each scanned unit, where the ledger knows it.
        IReadOnlyDictionary<string, DateOnly>? CodeProduction(IReadOnlyList<string>? codes, StockPlacement placement) =>
            codes == null ? null
            : codes.Select(c => (code: c, d: ledger.FindUnit(c)?.ProductionDate))
                   .Where(x => x.d != null).ToDictionary(x => x.code, x => x.d!.Value, StringComparer.Ordinal);

        var record = new PickRecord(input.EventId, stop.Sequence, line.LineNo, line.ProductId, allocation.ReservationId,
            placement.Id, placement.LocationId, staging, placement.Lot, placement.ExpiryDate, placement.AggregateId,
            placement.MarkedCode, quantity, codes ?? Array.Empty<string>(), movement.Id, input.Actor, input.At, input.DeviceId,
            CodeProduction(codes, placement) is { Count: > 0 } cohort ? cohort : null);

        allocation.RecordPick(quantity, codes);
        RememberPick(record);

        // AdvanceTo allows repeated picks. Only the first pick of a stop or shipment changes its
        // status.
        stop.AdvanceTo(OutboundStatus.Picking);
        AdvanceTo(OutboundStatus.Picking);
        return record;
    }

    /// <summary>
    /// The allocation a set of scanned codes is picked against: the one that promised
    /// them, or — for codes no allocation names — an allocation of this stop at this bin
    /// that is not bound to codes. All codes must come out of the same allocation.
    /// </summary>
    private (OutboundLine Line, Allocation Allocation) AllocationForCodes(IReadOnlyList<string> codes, ShipmentStop stop,
        StockPlacement placement, StockLedger ledger, OutboundCodeRegistry? otherShipments)
    {
        (OutboundLine Line, Allocation Allocation)? chosen = null;
        foreach (var code in codes)
        {
            // A code picked once stays picked until it is returned, so a second scan is refused
            // even at another stop.
            if (_pickedCodes.TryGetValue(code, out var picked))
                throw new DomainException("pick.code_already_picked", $"Code {code} was already picked for stop {picked.StopSequence}.");

            var promise = FindPromised(code);
            if (promise is { } promised && promised.Line.StopSequence != stop.Sequence)
                throw new DomainException("pick.code_for_other_stop",
                    $"Code {code} is allocated to stop {promised.Line.StopSequence} ({Stop(promised.Line.StopSequence).Destination.Name}), not stop {stop.Sequence}.");

            var unit = ledger.FindUnit(code);
            if (unit is null || unit.LocationId != placement.LocationId || unit.State != StockState.Available
                || unit.ProductId != placement.ProductId)
                throw new DomainException("pick.code_not_in_stock", $"Code {code} is not available stock at this bin.");

            (OutboundLine Line, Allocation Allocation) match;
            if (promise is { } own)
            {
                if (own.Allocation.PlacementId != placement.Id)
                    throw new DomainException("pick.wrong_placement", $"Code {code} is reserved at another placement.");
                if (own.Allocation.IsReleased)
                    throw new DomainException("pick.code_not_allocated", $"The reservation for code {code} was released.");
                match = own;
            }
            else
            {
                otherShipments?.EnsureFree(code, Id, "pick.code_reserved_elsewhere");
                // For an unpromised code, the first individually tracked, non-code-bound
                // allocation with room at this bin for this stop's product is used.
                match = stop.Lines
                    .Where(l => l.Tracking == LineTracking.Individual && l.ProductId == unit.ProductId)
                    .SelectMany(l => l.Allocations.Select(a => (Line: l, Allocation: a)))
                    .FirstOrDefault(x => !x.Allocation.IsCodeBound && x.Allocation.PlacementId == placement.Id
                                         && x.Allocation.RemainingQuantity > 0m);
                if (match.Line is null)
                    throw new DomainException("pick.code_not_allocated", $"Code {code} is not reserved for stop {stop.Sequence} at this bin.");
            }

            // All codes of one pick must resolve to the very same allocation object, not merely to
            // the same line.
            if (chosen is null) chosen = match;
            else if (!ReferenceEquals(chosen.Value.Allocation, match.Allocation))
                throw new DomainException("pick.mixed_allocations", "Scan units of one line and one bin per pick.");
        }

        var (line, allocation) = chosen!.Value;
        // Checked once for the whole scan, after every code has resolved to the one allocation.
        if (codes.Count > allocation.RemainingQuantity)
            throw new DomainException("pick.exceeds_allocation",
                $"Only {allocation.RemainingQuantity} of line {line.LineNo} is reserved at this bin.");
        return (line, allocation);
    }

    /// <summary>
    /// The bin cannot give what was reserved there: release whatever of the reservation
    /// is still unpicked back to the reservable pool.
    /// </summary>
    /// <returns>The quantity that was NOT there.</returns>
    public decimal ReportShortAtBin(Guid reservationId, StockLedger ledger, DateTimeOffset at)
    {
        EnsureNotCancelling();

        EnsureStatus("shipment.not_picking", OutboundStatus.Allocated, OutboundStatus.Picking);
        var allocation = Lines.SelectMany(l => l.Allocations).SingleOrDefault(a => a.ReservationId == reservationId)
            ?? throw new DomainException("allocation.not_found", "Allocation not found.");
        var stop = Stop(Line(allocation.LineNo).StopSequence);
        if (stop.Status is not (OutboundStatus.Allocated or OutboundStatus.Picking))
            throw new DomainException("stop.not_picking", $"Stop {stop.Sequence} is {stop.Status}.");
        // An allocation fully picked or already released reports 0 and touches neither the ledger
        // nor the allocation. A repeated report is therefore harmless.
        if (allocation.RemainingQuantity == 0m) return 0m;   // already resolved
        var left = allocation.RemainingQuantity;
        ledger.Release(reservationId, at);
        // The remaining quantity is passed here, where ReleaseAll passes 0. This is the value
        // BinShortages sums.
        allocation.MarkReleased(left);
        return left;
    }

    /// <summary>
    /// What was reported short, per <c>(placementId, locationId)</c> pair, with the
    /// quantity the bin could not give.
    /// </summary>
    public IReadOnlyList<(Guid PlacementId, Guid LocationId, decimal Unpicked)> BinShortages =>
        Lines.SelectMany(l => l.Allocations).Where(a => a.ShortQuantity > 0m)
             .GroupBy(a => (a.PlacementId, a.LocationId))
             .Select(g => (g.Key.PlacementId, g.Key.LocationId, Unpicked: g.Sum(a => a.ShortQuantity)))
             .ToList();

    /// <summary>
    /// The warehouse is done with one stop. Every reservation that was never picked for
    /// it is released back to the pool, and one <b>Shortage</b> is recorded per line that
    /// came up short — the shipment can still leave with what was found.
    /// </summary>
    public IReadOnlyList<Discrepancy> FinishPicking(int stopSequence, StockLedger ledger, string by, DateTimeOffset at)
    {
        EnsureNotCancelling();

        EnsureStatus("shipment.not_picking", OutboundStatus.Allocated, OutboundStatus.Picking);
        var stop = Stop(stopSequence);
        if (stop.Status != OutboundStatus.Allocated && stop.Status != OutboundStatus.Picking)
            throw new DomainException("stop.not_picking", $"Stop {stop.Sequence} is {stop.Status}; picking cannot be finished.");

        var opened = new List<Discrepancy>();

        foreach (var line in stop.Lines)
        {
            // Release before counting open balances — the count is the balance.
            foreach (var allocation in line.Allocations.Where(a => a.RemainingQuantity > 0m))
            {
                ledger.Release(allocation.ReservationId, at);
                allocation.MarkReleased(allocation.RemainingQuantity);
            }

            // The count is taken after the releases above, so the allocated but unpicked quantity
            // no longer counts toward the line. Example: ordered 10, picked 6, giving a shortfall
            // of 4.
            var shortfall = line.OrderedQuantity - line.PickedQuantity;
            if (shortfall <= 0m) continue;

            // What is missing and why: goods the bins could not give versus stock that
            // simply was not there to reserve.
            var notFound = Math.Min(shortfall, line.Allocations.Sum(a => a.ShortQuantity));
            var notEnough = shortfall - notFound;
            var note = $"Не отобрано для «{stop.Destination.Name}»: {shortfall}"
                       + (notFound > 0m ? $"; не найдено в ячейке: {notFound}" : "")
                       + (notEnough > 0m ? $"; не хватило остатка: {notEnough}" : "");

            // One shortage is recorded per short line, and it blocks confirmation. Only dispatch
            // under AllowShortShipment, or a dispatcher's resolution, clears it.
            var discrepancy = new Discrepancy(Guid.NewGuid(), DiscrepancyType.Shortage,
                line.LineNo, shortfall, null, note, isAutomatic: true, at, by);
            _discrepancies.Add(discrepancy);
            opened.Add(discrepancy);
        }

        // The warehouse is done with this stop either way — what came short is recorded
        // and flags the shipment.
        stop.AdvanceTo(OutboundStatus.Picking);
        stop.TransitionTo(OutboundStatus.Picked);
        AdvanceTo(OutboundStatus.Picking);
        // Reconcile lifts the shipment to Picked once this was the last active stop still being
        // picked.
        Reconcile(at);
        return opened;
    }

    // ------------------------------------------------------------ discrepancies

    /// <summary>A dispatcher resolves a discrepancy.</summary>
    public void ResolveDiscrepancy(Guid discrepancyId, DiscrepancyResolution resolution,
        string by, DateTimeOffset at, string? note = null)
    {
        var discrepancy = _discrepancies.SingleOrDefault(d => d.Id == discrepancyId)
            ?? throw new DomainException("discrepancy.not_found", "Discrepancy not found.");
        discrepancy.Resolve(resolution, by, at, note);
    }

    // --------------------------------------------------------------- loading

    /// <summary>
    /// Picked goods go on the vehicle, on the named stop's portion — with a stop's codes,
    /// or a quantity, which must fit in what of that line is picked but not loaded yet.
    ///
    /// <para>Loading follows the back-to-front <see cref="LoadingOrder"/>. Loading a stop
    /// while later stops still wait is allowed only with an out-of-sequence reason, which
    /// the load record keeps.</para>
    /// </summary>
    public LoadRecord Load(LoadInput input, StockLedger ledger)
    {
        if (_loads.TryGetValue(input.EventId, out var already))
            return already;

        EnsureNotCancelling();

        EnsureStatus("shipment.not_loading", OutboundStatus.Picked, OutboundStatus.Loading);
        // The vehicle check runs before the stop is looked up, so a wrong vehicle is reported even
        // for a stop that does not exist.
        if (!Route.Vehicle.Matches(input.VehicleId))
            throw new DomainException("load.wrong_vehicle",
                $"Shipment {Number} goes on vehicle {Route.Vehicle.Plate}, not {input.VehicleId}.");

        var stop = Stop(input.StopSequence);
        // A stop confirmed as loaded rejects further loading until an Unload reopens it.
        if (stop.Status == OutboundStatus.Loaded)
            throw new DomainException("load.stop_already_loaded", $"Stop {stop.Sequence} is already confirmed as loaded.");
        if (stop.Status != OutboundStatus.Picked && stop.Status != OutboundStatus.Loading)
            throw new DomainException("stop.not_loading", $"Stop {stop.Sequence} is {stop.Status}; it cannot be loaded.");

        OutboundLine line;
        decimal quantity;
        IReadOnlyList<string> codes = [];
        // The picks the loaded units come off, each with its own share.
        var portions = new List<(PickRecord pick, decimal qty, IReadOnlyList<string> codes)>();

        if (input.Codes is { Count: > 0 } scanned)
        {
            // By-code load: the units go onto the one named stop; a code picked for
            // another stop is refused.
            codes = scanned.Select(OutboundCodes.Identity).ToList();
            if (codes.Distinct(StringComparer.Ordinal).Count() != codes.Count)
                throw new DomainException("load.code_duplicate", "The same code was scanned twice.");

            foreach (var c in codes)
            {
                // An unpicked code has two different errors: a code the shipment never knew, and a
                // code that was allocated but never picked.
                if (!_pickedCodes.TryGetValue(c, out _))
                {
                    var promise = FindPromised(c);
                    throw promise is null
                        ? new DomainException("load.unknown_code", $"Code {c} is not part of shipment {Number}.")
                        : new DomainException("load.not_picked", $"Code {c} was allocated but never picked.");
                }
            // This lookup cannot fail: the TryGetValue branch above has already thrown for any
            // unpicked code.
            var pick = _pickedCodes[c];
                if (pick.StopSequence != stop.Sequence)
                    throw new DomainException("load.wrong_stop",
                        $"Code {c} belongs to stop {pick.StopSequence} ({Stop(pick.StopSequence).Destination.Name}), " +
                        $"not stop {stop.Sequence} ({stop.Destination.Name}).");
                if (_loadedCodes.Contains(c)) throw new DomainException("load.already_loaded", $"Code {c} is already on the vehicle.");

            if (input.StagingLocationId is { } stagingAt && pick.StagingLocationId != stagingAt)
                    throw new DomainException("load.not_at_staging", $"Code {c} waits at another staging location.");
            }

            var lines = codes.Select(c => _pickedCodes[c].LineNo).Distinct().ToList();
            if (lines.Count > 1) throw new DomainException("load.mixed_lines", "Scan units of one line per load.");
            line = Line(lines[0]);
            quantity = codes.Count;
            // Scanned codes may come from several picks of one line. Each pick gets its own
            // portion, so the loaded count is tracked per pick.
            portions.AddRange(codes.GroupBy(c => _pickedCodes[c].EventId)
                .Select(g => (_picks[g.Key], (decimal)g.Count(), (IReadOnlyList<string>)g.ToList())));
        }
        else
        {
            if (input.LineNo is not { } no) throw new DomainException("load.line_required", "A quantity load must name its line.");
            line = Line(no);
            if (line.StopSequence != stop.Sequence)
                throw new DomainException("load.wrong_stop",
                    $"Line {no} goes to stop {line.StopSequence} ({Stop(line.StopSequence).Destination.Name}), " +
                    $"not stop {stop.Sequence} ({stop.Destination.Name}).");
            if (line.Tracking == LineTracking.Individual)
                throw new DomainException("load.codes_required", "Marked goods are loaded by scanning each unit's code.");
            if (input.Quantity <= 0m) throw new DomainException("load.invalid_quantity", "Loaded quantity must be positive.");
            if (input.Quantity > line.PickedQuantity - line.LoadedQuantity)
                throw new DomainException("load.exceeds_picked",
                    $"Only {line.PickedQuantity - line.LoadedQuantity} of line {no} is picked and not yet loaded.");

            // The number has to come from this line's units still in staging, taken
            // pick by pick in the order they were picked, so no piece is loaded twice.
            var remaining = input.Quantity;
            // A quantity load takes the oldest picks first, each only up to what is left in
            // staging. Example: picks of 5 and 5, with 2 of the first already loaded, and a load
            // of 6, takes 3 from the first pick and 3 from the second.
            foreach (var pick in _pickList.Where(p => p.LineNo == no && (input.StagingLocationId is not { } s || p.StagingLocationId == s)))
            {
                var take = Math.Min(remaining, LeftInStaging(pick));
                if (take <= 0m) continue;
                portions.Add((pick, take, []));
                remaining -= take;
                if (remaining == 0m) break;
            }
            // Line.PickedQuantity minus LoadedQuantity can exceed what waits at the named staging
            // location. This check fails when the named location alone cannot cover the quantity.
            if (remaining > 0m)
                throw new DomainException("load.not_at_staging",
                    $"Only {input.Quantity - remaining} of line {no} waits at the scanned staging location.");
            quantity = input.Quantity;
        }

        // Later stops still waiting to be loaded make this load out of sequence.
        var postponed = _stops.Where(s => s.IsActive && s.Sequence > stop.Sequence && s.LeftToLoad > 0m)
            .Select(s => s.Sequence).ToList();
        // Any non-blank reason lets a load go out of sequence. The reason is stored on the record
        // only when the load really was out of sequence.
        if (postponed.Count > 0 && string.IsNullOrWhiteSpace(input.OutOfSequenceReason))
            throw new DomainException("load.out_of_sequence",
                $"Load stop(s) {string.Join(", ", postponed)} first: they are delivered after stop {stop.Sequence}.");

        // One movement per staging pile the units come off; the first carries the event id.
        var sources = portions.GroupBy(p => p.pick.StagedKey(StockState.Picked).Canonical).ToList();
        var movementIds = new Dictionary<string, Guid>();
        for (var i = 0; i < sources.Count; i++)
        {
            var key = sources[i].First().pick.StagedKey(StockState.Picked);
            var sourceCodes = sources[i].SelectMany(p => p.codes).ToList();
            var movementId = i == 0 ? input.EventId : OutboundCodes.DerivedId(input.EventId, $"load:{i}");
            var movement = new Movement(movementId, MovementType.Load, line.ProductId, sources[i].Sum(p => p.qty),
                key.LocationId, StockState.Picked, key.LocationId, StockState.Loaded, input.At, input.Actor,
                key.Lot, key.ExpiryDate, key.AggregateId, key.MarkedCode,
                taskId: Id, deviceId: input.DeviceId, markedCodes: sourceCodes.Count > 0 ? sourceCodes : null,
                vehicleId: Route.Vehicle.Id);
            ApplyOrRefuse(ledger, movement);
            movementIds[sources[i].Key] = movementId;
        }

        var portionsList = portions.Select(p => new LoadPortion(p.pick.EventId, p.qty, p.codes,
            movementIds[p.pick.StagedKey(StockState.Picked).Canonical])).ToList();
        var record = new LoadRecord(input.EventId, stop.Sequence, line.LineNo, quantity, codes,
            input.VehicleId, postponed.Count > 0 ? input.OutOfSequenceReason : null,
            input.Actor, input.At, input.DeviceId, portionsList);

        // The line enforces its own loaded-versus-picked limit in RecordLoad. The ledger movements
        // above have already been applied by the time this runs.
        line.RecordLoad(quantity);         // rejects overload at the root
        RememberLoad(record);

        stop.AdvanceTo(OutboundStatus.Loading);
        AdvanceTo(OutboundStatus.Loading);
        return record;
    }

    /// <summary>«этот пункт весь на борту».</summary>
    public void ConfirmStopLoaded(int stopSequence, DateTimeOffset at)
    {
        EnsureNotCancelling();

        EnsureStatus("shipment.not_loading", OutboundStatus.Picked, OutboundStatus.Loading);
        var stop = Stop(stopSequence);
        // Confirming a stop requires everything picked for it to be on the vehicle. A stop with
        // nothing picked can be confirmed at once.
        if (stop.LeftToLoad > 0m)
            throw new DomainException("load.incomplete", $"Stop {stop.Sequence}: {stop.LeftToLoad} picked but not loaded.");

        stop.MarkLoaded(at);
        Reconcile(at);
    }

    // -------------------------------------------------------- unload

    /// <summary>
    /// Goods come off the vehicle and go back to staging, on the named stop —
    /// with its codes, or a quantity that must fit in what that line has on the
    /// vehicle, taken from the latest picks first.
    /// </summary>
    public UnloadRecord Unload(UnloadInput input, StockLedger ledger)
    {
        if (_unloads.TryGetValue(input.EventId, out var already)) return already;
        // Unload deliberately skips EnsureNotCancelling: taking goods off the vehicle is one of
        // the two ways a cancelling shipment gets rid of what it holds.
        EnsureStatus("shipment.not_loading", OutboundStatus.Loading, OutboundStatus.Loaded);
        var stop = Stop(input.StopSequence);
        if (stop.Status is not (OutboundStatus.Loading or OutboundStatus.Loaded))
            throw new DomainException("stop.not_loading", $"Stop {stop.Sequence} is {stop.Status}; nothing is loaded for it.");

        OutboundLine line;
        decimal quantity;
        IReadOnlyList<string> codes = [];
        var portions = new List<(PickRecord pick, decimal qty, IReadOnlyList<string> codes)>();

        if (input.Codes is { Count: > 0 } scanned)
        {
            codes = scanned.Select(OutboundCodes.Identity).ToList();
            if (codes.Distinct(StringComparer.Ordinal).Count() != codes.Count)
                throw new DomainException("unload.code_duplicate", "The same code was scanned twice.");
            foreach (var c in codes)
            {
                if (!_pickedCodes.TryGetValue(c, out var pick))
                    throw new DomainException("unload.unknown_code", $"Code {c} is not with shipment {Number}.");
                if (!_loadedCodes.Contains(c))
                    throw new DomainException("unload.not_loaded", $"Code {c} is not on the vehicle.");
                if (pick.StopSequence != stop.Sequence)
                    throw new DomainException("unload.wrong_stop",
                        $"Code {c} belongs to stop {pick.StopSequence}, not stop {stop.Sequence}.");
                if (input.StagingLocationId is { } stagingAt && pick.StagingLocationId != stagingAt)
                    throw new DomainException("unload.not_at_staging", $"Code {c} was loaded at another dock.");
            }
            var lines = codes.Select(c => _pickedCodes[c].LineNo).Distinct().ToList();
            if (lines.Count > 1) throw new DomainException("unload.mixed_lines", "Scan units of one line per unload.");
            line = Line(lines[0]);
            quantity = codes.Count;
            portions.AddRange(codes.GroupBy(c => _pickedCodes[c].EventId)
                .Select(g => (_picks[g.Key], (decimal)g.Count(), (IReadOnlyList<string>)g.ToList())));
        }
        else
        {
            if (input.LineNo is not { } no) throw new DomainException("unload.line_required", "A quantity unload must name its line.");
            line = Line(no);
            if (line.StopSequence != stop.Sequence)
                throw new DomainException("unload.wrong_stop", $"Line {no} goes to stop {line.StopSequence}, not stop {stop.Sequence}.");
            if (line.Tracking == LineTracking.Individual)
                throw new DomainException("unload.codes_required", "Marked goods are unloaded by scanning each unit's code.");
            if (input.Quantity <= 0m) throw new DomainException("unload.invalid_quantity", "Unloaded quantity must be positive.");
            if (input.Quantity > line.LoadedQuantity)
                throw new DomainException("unload.exceeds_loaded", $"Only {line.LoadedQuantity} of line {no} is on the vehicle.");

            // The latest picks come off first.
            var remaining = input.Quantity;
            // Unloading also walks the picks newest first, taking from each what is on the
            // vehicle. Loading walked oldest first, so the last units loaded are the first taken
            // off.
            foreach (var pick in _pickList.Where(p => p.LineNo == no
                     && (input.StagingLocationId is not { } s || p.StagingLocationId == s)).Reverse())
            {
                var take = Math.Min(remaining, OnVehicle(pick));
                if (take <= 0m) continue;
                portions.Add((pick, take, []));
                remaining -= take;
                if (remaining == 0m) break;
            }
            if (remaining > 0m)
                throw new DomainException("unload.not_at_staging",
                    $"Only {input.Quantity - remaining} of line {no} was loaded at the scanned dock.");
            quantity = input.Quantity;
        }

        // Back to staging, one movement per staging pile.
        var movementIds = ApplyGrouped(ledger, input.EventId, "unload", portions,
            key => new Movement(Guid.Empty, MovementType.Unload, line.ProductId, decimal.One,
                key.LocationId, StockState.Loaded, key.LocationId, StockState.Picked, input.At, input.Actor,
                taskId: Id, deviceId: input.DeviceId, vehicleId: Route.Vehicle.Id, reason: input.Reason));

        var record = new UnloadRecord(input.EventId, stop.Sequence, line.LineNo, quantity, codes,
            Route.Vehicle.Id, input.Actor, input.At, input.DeviceId,
            portions.Select(p => new LoadPortion(p.pick.EventId, p.qty, p.codes,
                movementIds[p.pick.StagedKey(StockState.Picked).Canonical])).ToList(), input.Reason);
        RememberUnload(record);
        // The unload record is remembered before the line's loaded count drops. If RecordUnload
        // throws, the code maps have already changed.
        line.RecordUnload(quantity);

        // The stop is no longer done — its goods came off again.
        if (stop.Status == OutboundStatus.Loaded) stop.ReopenLoading();
        if (Status == OutboundStatus.Loaded)
        {
            TransitionTo(OutboundStatus.Loading);
            LoadedAt = null;
        }
        return record;
    }

    // -------------------------------------------------- return to storage

    /// <summary>
    /// Picked goods still in staging come back into available stock in the named bin.
    /// A live shipment re-reserves the returned units against that bin unless
    /// <c>KeepReserved</c> is false; otherwise, once the stop is picked, the returned
    /// quantity is recorded as a shortage. A cancelling shipment just takes its goods back.
    /// </summary>
    public ReturnRecord ReturnToStorage(ReturnInput input, StockLedger ledger)
    {
        // ReturnToStorage also skips EnsureNotCancelling, for the same reason as Unload. It ends
        // with TryCompleteCancel, so the last return of a cancelling shipment completes the
        // cancellation.
        if (_returns.TryGetValue(input.EventId, out var already)) return already;
        EnsureStatus("shipment.nothing_to_return", OutboundStatus.Picking, OutboundStatus.Picked,
            OutboundStatus.Loading, OutboundStatus.Loaded);

        OutboundLine line;
        decimal quantity;
        IReadOnlyList<string> codes = [];
        var portions = new List<(PickRecord pick, decimal qty, IReadOnlyList<string> codes)>();

        if (input.Codes is { Count: > 0 } scanned)
        {
            codes = scanned.Select(OutboundCodes.Identity).ToList();
            if (codes.Distinct(StringComparer.Ordinal).Count() != codes.Count)
                throw new DomainException("return.code_duplicate", "The same code was scanned twice.");
            foreach (var c in codes)
            {
                if (!_pickedCodes.TryGetValue(c, out var pick))
                {
                    // The message names what is wrong: an unknown unit and an unpicked
                    // one are different mistakes.
                    var promise = FindPromised(c);
                    throw promise is null
                        ? new DomainException("return.unknown_code", $"Code {c} is not part of shipment {Number}.")
                        : new DomainException("return.not_picked", $"Code {c} was never picked; it is still in its bin.");
                }
                if (_loadedCodes.Contains(c))
                    throw new DomainException("return.unload_first", $"Code {c} is on the vehicle; unload it first.");
                if (input.StopSequence is { } stopSequence && pick.StopSequence != stopSequence)
                    throw new DomainException("return.wrong_stop", $"Code {c} was picked for stop {pick.StopSequence}, not stop {stopSequence}.");
                if (input.StagingLocationId is { } stagingAt && pick.StagingLocationId != stagingAt)
                    throw new DomainException("return.not_at_staging", $"Code {c} waits at another staging location.");
            }
            var lines = codes.Select(c => _pickedCodes[c].LineNo).Distinct().ToList();
            if (lines.Count > 1) throw new DomainException("return.mixed_lines", "Scan units of one line per return.");
            line = Line(lines[0]);
            quantity = codes.Count;
            portions.AddRange(codes.GroupBy(c => _pickedCodes[c].EventId)
                .Select(g => (_picks[g.Key], (decimal)g.Count(), (IReadOnlyList<string>)g.ToList())));
        }
        else
        {
            if (input.LineNo is not { } no) throw new DomainException("return.line_required", "A quantity return must name its line.");
            line = Line(no);
            if (input.StopSequence is { } stopSequence && line.StopSequence != stopSequence)
                throw new DomainException("return.wrong_stop", $"Line {no} goes to stop {line.StopSequence}, not stop {stopSequence}.");
            if (line.Tracking == LineTracking.Individual)
                throw new DomainException("return.codes_required", "Marked goods are returned by scanning each unit's code.");
            if (input.Quantity <= 0m) throw new DomainException("return.invalid_quantity", "Returned quantity must be positive.");

            // Picks are walked newest first, so a quantity return takes back the most recently
            // staged units first. Example: picks of 4 then 6, and a return of 7, takes 6 from the
            // second pick and 1 from the first.
            var fromStaging = _pickList.Where(p => p.LineNo == no
                && (input.StagingLocationId is not { } s || p.StagingLocationId == s)).Reverse().ToList();
            var stagedTotal = fromStaging.Sum(LeftInStaging);
            if (input.Quantity > stagedTotal)
                // The message says where the goods are.
                throw new DomainException(
                    stagedTotal == 0m && line.LoadedQuantity > 0m ? "return.unload_first" : "return.exceeds_staged",
                    $"Only {stagedTotal} of line {no} waits in staging" +
                    (line.LoadedQuantity > 0m ? $"; {line.LoadedQuantity} is on the vehicle (unload it first)." : "."));

            var remaining = input.Quantity;
            foreach (var pick in fromStaging)
            {
                var take = Math.Min(remaining, LeftInStaging(pick));
                if (take <= 0m) continue;
                portions.Add((pick, take, []));
                remaining -= take;
                if (remaining == 0m) break;
            }
            quantity = input.Quantity;
        }

        var target = input.TargetLocationId;
        var movementIds = ApplyGrouped(ledger, input.EventId, "return", portions,
            key => new Movement(Guid.Empty, MovementType.ReturnToStorage, line.ProductId, decimal.One,
                key.LocationId, StockState.Picked, target, StockState.Available, input.At, input.Actor,
                taskId: Id, deviceId: input.DeviceId,
                reason: input.Reason ?? (IsCancelling ? "Отмена отгрузки: " + CancelReason : "Возврат отобранного на хранение")));

        // The returned quantity is booked on the originating allocations after the ledger
        // movements succeed. A refused movement therefore leaves the allocations untouched.
        foreach (var (pick, qty, usedCodes) in portions)
            AllocationOf(pick.ReservationId).RecordReturn(qty, usedCodes);

        // Re-hold or record the gap: a live shipment re-reserves the returned units at
        // the bin they went back to, one reservation per staging pile.
        var keepReserved = !IsCancelling && input.KeepReserved != false;
        var reholds = new List<Guid>();
        // Units are re-reserved only while both the shipment and the line's stop still accept
        // allocation. Otherwise the returned quantity can at most become a shortage.
        if (keepReserved && OutboundStateMachine.AcceptsAllocation(Status) && OutboundStateMachine.AcceptsAllocation(Stop(line.StopSequence).Status))
        {
            var backToBin = portions.GroupBy(p => p.pick.StagedKey(StockState.Picked).Canonical).ToList();
            for (var i = 0; i < backToBin.Count; i++)
            {
                // The pile key is moved to the target bin and the Available state. This finds the
                // pool the return movement just added to, so the new reservation sits on the same
                // lot, expiry and aggregate.
                var key = backToBin[i].First().pick.StagedKey(StockState.Picked).At(target, StockState.Available);   // the pool it just joined
                // The pool must exist, because the return movement above has just put stock into
                // it. The null-forgiving operator relies on that order.
                var pool = ledger.Find(key)!;
                var qtyBack = backToBin[i].Sum(p => p.qty);
                var codesBack = backToBin[i].SelectMany(p => p.codes).ToList();
                // Reservation ids are derived from the event id and the pile index. A replayed
                // return therefore produces the same ids, and the returned record lists them as
                // reholds.
                var id = OutboundCodes.DerivedId(input.EventId, $"restore:{i}");
                ledger.Reserve(id, pool.Id, Id, qtyBack, input.At);
                var restored = new Allocation(id, line.LineNo, pool.Id, pool.LocationId,
                    pool.Lot, pool.ExpiryDate, pool.AggregateId,
                    qtyBack, codesBack.Count > 0 ? codesBack : null, input.At);
                line.Add(restored);
                reholds.Add(id);
            }
        }
        else if (!IsCancelling && OutboundStateMachine.Rank(Stop(line.StopSequence).Status) >= OutboundStateMachine.Rank(OutboundStatus.Picked))
        {
            _discrepancies.Add(new Discrepancy(Guid.NewGuid(), DiscrepancyType.Shortage,
                line.LineNo, quantity, null,
                $"Возвращено на хранение после отбора для «{Stop(line.StopSequence).Destination.Name}»: {quantity}"
                      + (string.IsNullOrWhiteSpace(input.Reason) ? "" : " (" + input.Reason + ")"),
                isAutomatic: true, input.At, input.Actor));
        }

        var returned = new ReturnRecord(input.EventId, Stop(line.StopSequence).Sequence, line.LineNo, quantity, codes,
            target, input.Actor, input.At, input.DeviceId,
            portions.Select(p => new LoadPortion(p.pick.EventId, p.qty, p.codes,
                movementIds[p.pick.StagedKey(StockState.Picked).Canonical])).ToList(), reholds, input.Reason);
        RememberReturn(returned);
        TryCompleteCancel(input.At);
        return returned;
    }

    /// <summary>
    /// One movement per staging pile the portions come from, shaped by
    /// <paramref name="template"/>; the first carries the event id, the rest derived ids.
    /// Returns the movement id per pile key.
    /// </summary>
    private static Dictionary<string, Guid> ApplyGrouped(StockLedger ledger, Guid eventId, string kind,
        List<(PickRecord pick, decimal qty, IReadOnlyList<string> codes)> portions,
        Func<StockKey, Movement> template)
    {
        var movementIds = new Dictionary<string, Guid>();
        // Portions are grouped by the canonical staged key. Two picks that share a staging
        // location, lot, expiry and aggregate then leave as one movement.
        var groups = portions.GroupBy(p => p.pick.StagedKey(StockState.Picked).Canonical).ToList();
        for (var i = 0; i < groups.Count; i++)
        {
            var key = groups[i].First().pick.StagedKey(StockState.Picked);
            var shape = template(key);
            var codes = groups[i].SelectMany(p => p.codes).ToList();
            // Later piles get ids derived from the event id and the kind. Example: the third pile
            // of an unload gets the id derived from "unload:2". Unload, return and load therefore
            // never share an id for the same event.
            var movementId = i == 0 ? eventId : OutboundCodes.DerivedId(eventId, $"{kind}:{i}");
            // The movement is rebuilt from the template's shape plus the pile's own stock key and
            // summed quantity. The first pile reuses the event id, so a replayed event is caught
            // by ApplyOrRefuse.
            var movement = new Movement(
                movementId,
                shape.Type, shape.ProductId, groups[i].Sum(p => p.qty),
                shape.FromLocationId, shape.FromState, shape.ToLocationId, shape.ToState,
                shape.At, shape.Actor, key.Lot, key.ExpiryDate, key.AggregateId, key.MarkedCode,
                shape.TaskId, null, null, null, shape.DeviceId, shape.Reason,
                codes.Count > 0 ? codes : null, shape.VehicleId, null, null);
            ApplyOrRefuse(ledger, movement);
            movementIds[groups[i].Key] = movementId;
        }
        return movementIds;
    }

    // -------------------------------------------------------------- cancellation

    /// <summary>
    /// Withdraw a shipment that has not left the dock. Every unpicked reservation of the
    /// active stops is released. Goods already picked or loaded have to come back through
    /// <see cref="Unload"/> and <see cref="ReturnToStorage"/>; the shipment is
    /// <see cref="OutboundStatus.Cancelled">Cancelled</see> once nothing is held any more.
    /// </summary>
    public void Cancel(string reason, StockLedger ledger, DateTimeOffset at, string? by = null)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("shipment.reason_required", "A reason is required to cancel a shipment.");
        if (Status is OutboundStatus.Shipped or OutboundStatus.Delivered)
            throw new DomainException("shipment.cannot_cancel",
                $"Shipment {Number} has been dispatched; the goods have left. Bring them back as a customer return instead.");
        // A repeated cancel is a no-op, so the first reason, time and actor are kept. Reservations
        // were already released by the first call.
        if (Status == OutboundStatus.Cancelled || IsCancelling) return;     // the question is already asked

        // Reservations are released before the cancel flags are set. If no goods were picked,
        // TryCompleteCancel can then finish the cancellation at once.
        foreach (var stop in _stops.Where(s => s.IsActive)) ReleaseAll(stop, ledger, at);

        CancelReason = reason;
        CancelRequestedAt = at;
        CancelRequestedBy = by;
        TryCompleteCancel(at);
    }

    /// <summary>Completes a requested cancellation once nothing is held any more.</summary>
    private void TryCompleteCancel(DateTimeOffset at)
    {
        // A cancellation completes only when no active stop holds a picked unit; until then
        // IsCancelling stays true, and only Unload and ReturnToStorage can run.
        if (!IsCancelling || HeldQuantity > 0m) return;

        foreach (var stop in _stops.Where(s => s.IsActive)) stop.Cancel(CancelReason!);
        TransitionTo(OutboundStatus.Cancelled);
    }

    // -------------------------------------------------------------------- trip stops

    /// <summary>
    /// Drop one stop from a live trip. The stop's unpicked reservations are released and
    /// the stop is cancelled; the shipment, the vehicle and every other stop go on. A stop
    /// with goods already picked cannot be cancelled — return them to storage first.
    /// </summary>
    public void CancelStop(int stopSequence, string reason, StockLedger ledger, DateTimeOffset at)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("stop.reason_required", "A reason is required to cancel a stop.");
        EnsureNotCancelling();

        if (!OutboundStateMachine.AcceptsAllocation(Status))
            throw new DomainException("shipment.allocation_closed", $"Shipment is {Status}; stops can no longer be removed.");

        var stop = Stop(stopSequence);
        // A stop with anything picked cannot be cancelled. Its goods must be returned to storage
        // first.
        if (!OutboundStateMachine.AcceptsAllocation(stop.Status) || stop.PickedQuantity > 0m)
            throw new DomainException("stop.cannot_cancel",
                $"Stop {stop.Sequence} is {stop.Status}; goods are picked for it — return them to storage first.");
        // The last active stop cannot be dropped. Only Cancel withdraws the whole trip.
        if (_stops.Count(s => s.IsActive) == 1)
            throw new DomainException("stop.last_stop", "This is the only stop left; cancel the shipment instead.");

        ReleaseAll(stop, ledger, at);
        stop.Cancel(reason);

        // If the removed stop was the last one still waiting, the trip no longer blocks the
        // shipment's own progress.
        Reconcile(at);
    }

    /// <summary>
    /// Move a not-yet-picked reservation to another line, placement or shipment. The
    /// source releases what it moves and the target allocates it anew. Refuses to move
    /// picked units: those have already left the shelf.
    /// </summary>
    public Allocation MoveAllocation(Guid reservationId, decimal quantity, IReadOnlyList<string>? codes,
        Shipment target, int targetLineNo, Guid? targetPlacementId,
        Guid newReservationId, StockLedger ledger, DateTimeOffset at,
        OutboundCodeRegistry? otherShipments = null)
    {
        // Mirror Allocate's idempotency rule: a replay is found by the new reservation id
        // before any guard runs.
        var moved = target.Lines.SelectMany(l => l.Allocations).FirstOrDefault(a => a.ReservationId == newReservationId);
        if (moved is not null) return moved;

        EnsureNotCancelling();
        target.EnsureNotCancelling();

        if (!OutboundStateMachine.AcceptsAllocation(Status))
            throw new DomainException("shipment.allocation_closed", $"Shipment {Number} is {Status}; allocation is closed.");
        var sourceLine = Lines.FirstOrDefault(l => l.Allocations.Any(a => a.ReservationId == reservationId))
            ?? throw new DomainException("allocation.not_found", "Allocation not found.");
        var source = sourceLine.Allocations.Single(a => a.ReservationId == reservationId);
        if (!OutboundStateMachine.AcceptsAllocation(Stop(sourceLine.StopSequence).Status))
            throw new DomainException("stop.allocation_closed", $"Stop {Stop(sourceLine.StopSequence).Sequence} is {Stop(sourceLine.StopSequence).Status}; allocation is closed.");

        if (source.RemainingQuantity <= 0m)
            throw new DomainException("reallocation.nothing_left", "Nothing of this allocation is left to move: it is picked or released.");

        IReadOnlyList<string> movedCodes;
        if (codes is { Count: > 0 })
        {
            // Named units: exactly these leave this allocation.
            movedCodes = codes.Select(OutboundCodes.Identity).ToList();
            if (movedCodes.Distinct(StringComparer.Ordinal).Count() != movedCodes.Count)
                throw new DomainException("allocation.code_duplicate", "The same code is named twice.");
            if (quantity != decimal.Zero && quantity != movedCodes.Count)
                throw new DomainException("allocation.code_count_mismatch", $"{movedCodes.Count} codes named for {quantity} units.");
            var unpicked = source.UnpickedCodes.ToHashSet(StringComparer.Ordinal);
            foreach (var c in movedCodes)
                if (!unpicked.Contains(c))
                    throw new DomainException("reallocation.code_not_here",
                        $"Code {c} is not an unpicked unit of this allocation.");
            quantity = movedCodes.Count;
        }
        else
        {
            if (quantity <= 0m) throw new DomainException("allocation.invalid_quantity", "Moved quantity must be positive.");
            if (sourceLine.Tracking == LineTracking.Individual && quantity != decimal.Truncate(quantity))
                throw new DomainException("line.fractional_individual", "Individually tracked lines need a whole quantity.");
            // A quantity move off a code-bound allocation takes the first unpicked codes, in the
            // order the allocation lists them.
            movedCodes = source.IsCodeBound ? source.UnpickedCodes.Take((int)quantity).ToList() : [];
        }
        if (quantity > source.RemainingQuantity)
            throw new DomainException("reallocation.exceeds_remaining",
                $"Only {source.RemainingQuantity} of this allocation is not picked yet.");

        var targetLine = target.Line(targetLineNo);
        var placementId = targetPlacementId ?? source.PlacementId;
        var samePlacement = placementId == source.PlacementId;
        // Moving to the same line and the same placement would release and re-reserve the same
        // stock, so it is refused.
        if (ReferenceEquals(target, this) && targetLine.LineNo == sourceLine.LineNo && samePlacement)
            throw new DomainException("reallocation.nothing_to_move", "That is where the allocation already is.");
        if (targetLine.ProductId != sourceLine.ProductId)
            throw new DomainException("allocation.wrong_product", $"Line {targetLineNo} of {target.Number} is a different product.");
        if (!OutboundStateMachine.AcceptsAllocation(target.Status))
            throw new DomainException("shipment.allocation_closed", $"Shipment {target.Number} is {target.Status}; allocation is closed.");
        var targetStop = target.Stop(targetLine.StopSequence);
        if (!OutboundStateMachine.AcceptsAllocation(targetStop.Status))
            throw new DomainException("stop.allocation_closed", $"Stop {targetStop.Sequence} of {target.Number} is {targetStop.Status}.");

        var placement = ledger.Placements.SingleOrDefault(p => p.Id == placementId);
        if (placement is null || placement.ProductId != sourceLine.ProductId)
            throw new DomainException("allocation.wrong_product", "That placement holds a different product (or none).");

        // Moving between the lines of one order shifts the ordered quantity with the units;
        // any other target line must still have room.
        var sameLine = ReferenceEquals(targetLine, sourceLine);
        // Lines sharing an OrderLineKey are parts of one order line. Moving units between them
        // shifts the ordered quantity too, so neither line ends over- or under-planned. Example: 3
        // moved from a line ordered at 8 to a sibling ordered at 2 gives 5 and 5.
        var sameOrder = !sameLine && sourceLine.OrderLineKey is not null && sourceLine.OrderLineKey == targetLine.OrderLineKey;
        if (!sameLine && !sameOrder && targetLine.AllocatedQuantity + quantity > targetLine.OrderedQuantity)
            throw new DomainException("allocation.exceeds_ordered",
                $"Line {targetLineNo} of {target.Number} needs {targetLine.OrderedQuantity}; {targetLine.AllocatedQuantity} is already allocated.");

        // Codes follow the move only when the placement stays the same. A different placement is
        // allocated by quantity.
        var targetCodes = samePlacement && movedCodes.Count > 0 ? movedCodes : null;
        if (targetCodes is not null)
            foreach (var code in targetCodes)
                otherShipments?.EnsureFree(code, target.Id, "allocation.code_reserved_elsewhere");

        // The source lets go first, so the target can reserve the same stock.
        ledger.ReleasePart(source.ReservationId, quantity, at);
        source.RecordMove(quantity, movedCodes);
        if (sameOrder)
        {
            sourceLine.Replan(sourceLine.OrderedQuantity - quantity);
            targetLine.Replan(targetLine.OrderedQuantity + quantity);
        }
        // The target's Allocate runs every allocation guard again, including the code checks, so
        // its exceptions can surface here after the source has already let go.
        return target.Allocate(newReservationId, targetLineNo, placementId, quantity, ledger, at,
            targetCodes, otherShipments);
    }

    // --------------------------------------------------------------- dispatching

    /// <summary>
    /// «Машина уехала». The vehicle leaves with whatever is on it. Open blocking
    /// discrepancies stop the dispatch, unless the policy allows short shipment and all
    /// of them are shortages — those are then accepted.
    /// </summary>
    public ShipmentFacts Dispatch(string by, DateTimeOffset at, StockLedger ledger)
    {
        EnsureNotCancelling();

        EnsureStatus("shipment.not_loaded", OutboundStatus.Loaded);

        if (string.IsNullOrWhiteSpace(by))
            throw new DomainException("shipment.actor_required", "Who dispatched the vehicle must be recorded.");

        var blockers = _discrepancies.Where(d => d.BlocksConfirmation).ToList();
        // With AllowShortShipment, dispatch goes ahead only if every blocking discrepancy is a
        // shortage. A single blocking discrepancy of another type stops it under any policy.
        var acceptedShort = Policy == ShortShipmentPolicy.AllowShortShipment
                            && blockers.All(d => d.Type == DiscrepancyType.Shortage);
        if (blockers.Count > 0 && !acceptedShort)
            throw new DomainException("shipment.open_discrepancies",
                "Resolve the open discrepancies before dispatch: " + string.Join("; ", blockers.Select(Describe)) + ".");

        // What is on the vehicle leaves the ledger, one movement per line and staging pile.
        foreach (var stop in _stops.Where(s => s.IsActive))
            foreach (var line in stop.Lines)
            {
                // LoadedPortions is also what BuildStops reads. The quantities that leave the
                // ledger are exactly the quantities reported in the facts.
                var groups = LoadedPortions(line.LineNo)
                    .GroupBy(p => p.pick.StagedKey(StockState.Picked).Canonical).ToList();
                for (var i = 0; i < groups.Count; i++)
                {
                    // Dispatch movements start from the Loaded state. Loading moves goods from
                    // Picked to Loaded in place, keeping the staging location.
                    var key = groups[i].First().pick.StagedKey(StockState.Loaded);
                    var groupCodes = groups[i].SelectMany(p => p.codes).ToList();
                    // Dispatch movement ids depend only on the shipment, line and pile index, not
                    // on the time. Re-running dispatch for the same shipment would therefore reuse
                    // ids, which ApplyOrRefuse refuses.
                    var movement = new Movement(OutboundCodes.DerivedId(Id, $"dispatch:{line.LineNo}:{i}"),
                        MovementType.Dispatch, line.ProductId, groups[i].Sum(p => p.qty),
                        key.LocationId, StockState.Loaded, null, null, at, by,
                        key.Lot, key.ExpiryDate, key.AggregateId, key.MarkedCode, taskId: Id,
                        markedCodes: groupCodes.Count > 0 ? groupCodes : null,
                        vehicleId: Route.Vehicle.Id, destination: stop.Destination.Name);
                    ApplyOrRefuse(ledger, movement);
                }
            }

        // Shortages are marked Accepted only after every dispatch movement has applied. A refused
        // movement therefore leaves the discrepancies open.
        foreach (var d in blockers.Where(d => d.Type == DiscrepancyType.Shortage))
            d.Resolve(DiscrepancyResolution.Accepted, by, at, "Отгружено с недостачей по политике отгрузки AllowShortShipment");

        foreach (var stop in _stops.Where(s => s.IsActive)) stop.TransitionTo(OutboundStatus.Shipped);
        TransitionTo(OutboundStatus.Shipped);
        DispatchedAt = at;
        DispatchedBy = by;
        // The facts are frozen at dispatch and kept in state. Facts() returns this copy later; it
        // is never rebuilt.
        _facts = BuildFacts();
        return _facts;
    }

    /// <summary>«пункт разгружен, товар оприходован».</summary>
    public void MarkStopDelivered(int stopSequence, DateTimeOffset at)
    {
        EnsureStatus("shipment.not_shipped", OutboundStatus.Shipped);
        Stop(stopSequence).MarkDelivered(at);
        // Delivering the last active stop moves the whole shipment to Delivered through Reconcile.
        Reconcile(at);
    }

    /// <summary>Facts for the source document, available once the vehicle has left.</summary>
    public ShipmentFacts Facts()
    {
        if (_facts is not null) return _facts;
        throw new DomainException("shipment.not_shipped", $"Shipment {Number} is {Status}; it has not been dispatched.");
    }

    /// <summary>
    /// The facts of a loaded shipment before it leaves: the stops to deliver, the lines
    /// on them and what is on the vehicle for each.
    /// </summary>
    public PreDispatchFacts ReadyFacts(DateTimeOffset at)
    {
        EnsureNotCancelling();

        EnsureStatus("shipment.not_loaded", OutboundStatus.Loaded);
        return new PreDispatchFacts(Id, Number, Documents, Consignor, Route, at, BuildStops());
    }

    // ----------------------------------------------------------------- internals

    private ShipmentFacts BuildFacts() => new(
        Id, Number, Documents, Consignor, Route, DispatchedAt!.Value, DispatchedBy!,
        BuildStops(), Policy,
        _discrepancies
            .Where(d => d.Type == DiscrepancyType.Shortage
                        && d.LineNo is not null).Select(ShortageFact).ToList());

    /// <summary>
    /// Every portion of a line that is on the vehicle, per pick — what both the dispatch
    /// movements and the facts read, so what left names what arrives.
    /// </summary>
    private List<(PickRecord pick, decimal qty, List<string> codes)> LoadedPortions(int lineNo) =>
        _pickList.Where(p => p.LineNo == lineNo && OnVehicle(p) > 0m)
            .Select(p => (p, OnVehicle(p), HeldCodes(p).Where(_loadedCodes.Contains).ToList())).ToList();

    /// <summary>
    /// Facts list only active stops, and for each line only the portions now on the vehicle.
    /// </summary>
    private List<StopFacts> BuildStops() => _stops.Where(s => s.IsActive).Select(stop => new StopFacts(
            stop.Sequence,
            stop.Destination,
            stop.Documents,
            // The stop's own lines — never the shipment's.
            stop.Lines.Select(line =>
            {
                var portions = LoadedPortions(line.LineNo);
                var byCohort = portions
                    .GroupBy(p => (p.pick.Lot, p.pick.ExpiryDate))
                    .Select(g => new ShippedLot(g.Key.Lot,  g.Key.ExpiryDate,
                        g.Sum(p => p.qty), g.SelectMany(p => p.codes).ToList())).ToList();

                // Per-unit entries are built only for individually tracked lines. Quantity lines
                // get null rather than an empty list.
                var units = (line.Tracking == LineTracking.Individual ? portions.SelectMany(p =>
                    p.codes.Select(c => new ShippedUnit(c, p.pick.Lot, p.pick.ExpiryDate,
                        p.pick.ProductionDateOf(c)))) : null)?.ToList();

                return new ShippedLine(line.LineNo, line.ProductId, line.ProductName, line.Gtin,
                    line.Unit, line.Tracking, line.SourceLineRef, line.OrderedQuantity, line.LoadedQuantity,
                    portions.SelectMany(p => p.codes).ToList(), byCohort, line.SourceOrderId, line.SourceOrderNumber, units);
            }).ToList()))
        .ToList();

    private string Describe(Discrepancy d)
    {
        if (d.LineNo is not { } no || Lines.FirstOrDefault(l => l.LineNo == no) is not { } line)
            return $"{d.Type} {d.Quantity}";
        return $"строка {no} «{line.ProductName}» для «{Stop(line.StopSequence).Destination.Name}»: {d.Type} {d.Quantity}";
    }

    /// <summary>
    /// Shortages without a line number are left out before this runs, so LineNo has a value here.
    /// </summary>
    private ShortageFact ShortageFact(Discrepancy d) => new(
        Line(d.LineNo!.Value).StopSequence, d.LineNo.Value, d.Quantity,
            d.ResolvedBy ?? "", d.ResolutionNote ?? d.Note);

    private Allocation AllocationOf(Guid reservationId) =>
        Lines.SelectMany(l => l.Allocations).Single(a => a.ReservationId == reservationId);

    private void EnsureNotCancelling()
    {
        if (IsCancelling)
            throw new DomainException("shipment.cancelling", $"Shipment {Number} is being cancelled ({CancelReason}); its goods only go back to storage now.");
    }

    /// <summary>
    /// Release every reservation still holding a stop's stock, one by one so the ledger's
    /// own bookkeeping stays right.
    /// </summary>
    private static void ReleaseAll(ShipmentStop stop, StockLedger ledger, DateTimeOffset at)
    {
        foreach (var allocation in stop.Lines.SelectMany(l => l.Allocations).Where(a => a.RemainingQuantity > 0m))
        {
            ledger.Release(allocation.ReservationId, at);
            // Unlike a bin shortage, a release on cancel passes 0 as the short amount.
            allocation.MarkReleased(0m);
        }
    }

    /// <summary>The allocation promising that code, and the line it serves; a live promise wins.</summary>
    private (OutboundLine Line, Allocation Allocation)? FindPromised(string code)
    {
        (OutboundLine Line, Allocation Allocation)? released = null;
        foreach (var line in Lines)
            foreach (var allocation in line.Allocations)
                if (allocation.Promises(code))
                {
                    // A live promise is returned at once. A released one is kept only as a
                    // fallback, so callers can tell "allocated but never picked" from "unknown".
                    if (!allocation.IsReleased) return (line, allocation);   // live promise wins
                    released ??= (line, allocation);
                }
        return released;
    }

    private static void ApplyOrRefuse(StockLedger ledger, Movement movement)
    {
        if (!ledger.Apply(movement))
            throw new DomainException("movement.already_applied", $"Movement {movement.Id} was already applied to stock.");
    }

    // ---- journal-replay fold ----

    private void RememberPick(PickRecord pick)
    {
        _picks[pick.EventId] = pick;
        _pickList.Add(pick);
        _journal.Add(pick.EventId);
        // A later pick of a returned code replaces the earlier pick in the map.
        foreach (var code in pick.Codes) _pickedCodes[code] = pick;
    }

    private void RememberLoad(LoadRecord load)
    {
        _loads[load.EventId] = load;
        _loadList.Add(load);
        _journal.Add(load.EventId);
        foreach (var code in load.Codes) _loadedCodes.Add(code);
        foreach (var portion in load.Portions)
            _loadedFromPick[portion.PickEventId] = _loadedFromPick.GetValueOrDefault(portion.PickEventId) + portion.Quantity;
    }

    private void RememberUnload(UnloadRecord unload)
    {
        _unloads[unload.EventId] = unload;
        _unloadList.Add(unload);
        _journal.Add(unload.EventId);
        foreach (var code in unload.Codes) _loadedCodes.Remove(code);
        foreach (var portion in unload.Portions)
            _loadedFromPick[portion.PickEventId] = _loadedFromPick.GetValueOrDefault(portion.PickEventId) - portion.Quantity;
    }

    private void RememberReturn(ReturnRecord ret)
    {
        _returns[ret.EventId] = ret;
        _returnList.Add(ret);
        _journal.Add(ret.EventId);
        // These units are back on the shelf.
        foreach (var code in ret.Codes) _pickedCodes.Remove(code);
        foreach (var p in ret.Portions)
            _returnedFromPick[p.PickEventId] = _returnedFromPick.GetValueOrDefault(p.PickEventId) + p.Quantity;
    }

    /// <summary>
    /// Keep <see cref="OutboundStatus"/> in step with its active stops: the shipment
    /// moves on once every active stop has.
    /// </summary>
    private void Reconcile(DateTimeOffset at)
    {
        var all = _stops.Where(s => s.IsActive).ToList();
        // With no active stops there is nothing to follow, and the status stays as it is.
        if (all.Count == 0) return;

        // The shipment becomes Picked once every active stop is Picked or beyond. Cancelled stops
        // are excluded, so dropping the last waiting stop can complete picking.
        if (Status == OutboundStatus.Picking && all.All(s => OutboundStateMachine.Rank(s.Status) >= OutboundStateMachine.Rank(OutboundStatus.Picked)))
        {
            TransitionTo(OutboundStatus.Picked);
            PickedAt = at;
        }

        // Picked is accepted here as well as Loading. The shipment can then go straight from
        // Picked to Loaded when every stop is confirmed loaded.
        if (Status is OutboundStatus.Loading or OutboundStatus.Picked
            && all.All(s => s.Status == OutboundStatus.Loaded))
        {
            TransitionTo(OutboundStatus.Loaded);
            LoadedAt = at;
        }

        if (Status == OutboundStatus.Shipped && all.All(s => s.Status == OutboundStatus.Delivered))
        {
            TransitionTo(OutboundStatus.Delivered);
            DeliveredAt = at;
        }
    }

    private void AdvanceTo(OutboundStatus to)
    {
        // AdvanceTo is for events that may repeat, such as a second pick. Staying in the same
        // status is allowed without asking the state machine.
        if (Status != to) TransitionTo(to);
    }

    private void TransitionTo(OutboundStatus to)
    {
        if (!OutboundStateMachine.CanTransition(Status, to))
            throw new DomainException("shipment.invalid_transition", $"Shipment {Number}: {Status} → {to} is not allowed.");
        Status = to;
    }

    private void EnsureStatus(string code, params OutboundStatus[] allowed)
    {
        // Membership is checked against the listed statuses only; rank does not matter.
        if (!allowed.Contains(Status))
            throw new DomainException(code, $"Shipment {Number} is {Status}; expected {string.Join(" or ", allowed)}.");
    }
}
