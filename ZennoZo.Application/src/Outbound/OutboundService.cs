/*
 * Drives a shipment from creation through allocation, picking, loading, dispatch, unloading,
 * returns to storage and cancellation. Most operations pass a delegate to MutateAsync, which opens
 * a unit-of-work transaction, reloads the shipment and the location tree, and runs the delegate.
 * The delegate returns a stock ledger and a changed flag. On a change, the ledger's stock changes
 * and the shipment are saved in that same transaction. A ConcurrencyException restarts the whole
 * attempt, for at most five attempts. LedgerAsync gathers the placements, staged stock keys,
 * reservations and marked units that the domain methods check against. An optional entitlements
 * object and dispatch gate add license checks and document hooks.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;
using ZennoZo.Licensing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoZo.Application.Outbound;

/// <summary>
/// Runs a shipment from picking to dispatch. Every operation loads the
/// shipment and the stock it touches, mutates, then persists in one
/// transaction, retrying when a second writer got there first.
/// </summary>
public sealed class OutboundService
{
    /// <summary>Name of the shipping area created for a warehouse that has none.</summary>
    public const string StagingAreaName = "Зона отгрузки";

    private readonly IShipmentRepository shipments;
    private readonly IStockRepository stock;
    private readonly ILocationRepository locations;
    private readonly IProductRepository products;
    private readonly RegulatoryProfileService regulation;
    private readonly IUnitOfWork uow;
    private readonly IClock clock;
    /// <summary>
    /// Optional; when null, no license check is made before creating a shipment or confirming
    /// allocation.
    /// </summary>
    private readonly IEntitlements? entitlements;
    /// <summary>
    /// Optional; when null, dispatch preparation, readiness checks, dispatch verification and
    /// pre-change hooks are all skipped, and every shipment counts as ready.
    /// </summary>
    private readonly IShipmentDispatchGate? gate;

    /// <summary>
    /// Shared completed result for synchronous delegates that changed only the shipment. With no
    /// ledger, MutateAsync saves the shipment but no stock.
    /// </summary>
    private static readonly Task<(StockLedger? Ledger, bool Changed)> Changed =
        Task.FromResult<(StockLedger?, bool)>((null, true));

    /// <summary>
    /// Shared completed result telling MutateAsync to return the loaded shipment without saving
    /// anything.
    /// </summary>
    private static readonly Task<(StockLedger? Ledger, bool Changed)> NoChange =
        Task.FromResult<(StockLedger?, bool)>((null, false));

    /// <summary>
    /// entitlements, when given, gate new shipment work by license.
    /// </summary>
    public OutboundService(IShipmentRepository shipments, IStockRepository stock, ILocationRepository locations,
        IProductRepository products, RegulatoryProfileService regulation, IUnitOfWork uow, IClock clock,
        IEntitlements? entitlements = null, IShipmentDispatchGate? gate = null)
    {
        this.shipments = shipments;
        this.stock = stock;
        this.locations = locations;
        this.products = products;
        this.regulation = regulation;
        this.uow = uow;
        this.clock = clock;
        this.entitlements = entitlements;
        this.gate = gate;
    }

    /// <summary>
    /// Every mutation loads through here, so an unknown id surfaces as DomainException
    /// "shipment.not_found" inside the transaction.
    /// </summary>
    public async Task<Shipment> GetAsync(Guid id, CancellationToken ct = default) =>
        await shipments.FindAsync(id, ct) ?? throw new DomainException("shipment.not_found", "Shipment not found.");

    public Task<Shipment> CreateAsync(CreateShipmentCommand command, CancellationToken ct = default) =>
        uow.InTransactionAsync(async () =>
        {
            // Creation is idempotent on a caller-supplied id. If that id is already stored, the
            // stored shipment is returned as is, with no license check and no comparison against
            // the new command.
            if (command.Id is Guid id && await shipments.FindAsync(id, ct) is { } existing)
            {
                return existing;
            }

            // The license is checked only once it is known that a new shipment will be created.
            entitlements?.EnsureNewWork(LicenseGate.CreateShipment);
            // The whole catalog is loaded once, and every line below is matched against it in
            // memory.
            IReadOnlyList<Product> catalog = await products.ListAsync(ct);
            DateTimeOffset now = clock.UtcNow;
            var stops = new List<StopSpec>();
            foreach (CreateStopCommand stop in command.Stops)
            {
                var lines = new List<OutboundLineSpec>();
                foreach (CreateLineCommand l in stop.Lines)
                {
                    // A product is looked up by ProductId first. If there is no id, or no product
                    // has it, the GTIN is normalized and matched. If neither match succeeds, the
                    // error names the command's line number.
                    Product product = (l.ProductId is Guid pid ? catalog.FirstOrDefault(p => p.Id == pid) : null)
                        ?? (l.Gtin is { } gt && Gtin.TryNormalize(gt, out string g14) ? catalog.FirstOrDefault(p => p.Gtin == g14) : null)
                        ?? throw new DomainException("product.not_found", $"Line {l.LineNo}: product not found.");

                    // An explicit tracking mode on the line wins. Otherwise the regulatory profile
                    // for shipping at the current time decides: Individual reconciliation gives
                    // Individual tracking, and any other mode gives Quantity.
                    LineTracking tracking = l.Tracking ?? (await regulation.ResolveAsync(
                        product, RegulatedOperation.Shipping, now, ct)).ReconciliationMode switch
                        {
                            ReconciliationMode.Individual => LineTracking.Individual,
                            _ => LineTracking.Quantity,
                        };
                    // The product's name, GTIN and unit are placed on the line spec next to its
                    // id, along with the source order references from the command.
                    lines.Add(new OutboundLineSpec(l.LineNo, product.Id, product.Name, product.Gtin,
                        product.Unit, l.Quantity, tracking, l.SourceLineRef, l.SourceOrderId, l.SourceOrderNumber,
                        l.SourceOrderQuantity));
                }

                // Stops keep the sequence numbers and documents given in the command.
                stops.Add(new StopSpec(stop.Sequence, stop.Destination, lines, stop.Documents));
            }

            (Guid? warehouseId, Guid staging) = await StagingAsync(command.WarehouseLocationId, command.StagingLocation, ct);
            // The warehouse and staging come from StagingAsync, which may have just upserted a new
            // staging area in this same transaction.
            var shipment = Shipment.Create(command.Id ?? Guid.NewGuid(), command.Number,
                new RouteInfo(command.Vehicle, command.PlannedDate, command.Driver, command.RouteId, command.Carrier), stops, now,
                command.Documents, command.Consignor, warehouseId, staging, command.Policy);

            // An order may not be promised to more across all its shipments than the
            // order calls for.
            var others = new List<Shipment>();
            // Every stored shipment that shares any source order with the new one is collected, so
            // the order cap sees all promises against those orders.
            foreach (string orderId in shipment.SourceOrderIds)
            {
                others.AddRange(await shipments.ListByOrderAsync(orderId, ct));
            }

            // Any stored copy with this shipment's id is dropped so the new shipment is counted
            // exactly once. The save below happens only after this check has run.
            OrderQuantityCap.Ensure(others.Where(o => o.Id != shipment.Id).Append(shipment));

            // The shipment is saved inside the transaction that also holds any staging area
            // created above.
            await shipments.SaveAsync(shipment, ct);
            return shipment;
        }, ct);

    /// <summary>
    /// What one order's goods are promised to, across every shipment of it.
    /// </summary>
    public async Task<IReadOnlyList<OrderLineUse>> OrderUsesAsync(string sourceOrderId, CancellationToken ct = default) =>
        OrderQuantityCap.Uses(await shipments.ListByOrderAsync(sourceOrderId, ct))
            .Where(u => u.OrderId == sourceOrderId)
            .ToList();

    /// <summary>
    /// Moves an allocation to another line or shipment in one transaction; a move
    /// already applied is not repeated.
    /// </summary>
    public async Task<(Shipment From, Shipment To)> MoveAllocationAsync(Guid shipmentId,
        Guid reservationId, MoveAllocationCommand command, CancellationToken ct = default)
    {
        // With no target shipment, the move stays inside the source shipment, for example onto
        // another line.
        Guid targetId = command.ToShipmentId ?? shipmentId;
        // Same retry scheme as MutateAsync: five attempts in total, and a sixth
        // ConcurrencyException is not caught but propagates.
        int attempt = 1;
        while (true)
        {
            try
            {
                return await uow.InTransactionAsync(async () =>
                {
                    // Both shipments are reloaded on every attempt, so a retry never works on
                    // state left over from a failed transaction.
                    Shipment from = await GetAsync(shipmentId, ct);
                    // When source and target are the same shipment, one instance serves as both,
                    // so its changes land on one object and it is saved once.
                    Shipment to = targetId != from.Id ? await GetAsync(targetId, ct) : from;
                    // MoveId serves as the reservation id of the moved allocation on the target.
                    // If an allocation with that id already exists, the move has already been
                    // applied, so both shipments are returned unsaved.
                    if (to.Lines.SelectMany(l => l.Allocations).Any(a => a.ReservationId == command.MoveId))
                    {
                        return (from, to);
                    }

                    // The source line is the one holding an allocation with the given reservation
                    // id.
                    OutboundLine line = from.Lines.FirstOrDefault(l => l.Allocations.Any(a => a.ReservationId == reservationId))
                        ?? throw new DomainException("allocation.not_found", "Allocation not found.");
                    // An explicit ToLineNo wins. Within one shipment, the default is the same
                    // line. Across shipments, the target line is the one with the same
                    // OrderLineKey, so order line A-3 on shipment X moves onto the A-3 line of
                    // shipment Y. With no key or no match, the caller must name the line.
                    int targetLine = command.ToLineNo ?? (to != from
                        ? line.OrderLineKey is { } key
                          && to.Lines.FirstOrDefault(l => l.OrderLineKey == key) is { } onto
                              ? onto.LineNo
                              : throw new DomainException("reallocation.target_line_required",
                                  $"Name the line of {to.Number} the allocation goes to.")
                        : line.LineNo);

                    // Codes are reduced to their identities for lookups, while the raw command
                    // codes still go to the domain method.
                    List<string> codes = (command.Codes ?? Array.Empty<string>()).Select(OutboundCodes.Identity).ToList();
                    // The ledger covers both shipments, which LedgerAsync de-duplicates when they
                    // are the same one, plus the target placement, so its stock is present even
                    // though nothing is allocated there yet.
                    StockLedger ledger = await LedgerAsync(new[] { from, to }, codes, command.ToPlacementId is { } p ? new[] { p } : Array.Empty<Guid>(), ct, null);
                    // Active reservations of the codes held by any third shipment. Holdings of the
                    // two shipments taking part in the move are excluded, so they cannot block
                    // their own move.
                    OutboundCodeRegistry others = codes.Count == 0
                        ? OutboundCodeRegistry.Empty
                        : new OutboundCodeRegistry((await shipments.ActiveCodeReservationsAsync(codes, ct))
                            .Where(r => r.ShipmentId != from.Id && r.ShipmentId != to.Id));

                    // MoveAllocation changes both shipments and records the stock effects in the
                    // ledger.
                    from.MoveAllocation(reservationId, command.Quantity, command.Codes, to, targetLine, command.ToPlacementId,
                        command.MoveId, ledger, clock.UtcNow, others);

                    // Stock changes are written before the shipments, all within this transaction.
                    await stock.SaveAsync(ledger.ChangedPlacements, ledger.ChangedReservations,
                        ledger.AppliedMovements, ledger.ChangedMarkedUnits, ledger.DepartedMarkedUnits, ct);
                    await shipments.SaveAsync(from, ct);
                    // When the move stays inside one shipment, the single instance was already
                    // saved above.
                    if (to != from)
                    {
                        await shipments.SaveAsync(to, ct);
                    }

                    return (from, to);
                }, ct);
            }
            catch (ConcurrencyException) when (attempt++ < 5)
            {
            }
        }
    }

    /// <summary>
    /// Reserves stock at one placement for a shipment line.
    /// </summary>
    public Task<Shipment> AllocateAsync(Guid shipmentId, Guid reservationId, int lineNo, Guid placementId,
        decimal quantity, IReadOnlyList<string>? codes, CancellationToken ct = default) =>
        MutateAsync(shipmentId, async (shipment, _) =>
        {
            // Scanned codes are normalized to identities for the marked-unit and code-reservation
            // lookups.
            var ids = (codes ?? Array.Empty<string>()).Select(OutboundCodes.Identity).ToList();
            // The chosen placement is added to the ledger, since the shipment may hold no
            // allocation there yet.
            StockLedger ledger = await LedgerAsync(shipment, ids, new[] { placementId }, ct);
            // The domain receives the raw codes plus the holdings of other shipments, so it can
            // reject codes that are already promised elsewhere.
            shipment.Allocate(reservationId, lineNo, placementId, quantity, ledger, clock.UtcNow, codes,
                await OthersAsync(shipment, ids, ct));

            // Any change made by Allocate is reported, so the ledger and the shipment are saved.
            return (ledger, true);
        }, ct);

    /// <summary>
    /// Allocates stock for every under-allocated line, closest
    /// expiry first, only from where the shipment is allowed to go — so the
    /// manager need not work every goods cell by hand.
    /// </summary>
    public Task<Shipment> AutoAllocateAsync(Guid shipmentId, CancellationToken ct = default) =>
        MutateAsync(shipmentId, async (shipment, tree) =>
        {
            // Every candidate's stock is loaded before anything is promised, so
            // allocation never hits the store mid-way.
            var candidates = new List<StockPlacement>();
            // The lines short of stock decide which products' placements are loaded.
            IReadOnlyList<OutboundLine> shortfall = shipment.UnderAllocatedLines;
            // One stock query is made per distinct product, not per line.
            foreach (Guid productId in shortfall.Select(l => l.ProductId).Distinct())
            {
                IReadOnlyList<StockPlacement> onHand = await stock.ListPlacementsAsync(productId, ct: ct);
                // A candidate must be in Available state, in a location with Storage purpose that
                // the tree sees as effectively active, and inside the shipment's warehouse. A
                // shipment with no warehouse accepts any such location.
                candidates.AddRange(onHand.Where(p =>
                    p.State == StockState.Available &&
                    tree.PurposeOf(p.LocationId) == LocationPurpose.Storage &&
                    tree.IsEffectivelyActive(p.LocationId) &&
                    (shipment.WarehouseLocationId is not Guid root || tree.IsWithin(p.LocationId, root))));
            }

            // A ledger over all candidates lets each allocation see what earlier allocations in
            // this run already took.
            StockLedger ledger = await LedgerAsync(shipment, Array.Empty<string>(),
                candidates.Select(p => p.Id).ToList(), ct);
            foreach (OutboundLine line in shipment.UnderAllocatedLines)
            {
                // Only the filtered candidates for this line's product that still have stock
                // available in the ledger are used. Placements with no expiry date sort last.
                IOrderedEnumerable<StockPlacement> byExpiry = ledger.Placements
                    .Where(p => candidates.Any(c => c.Id == p.Id) && p.ProductId == line.ProductId && p.Available > 0)
                    .OrderBy(p => p.ExpiryDate ?? DateOnly.MaxValue);
                // Equal expiries fall back to the location code, ignoring case. ToList fixes the
                // order before the allocations below change the ledger.
                foreach (StockPlacement placement in byExpiry.ThenBy(p => tree.Find(p.LocationId)?.Code, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    // The need is read again for each placement because Allocate reduces it. For a
                    // need of 10 against placements with 4 and 8 available, the run takes 4, then
                    // 6, then stops.
                    decimal need = line.UnallocatedQuantity;
                    if (need <= 0)
                    {
                        break;
                    }

                    decimal take = Math.Min(need, placement.Available);
                    if (line.Tracking == LineTracking.Individual)
                    {
                        // Individually tracked lines take whole units only. A need of 2.5 takes 2,
                        // and a placement with 0.6 available yields 0.
                        take = decimal.Truncate(take);
                    }

                    // A zero take moves on to the next placement rather than ending the line.
                    if (take <= 0)
                    {
                        continue;
                    }

                    // The reservation id derives from the line and its allocation count,
                    // so a retried run produces the same id.
                    shipment.Allocate(
                        OutboundCodes.DerivedId(shipment.Id, "auto:" + line.LineNo.ToString() + ":" + line.Allocations.Count),
                        line.LineNo, placement.Id, take, ledger, clock.UtcNow, codes: null, otherShipments: null);
                }
            }

            // The ledger is returned even if no line found stock.
            return (ledger, true);
        }, ct);

    /// <summary>
    /// Confirms the shipment's allocation.
    /// </summary>
    public Task<Shipment> ConfirmAllocationAsync(Guid shipmentId, CancellationToken ct = default) =>
        MutateAsync(shipmentId, (shipment, _) =>
        {
            // Only a planned shipment is confirmed. Any other status returns it untouched, so a
            // repeated confirm neither fails nor needs a license.
            if (shipment.Status != OutboundStatus.Planned)
            {
                // A shipment that is not Planned is returned without saving and without a license
                // check.
                return NoChange;
            }

            // The license is checked only when a confirmation will actually happen.
            entitlements?.EnsureNewWork(LicenseGate.ReleaseShipment);
            shipment.ConfirmAllocation(clock.UtcNow);
            // Confirming allocation changes only the shipment, so no ledger is returned.
            return Changed;
        }, ct);

    /// <summary>
    /// Records goods picked from a bin.
    /// </summary>
    public async Task<(Shipment Shipment, PickRecord Record)> PickAsync(Guid shipmentId, PickCommand command,
        Guid deviceId, string actor, CancellationToken ct = default)
    {
        // Set by the delegate, either from a replayed pick or from a new one. A retried attempt
        // overwrites it, so the value returned comes from the attempt that committed.
        PickRecord? record = null;
        Shipment shipment = await MutateAsync(shipmentId, async (s, tree) =>
        {
            // A pick whose EventId is already recorded is a replay. Its stored record is returned
            // and nothing is saved.
            if (s.Picks.FirstOrDefault(p => p.EventId == command.EventId) is { } replay)
            {
                record = replay;
                return (null, false);
            }

            // The bin reference may be a location GUID or a scanned code.
            Location bin = Resolve(tree, command.Location);
            Guid? staging = command.Staging is null ? null : Resolve(tree, command.Staging).Id;
            var ids = (command.Codes ?? Array.Empty<string>()).Select(OutboundCodes.Identity).ToList();
            // Marked units are looked up first because they steer which allocation, and so which
            // placement, the pick takes from.
            IReadOnlyList<MarkedUnit> units = await stock.FindMarkedUnitsAsync(ids, ct);
            Guid placementId = PlacementForPick(s, command, bin, units);

            // Passing the pick's staging brings its staged keys into the ledger even if that
            // staging is not the shipment's own.
            StockLedger ledger = await LedgerAsync(s, ids, new[] { placementId }, ct, staging);
            var input = new PickInput(command.EventId, command.StopSequence, placementId, actor, clock.UtcNow,
                command.LineNo, command.Quantity, command.Codes, deviceId, staging);
            // Other shipments' active holdings of the scanned codes let the domain refuse a unit
            // promised elsewhere.
            OutboundCodeRegistry others = await OthersAsync(s, ids, ct);
            record = s.Pick(input, ledger, others);
            return (ledger, true);
        }, ct);
        // Both paths of the delegate set the record before MutateAsync returns normally, so it is
        // not null here.
        return (shipment, record!);
    }

    /// <summary>
    /// Records a short found at the bin.
    /// </summary>
    public Task<Shipment> ReportShortAtBinAsync(Guid shipmentId, Guid reservationId, CancellationToken ct = default) =>
        MutateAsync(shipmentId, async (s, _) =>
        {
            // Empty extras give a ledger built only from the shipment's own allocations, picks and
            // staging.
            StockLedger ledger = await LedgerAsync(s, Array.Empty<string>(), Array.Empty<Guid>(), ct);
            s.ReportShortAtBin(reservationId, ledger, clock.UtcNow);
            return (ledger, true);
        }, ct);

    public Task<Shipment> FinishPickingAsync(Guid shipmentId, int stopSequence, string actor,
        CancellationToken ct = default) =>
        MutateAsync(shipmentId, async (s, _) =>
        {
            // A stop already at or past Picked is left untouched, so a repeated finish does
            // nothing.
            if (OutboundStateMachine.Rank(s.Stop(stopSequence).Status) >= OutboundStateMachine.Rank(OutboundStatus.Picked))
            {
                return (null, false);
            }

            // The ledger lets finishing the stop settle the stock its picks left behind.
            StockLedger ledger = await LedgerAsync(s, Array.Empty<string>(), Array.Empty<Guid>(), ct);
            s.FinishPicking(stopSequence, ledger, actor, clock.UtcNow);
            return (ledger, true);
        }, ct);

    /// <summary>
    /// Records goods loaded in the warehouse yard onto a vehicle.
    /// </summary>
    public async Task<(Shipment Shipment, LoadRecord Record)> LoadAsync(Guid shipmentId, LoadCommand command,
        Guid deviceId, string actor, CancellationToken ct = default)
    {
        // Same replay pattern as PickAsync, keyed on the load's EventId.
        LoadRecord? record = null;
        Shipment shipment = await MutateAsync(shipmentId, async (s, tree) =>
        {
            if (s.Loads.FirstOrDefault(l => l.EventId == command.EventId) is { } replay)
            {
                record = replay;
                return (null, false);
            }

            // An optional staging reference names where the goods are loaded from. It is null when
            // none is given.
            Guid? source = command.Staging is null ? null : Resolve(tree, command.Staging).Id;
            StockLedger ledger = await LedgerAsync(s, Array.Empty<string>(), Array.Empty<Guid>(), ct);
            var input = new LoadInput(command.EventId, command.StopSequence, command.Vehicle, actor, clock.UtcNow,
                command.LineNo, command.Quantity, command.Codes, command.OutOfSequenceReason, deviceId, source);
            // The domain records the load against the ledger and returns the record that is
            // returned to the caller.
            record = s.Load(input, ledger);
            return (ledger, true);
        }, ct);
        return (shipment, record!);
    }

    /// <summary>
    /// Confirms a stop as fully loaded.
    /// </summary>
    public Task<Shipment> ConfirmStopLoadedAsync(Guid shipmentId, int stopSequence,
        CancellationToken ct = default) =>
        MutateAsync(shipmentId, (s, _) =>
        {
            // A stop already at or past Loaded is returned unsaved.
            if (OutboundStateMachine.Rank(s.Stop(stopSequence).Status) >= OutboundStateMachine.Rank(OutboundStatus.Loaded))
            {
                return NoChange;
            }

            s.ConfirmStopLoaded(stopSequence, clock.UtcNow);
            return Changed;
        }, ct);

    /// <summary>
    /// Closes a shipment whose goods are on a vehicle.
    /// </summary>
    public async Task<(Shipment Shipment, ShipmentFacts Facts)> DispatchAsync(Guid shipmentId,
        string actor, CancellationToken ct = default)
    {
        // the gate prepares outside the inventory transaction, so a failure
        // there never holds the transaction or its stock locks
        if (gate is not null && await shipments.FindAsync(shipmentId, ct) is { Status: OutboundStatus.Loaded } waybillInput)
        {
            // Preparation runs only for a shipment that is already Loaded. It reads the shipment
            // outside the transaction, so its view may predate the state checked inside.
            await gate.PrepareAsync(waybillInput, ct);
        }

        // The dispatch itself is retried like any other mutation. Preparation above is not
        // repeated on retry.
        Shipment saved = await MutateAsync(shipmentId, async (shipment, _) =>
        {
            // An already shipped or delivered shipment returns unsaved, without consulting the
            // gate.
            if (shipment.Status is OutboundStatus.Shipped or OutboundStatus.Delivered)
            {
                return (null, false);
            }

            // Readiness is rechecked inside the transaction. A refusal throws with the gate's code
            // and message, falling back to defaults when they are null.
            if (gate is not null && await gate.ReadinessAsync(shipment, ct) is { Allowed: false } readiness)
            {
                throw new DomainException(readiness.Code ?? "shipment.not_ready",
                    readiness.Message ?? "Документы для отправки ещё не готовы.");
            }

            // The ledger covers the stock that dispatch moves off the shipment's placements.
            StockLedger ledger = await LedgerAsync(shipment, Array.Empty<string>(), Array.Empty<Guid>(), ct);
            // Dispatch produces the facts the gate then verifies against.
            ShipmentFacts prepared = shipment.Dispatch(actor, clock.UtcNow, ledger);
            if (gate is not null)
            {
                // Verification runs before MutateAsync saves anything, so a throw here leaves the
                // dispatch unsaved.
                await gate.VerifyDispatchedAsync(shipment, prepared, ct);
            }

            // The final return prefers the dispatch facts stored under the shipment's id and
            // recomputes them from the saved shipment only when none are found.
            return (ledger, true);
        }, ct);

        // the facts stored at dispatch, when there are any, rather than ones
        // recomputed from the dispatched shipment
        return (saved, await shipments.FindDispatchFactsAsync(shipmentId, ct) ?? saved.Facts());
    }

    /// <summary>
    /// Resolves a detected discrepancy of the shipment.
    /// </summary>
    public Task<Shipment> ResolveDiscrepancyAsync(Guid shipmentId, Guid discrepancyId,
        DiscrepancyResolution resolution, string actor, string? note, CancellationToken ct = default) =>
        MutateAsync(shipmentId, (s, _) =>
        {
            // No idempotency check is made here; the domain method decides whether the resolution
            // is allowed.
            s.ResolveDiscrepancy(discrepancyId, resolution, actor, clock.UtcNow, note);
            return Changed;
        }, ct);

    public Task<Shipment> CancelAsync(Guid shipmentId, string reason, string? actor = null, CancellationToken ct = default) =>
        MutateAsync(shipmentId, async (s, _) =>
        {
            // A shipment already cancelled, or in the middle of cancelling, is returned unsaved.
            if (s.Status == OutboundStatus.Cancelled || s.IsCancelling)
            {
                return (null, false);
            }

            // The gate is told before the change is made. With no actor given, "admin" is passed.
            await BeforeChangeAsync(s, "Отменить рейс", actor ?? "admin", ct);
            StockLedger ledger = await LedgerAsync(s, Array.Empty<string>(), Array.Empty<Guid>(), ct);
            // Cancellation releases stock through the ledger, which is then saved with the
            // shipment.
            s.Cancel(reason, ledger, clock.UtcNow, actor);
            return (ledger, true);
        }, ct);

    /// <summary>
    /// Records goods unloaded from the vehicle.
    /// </summary>
    public async Task<(Shipment Shipment, UnloadRecord Record)> UnloadAsync(Guid shipmentId, UnloadCommand command,
        Guid deviceId, string actor, CancellationToken ct = default)
    {
        // Same replay pattern as PickAsync, keyed on the unload's EventId.
        UnloadRecord? record = null;
        Shipment shipment = await MutateAsync(shipmentId, async (s, tree) =>
        {
            if (s.Unloads.FirstOrDefault(u => u.EventId == command.EventId) is { } replay)
            {
                record = replay;
                return (null, false);
            }

            // A vehicle is checked only when one is given. The comparison is done by the route's
            // vehicle, and the error message shows its plate.
            if (!string.IsNullOrWhiteSpace(command.Vehicle) && !s.Route.Vehicle.Matches(command.Vehicle))
            {
                throw new DomainException("unload.wrong_vehicle",
                    $"Shipment {s.Number} is on vehicle {s.Route.Vehicle.Plate}, not {command.Vehicle}.");
            }

            // The gate hook runs after the vehicle check and before any stock is loaded.
            await BeforeChangeAsync(s, "Выгрузить товар из машины", actor, ct);
            Guid? source = command.Staging is null ? null : Resolve(tree, command.Staging).Id;
            StockLedger ledger = await LedgerAsync(s, Array.Empty<string>(), Array.Empty<Guid>(), ct);
            var input = new UnloadInput(command.EventId, command.StopSequence, actor, clock.UtcNow,
                command.LineNo, command.Quantity, command.Codes, deviceId, source, command.Reason);
            // Returns the unload record built by the domain.
            record = s.Unload(input, ledger);
            return (ledger, true);
        }, ct);
        return (shipment, record!);
    }

    /// <summary>
    /// Returns goods from the yard to a storage cell.
    /// </summary>
    public async Task<(Shipment Shipment, ReturnRecord Record)> ReturnToStorageAsync(Guid shipmentId,
        ReturnToStorageCommand command, Guid? deviceId, string actor, CancellationToken ct = default)
    {
        // Same replay pattern as PickAsync, keyed on the return's EventId.
        ReturnRecord? record = null;
        Shipment shipment = await MutateAsync(shipmentId, async (s, tree) =>
        {
            if (s.Returns.FirstOrDefault(r => r.EventId == command.EventId) is { } replay)
            {
                record = replay;
                return (null, false);
            }

            // The gate hook runs before the target cell is resolved.
            await BeforeChangeAsync(s, "Вернуть товар на хранение", actor, ct);
            // The target storage cell may be a GUID or a code. An unknown one throws before any
            // stock is read.
            Location target = Resolve(tree, command.Location);
            Guid? source = command.Staging is null ? null : Resolve(tree, command.Staging).Id;
            // The list overload is used to pass the return target, so each pick's Available key at
            // that cell joins the ledger.
            StockLedger ledger = await LedgerAsync(new[] { s }, Array.Empty<string>(), Array.Empty<Guid>(), ct, source, target.Id);
            var input = new ReturnInput(command.EventId, target.Id, actor, clock.UtcNow, command.StopSequence,
                command.LineNo, command.Quantity, command.Codes, source, deviceId, command.KeepReserved, command.Reason);
            // KeepReserved and Reason travel with the input, and the domain decides how the stock
            // is restored.
            record = s.ReturnToStorage(input, ledger);
            return (ledger, true);
        }, ct);
        return (shipment, record!);
    }

    public Task<Shipment> MarkStopDeliveredAsync(Guid shipmentId, int stopSequence, CancellationToken ct = default) =>
        MutateAsync(shipmentId, (s, _) =>
        {
            // Only an exact Delivered status counts as already done here, unlike the rank checks
            // used for picking and loading.
            if (s.Stop(stopSequence).Status == OutboundStatus.Delivered)
            {
                return NoChange;
            }

            // Delivery changes only the shipment, so no ledger is returned.
            s.MarkStopDelivered(stopSequence, clock.UtcNow);
            return Changed;
        }, ct);

    /// <summary>
    /// Whether a formed shipment's documents are ready.
    /// </summary>
    /// <remarks>Always ready without a configured gate, for a shipment that is not
    /// loaded, or for one being cancelled.</remarks>
    public async Task<DispatchReadiness> DispatchReadinessAsync(Shipment shipment, CancellationToken ct = default) =>
        gate is null || shipment.Status != OutboundStatus.Loaded || shipment.IsCancelling
            ? DispatchReadiness.Yes
            : await gate.ReadinessAsync(shipment, ct);

    /// <summary>
    /// Runs the gate's pre-change hook for shipments still in progress.
    /// </summary>
    private async Task BeforeChangeAsync(Shipment s, string change, string actor, CancellationToken ct)
    {
        // Shipped, delivered and cancelled shipments skip the hook, as does a service with no
        // gate.
        if (gate is not null && s.Status is not (OutboundStatus.Shipped or OutboundStatus.Delivered or OutboundStatus.Cancelled))
        {
            await gate.BeforeChangeAsync(s, change, actor, ct);
        }
    }

    /// <summary>
    /// Loads the shipment in a fresh transaction, converting the optimistic
    /// conflict into a retry.
    /// </summary>
    private async Task<Shipment> MutateAsync(Guid shipmentId,
        Func<Shipment, LocationTree, Task<(StockLedger? Ledger, bool Changed)>> work, CancellationToken ct)
    {
        // The attempt count is checked and incremented in the exception filter. The fifth
        // ConcurrencyException is not caught and propagates to the caller.
        int attempt = 1;
        while (true)
        {
            try
            {
                // Each attempt runs in a fresh transaction and reloads everything, so work may run
                // up to five times and must rely only on what it reloads.
                return await uow.InTransactionAsync(async () =>
                {
                    Shipment shipment = await GetAsync(shipmentId, ct);
                    // The tree is built from every location and handed to the work for resolving
                    // references and filtering.
                    var tree = new LocationTree(await locations.ListAsync(ct));
                    (StockLedger? ledger, bool changed) = await work(shipment, tree);
                    // An unchanged result returns the loaded shipment without writing anything.
                    if (!changed)
                    {
                        return shipment;
                    }

                    // A changed result with no ledger, such as Changed, saves the shipment alone.
                    if (ledger is not null)
                    {
                        // The applied movements are saved in the same transaction as the shipment.
                        await stock.SaveAsync(ledger.ChangedPlacements, ledger.ChangedReservations,
                            ledger.AppliedMovements, ledger.ChangedMarkedUnits, ledger.DepartedMarkedUnits, ct);
                    }

                    // The shipment is written after its stock, in the same transaction.
                    await shipments.SaveAsync(shipment, ct);
                    return shipment;
                }, ct);
            }
            catch (ConcurrencyException) when (attempt++ < 5)
            {
            }
        }
    }

    /// <summary>
    /// Loads the stock a shipment's allocations touch — its own placements, the
    /// staging placements, and any explicitly extra.
    /// </summary>
    private Task<StockLedger> LedgerAsync(Shipment s, IEnumerable<string> extraCodes, IEnumerable<Guid> extraPlacements,
        CancellationToken ct, Guid? staging = null) =>
        LedgerAsync(new[] { s }, extraCodes, extraPlacements, ct, staging);

    /// <summary>
    /// Builds the StockLedger that domain methods check and change. Each shipment appears once, and
    /// every placement, reservation and marked unit a later step may touch is preloaded.
    /// </summary>
    private async Task<StockLedger> LedgerAsync(IReadOnlyList<Shipment> list, IEnumerable<string> extraCodes,
        IEnumerable<Guid> extraPlacements, CancellationToken ct, Guid? staging = null, Guid? returnTarget = null)
    {
        // De-duplicates by id, so a shipment passed twice adds its allocations and picks only
        // once.
        list = list.DistinctBy(s => s.Id).ToList();
        // Locations are listed again here, independent of any tree the caller already holds.
        IReadOnlyList<Location> all = await locations.ListAsync(ct);
        var tree = new LocationTree(all);
        // Allocations of all the shipments are gathered, because their placements and reservations
        // make up the ledger's core.
        var allocations = list.SelectMany(s => s.Lines.SelectMany(l => l.Allocations)).ToList();
        // Keyed by id, so a placement returned by both the id lookup and the key lookup below is
        // kept once.
        var placements = new Dictionary<Guid, StockPlacement>();
        foreach (StockPlacement p in await stock.FindPlacementsByIdAsync(
                     allocations.Select(a => a.PlacementId).Concat(extraPlacements), ct))
        {
            // Extra placements are looked up together with the allocated ones.
            placements[p.Id] = p;
        }

        // The stagings are each shipment's staging plus the optional extra one, with nulls dropped
        // and duplicates removed.
        List<Guid> stagings = list.Select(s => s.StagingLocationId).Append(staging).OfType<Guid>().Distinct().ToList();

        var picks = list.SelectMany(s => s.Picks).ToList();
        // For every pick, the picked, quarantined and loaded staged keys are loaded, and for every
        // placement at every staging the picked and quarantined ones. This means the stock a later
        // step moves into or out of is already present in the ledger.
        IEnumerable<StockKey> ledgerKeys =
            picks.SelectMany(p => new[] { p.StagedKey(StockState.Picked), p.StagedKey(StockState.Quarantine), p.StagedKey(StockState.Loaded) })
                .Concat(
                    placements.Values.SelectMany(p => stagings.SelectMany(st => new[] { p.Key.At(st, StockState.Picked), p.Key.At(st, StockState.Quarantine) })))
                .Concat(returnTarget is Guid bin
                    ? picks.Select(p => p.StagedKey(StockState.Picked).At(bin, StockState.Available))
                    : Array.Empty<StockKey>());
        // The key sequence is materialized once, so the lookup below receives a fixed list.
        List<StockKey> keys = ledgerKeys.ToList();

        // Placements found by key join the same dictionary, replacing any copy already loaded by
        // id.
        foreach (StockPlacement p in await stock.FindPlacementsAsync(keys, ct))
        {
            placements[p.Id] = p;
        }

        // Only reservations behind the shipments' allocations are loaded.
        IReadOnlyList<Reservation> reservations = await stock.FindReservationsAsync(
            allocations.Select(a => a.ReservationId), ct);
        // Marked units are loaded for the shipments' active code reservations plus any extra codes
        // from the command.
        IEnumerable<string> markedCodes = list
            .SelectMany(s => s.CodeReservations.Where(r => r.IsActive).Select(r => r.Code))
            .Concat(extraCodes);
        IReadOnlyList<MarkedUnit> markedUnits = await stock.FindMarkedUnitsAsync(markedCodes, ct);
        return new StockLedger(tree, placements.Values, reservations, null, markedUnits);
    }

    /// <summary>
    /// The active reservations of the given codes held by other shipments
    /// than this one.
    /// </summary>
    private async Task<OutboundCodeRegistry> OthersAsync(Shipment s, IReadOnlyList<string> codes,
        CancellationToken ct) =>
        codes.Count == 0
            ? OutboundCodeRegistry.Empty
            : new OutboundCodeRegistry((await shipments.ActiveCodeReservationsAsync(codes, ct))
                .Where(r => r.ShipmentId != s.Id));

    // The placement a pick takes from. With a scanned code: the allocation at the
    // cell that promises it, else one of the same product, lot and expiry not bound
    // to codes. Without codes: an allocation at the cell covering the quantity,
    // else any allocation there.
    private static Guid PlacementForPick(Shipment s, PickCommand command, Location bin, IReadOnlyList<MarkedUnit> units)
    {
        // Remaining allocations at the scanned bin on the given stop, limited to one line when the
        // command names it.
        var atCell = s.Stop(command.StopSequence).Lines
            .Where(l => command.LineNo is not { } wanted || l.LineNo == wanted)
            .SelectMany(l => l.Allocations.Where(a => a.LocationId == bin.Id && a.RemainingQuantity > 0)
                .Select(a => (Line: l, Alloc: a))).ToList();

        // Only the first marked unit found steers the choice of placement.
        if (units.Count > 0)
        {
            MarkedUnit unit = units[0];
            // FirstOrDefault on a value tuple yields a default tuple whose Alloc is null, so each
            // miss falls through to the next rule.
            Allocation? promised = atCell.FirstOrDefault(x => x.Alloc.Promises(unit.CodeIdentity)).Alloc
                ?? atCell.FirstOrDefault(x => x.Line.ProductId == unit.ProductId
                    && x.Alloc.Lot == unit.Lot && x.Alloc.ExpiryDate == unit.ExpiryDate && !x.Alloc.IsCodeBound).Alloc;
            if (promised is not null)
            {
                return promised.PlacementId;
            }
        }
        else if (command.Codes is not { Count: > 0 }
                 && (atCell.FirstOrDefault(x => x.Alloc.RemainingQuantity >= command.Quantity).Alloc
                     ?? atCell.FirstOrDefault().Alloc) is { } any)
        {
            // With no units and no codes, an allocation at the cell whose remaining quantity
            // covers the pick is preferred; otherwise the first one there is used.
            return any.PlacementId;
        }

        // This is reached when scanned codes matched no allocation, or when nothing remains at the
        // cell. It takes any allocation of the whole shipment at this bin, on any stop and even if
        // fully used, and fails when there is none.
        Allocation fallback = s.Lines.SelectMany(l => l.Allocations).FirstOrDefault(a => a.LocationId == bin.Id)
            ?? throw new DomainException("pick.not_allocated_here",
                $"Nothing of shipment {s.Number} is reserved at {bin.Code}.");
        return fallback.PlacementId;
    }

    /// <summary>
    /// A reference that parses as a GUID is looked up by id, and anything else by code. The error
    /// message shows the code in normalized form.
    /// </summary>
    private static Location Resolve(LocationTree tree, string reference)
    {
        Location? found = Guid.TryParse(reference, out Guid id) ? tree.Find(id) : tree.FindByCode(reference);
        return found ?? throw new DomainException("location.not_found",
            $"No location with code «{Location.NormalizeScannedCode(reference)}».");
    }

    /// <summary>
    /// Resolves the warehouse and its shipping staging location, creating
    /// the staging area when the warehouse has none (<see cref="StagingAreaName"/>).
    /// </summary>
    private async Task<(Guid? WarehouseId, Guid StagingId)> StagingAsync(Guid? warehouseId, string? stagingRef, CancellationToken ct)
    {
        IReadOnlyList<Location> all = await locations.ListAsync(ct);
        var tree = new LocationTree(all.ToList());
        // An explicitly named staging location must have Shipping purpose. The warehouse is then
        // taken from the argument or derived from the staging's place in the tree.
        if (stagingRef is not null)
        {
            Location named = Resolve(tree, stagingRef);
            if (tree.PurposeOf(named.Id) != LocationPurpose.Shipping)
            {
                throw new DomainException("shipment.staging_not_shipping", named.Code + " is not a shipping (staging) location.");
            }

            return (warehouseId ?? tree.WarehouseOf(named.Id), named.Id);
        }

        // Only active locations of warehouse kind count when picking a warehouse implicitly.
        List<Location> warehouses = all.Where(l => l.Kind == LocationKind.Warehouse && l.IsActive).ToList();
        // A named warehouse id must exist in the tree. Without one, exactly one active warehouse
        // is required, and zero or several raise "shipment.warehouse_required".
        Location warehouse = warehouseId is Guid w
            ? tree.Find(w) ?? throw new DomainException("location.not_found", "The shipment's warehouse location is missing.")
            : warehouses.Count == 1 ? warehouses[0]
                : throw new DomainException("shipment.warehouse_required",
                    "Name the warehouse or the staging location of the shipment.");

        // Use an active shipping location under this warehouse; otherwise create
        // one with code "<warehouse.Code>-SHIP".
        if (tree.Subtree(warehouse.Id)
                .Where(l => tree.PurposeOf(l.Id) == LocationPurpose.Shipping && tree.IsEffectivelyActive(l.Id))
                .OrderByDescending(l => l.Kind).ThenBy(l => l.Code, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault() is { } existing)
        {
            // Among the matching locations, the one with the highest Kind value wins, then the
            // lowest code ignoring case.
            return (warehouse.Id, existing.Id);
        }

        // The new zone is created under the warehouse with Shipping purpose, so a later call finds
        // and reuses it.
        Location area = warehouse.AddChild(Guid.NewGuid(), LocationKind.Zone, warehouse.Code + "-SHIP",
            StagingAreaName, LocationPurpose.Shipping);
        // The upsert runs inside the caller's transaction, the one CreateAsync opens, so the area
        // is stored only together with the shipment.
        await locations.UpsertAsync(area, ct);
        return (warehouse.Id, area.Id);
    }
}
