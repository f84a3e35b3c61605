using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Sync;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Receiving;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;
using ZennoZo.Licensing;

namespace ZennoZo.Application.Warehouse;

/// <summary>
/// Runs one document receipt (прихідний ордер): count the goods line by
/// line, finish and confirm the receipt, put the goods away on the shelf
/// and hand the confirmed result to 1C — all of it through task statuses.
/// </summary>
public sealed class ReceivingService
{
    private readonly ITaskRepository tasks;
    private readonly IPutAwayRepository putAways;
    private readonly ILocationRepository locations;
    private readonly IStockRepository stock;
    private readonly StockService stockService;
    private readonly ILocationSuggestionPolicy suggestions;
    private readonly WriteBackService writeBack;
    private readonly IUnitOfWork uow;
    private readonly IClock clock;
    private readonly IEntitlements? entitlements;

    public const string ReceivingAreaName = "Зона приёмки";

    public ReceivingService(
        ITaskRepository tasks,
        IPutAwayRepository putAways,
        ILocationRepository locations,
        IStockRepository stock,
        StockService stockService,
        ILocationSuggestionPolicy suggestions,
        WriteBackService writeBack,
        IUnitOfWork uow,
        IClock clock,
        IEntitlements? entitlements = null)
    {
        this.tasks = tasks;
        this.putAways = putAways;
        this.locations = locations;
        this.stock = stock;
        this.stockService = stockService;
        this.suggestions = suggestions;
        this.writeBack = writeBack;
        this.uow = uow;
        this.clock = clock;
        this.entitlements = entitlements;
    }

    public async Task<ReceiptView> GetAsync(Guid taskId, CancellationToken ct = default)
    {
        var task = await LoadAsync(taskId, ct);
        var putAway = await putAways.FindByReceivingTaskIdAsync(taskId, ct);
        return new ReceiptView(task, putAway);
    }

    /// <summary>
    /// Starts a receipt that has not been started yet (or resumes an
    /// InProgress one); starting new work is checked against the licence.
    /// </summary>
    public Task<ReceiptView> StartAsync(Guid taskId, Guid deviceId, CancellationToken ct = default) =>
        uow.InTransactionAsync(async () =>
        {
            var task = await LoadAsync(taskId, ct);
            // An InProgress receipt is returned untouched, so a repeated start from the same or
            // another device writes nothing.
            if (task.Status != WarehouseTaskStatus.InProgress)
            {
                // Only a receipt not yet started counts as new work for the licence; a later
                // status goes straight to Start and is not gated. Without a registered
                // entitlements service no check is made.
                if (task.Status < WarehouseTaskStatus.InProgress)
                    entitlements?.EnsureNewWork(LicenseGate.StartTask);
                task.Start(deviceId, clock.UtcNow);
                await tasks.SaveAsync(task, ct);
            }
            return new ReceiptView(task, null);
        }, ct);

    public Task<(ReceiptView View, ScanEvent Scan)> CountAsync(
        Guid taskId, Guid eventId, int lineNo, decimal quantity, Guid deviceId,
        DateTimeOffset? deviceTimestamp, CancellationToken ct = default) =>
        uow.InTransactionAsync(async () =>
        {
            var task = await LoadAsync(taskId, ct);
            var now = clock.UtcNow;
            var scan = task.RecordManualCount(
                eventId, lineNo, quantity,
                deviceId, deviceTimestamp ?? now, now);
            // Nothing is written when the count added no new event, so a resent count with a known
            // event id leaves the task as it was.
            if (task.NewScanEvents.Count > 0) await tasks.SaveAsync(task, ct);
            return (new ReceiptView(task, null), scan);
        }, ct);

    /// <summary>
    /// Registers one scanned label during the receipt as a quantity of one,
    /// together with the scanned location, if any. A concurrent write is
    /// retried a few times.
    /// </summary>
    public async Task<(ReceiptView View, ScanEvent Scan)> ScanAsync(
        Guid taskId, Guid eventId, string? rawPayload, Guid deviceId,
        DateTimeOffset? deviceTimestamp, Guid? locationId,
        CancellationToken ct = default)
    {
        // Each attempt reloads the task in a fresh transaction, so a retry sees the other writer's
        // events. After the fifth conflict the exception is no longer caught and reaches the
        // caller.
        var attempt = 1;
        while (true)
        {
            try
            {
                return await uow.InTransactionAsync(async () =>
                {
                    var task = await LoadAsync(taskId, ct);
                    var now = clock.UtcNow;
                    var scan = task.RegisterScan(new ScanInput(
                        eventId, deviceId, rawPayload, deviceTimestamp ?? now, 1,
                        null, locationId), now);
                    // A resend of a known event changes nothing, so there is
                    // nothing to write.
                    if (task.NewScanEvents.Count > 0)
                        await tasks.SaveAsync(task, ct);
                    return (new ReceiptView(task, null), scan);
                }, ct);
            }
            catch (ConcurrencyException) when (attempt < 5)
            {
                attempt++;
            }
        }
    }

    /// <summary>
    /// Closes scanning of an InProgress receipt; a receipt that is then
    /// confirmed is accepted and put away on the spot.
    /// </summary>
    public Task<ReceiptView> FinishAsync(Guid taskId, string actor, CancellationToken ct = default) =>
        uow.InTransactionAsync(async () =>
        {
            var task = await LoadAsync(taskId, ct);
            // Only an InProgress receipt is finished here; any other status skips straight to
            // acceptance, so calling this again after a finish still completes a put-away that was
            // not yet created.
            if (task.Status == WarehouseTaskStatus.InProgress)
            {
                task.FinishScanning(actor, clock.UtcNow);
                await tasks.SaveAsync(task, ct);
            }
            return await AcceptIfConfirmedAsync(task, actor, ct);
        }, ct);

    /// <summary>
    /// Decides a mismatching find: accept it into the receipt or return it.
    /// </summary>
    public Task<ReceiptView> ResolveDiscrepancyAsync(
        Guid taskId, Guid discrepancyId, DiscrepancyResolution resolution,
        string actor, string? note, CancellationToken ct = default) =>
        uow.InTransactionAsync(async () =>
        {
            var task = await LoadAsync(taskId, ct);
            task.ResolveDiscrepancy(discrepancyId, resolution, actor, clock.UtcNow, note);
            await tasks.SaveAsync(task, ct);
            return new ReceiptView(task, null);
        }, ct);

    /// <summary>
    /// Re-confirms a receipt that was asking for a supervisor's look and
    /// accepts it if it is confirmed.
    /// </summary>
    public Task<ReceiptView> ConfirmAfterReviewAsync(Guid taskId, string actor, CancellationToken ct = default) =>
        uow.InTransactionAsync(async () =>
        {
            var task = await LoadAsync(taskId, ct);
            // A receipt already past review is not re-confirmed, but acceptance still runs, which
            // makes a repeated call safe to retry.
            if (task.Status == WarehouseTaskStatus.NeedsReview)
            {
                task.ConfirmAfterReview(actor, clock.UtcNow);
                await tasks.SaveAsync(task, ct);
            }
            return await AcceptIfConfirmedAsync(task, actor, ct);
        }, ct);

    /// <summary>
    /// Plans the acceptance for write-back first. A confirmed receipt without
    /// a put-away is then accepted and put away immediately: the operator is
    /// in the aisle with the goods. Anything else is returned as it is.
    /// </summary>
    private async Task<ReceiptView> AcceptIfConfirmedAsync(
        WarehouseTask task, string actor, CancellationToken ct)
    {
        // Write-back is planned before the put-away check, so it is also planned for receipts that
        // return early below.
        await writeBack.PlanAcceptanceAsync(task, ct);
        var putAway = await putAways.FindByReceivingTaskIdAsync(task.Id, ct);
        // An existing put-away means the goods were already accepted; creating a second one would
        // move the same stock off the dock twice.
        if (putAway is not null || task.Status != WarehouseTaskStatus.PhysicallyConfirmed
            || !ReceivingStages.IsReceiving(task.Type))
        {
            return new ReceiptView(task, putAway);
        }

        var warehouseId = task.WarehouseLocationId
            ?? throw new DomainException("task.no_warehouse",
                "The receipt has no warehouse, so goods cannot be placed.");
        // All locations are loaded once so the tree can be searched in memory for the warehouse
        // and its reception point.
        var all = (await locations.ListAsync(ct)).ToList();
        var tree = new LocationTree(all);
        var warehouse = tree.Find(warehouseId)
            ?? throw new DomainException("location.not_found", "The receipt's warehouse location is missing.");

        // Where the goods step aside to before the shelf is chosen: the
        // warehouse's first active point of reception; without one it is
        // created here.
        var subtree = tree.Subtree(warehouseId);
        var receptionPoint = subtree.FirstOrDefault(
            l => l.Purpose == LocationPurpose.Receiving && l.IsActive);
        if (receptionPoint is null)
        {
            // The new reception point's code is the warehouse code with "-RCV" appended, so a
            // warehouse coded A1 gets A1-RCV.
            receptionPoint = warehouse.AddChild(
                Guid.NewGuid(), LocationKind.Zone,
                warehouse.Code + "-RCV", ReceivingAreaName,
                LocationPurpose.Receiving);
            await locations.UpsertAsync(receptionPoint, ct);
            // The tree is rebuilt so the suggestion policy below can see the reception point just
            // created.
            tree = new LocationTree([.. all, receptionPoint]);
        }

        var lines = PutAwayPlanner.Plan(task);
        // A receipt with nothing to place gets no put-away; only its status is synced, and the
        // task is reloaded so the view shows what that sync wrote.
        if (lines.Count == 0)
        {
            await writeBack.SyncTaskStatusAsync(task.Id, ct);
            return new ReceiptView(await LoadAsync(task.Id, ct), null);
        }

        // Current placements are read once and copied into every suggestion request, so all lines
        // are suggested against the same stock picture.
        var current = await stock.ListPlacementsAsync(ct: ct);
        var withSuggestions = lines.Select(l => l with
        {
            SuggestedLocationId = suggestions.Suggest(new SuggestionRequest(
                l.ProductId, l.State, warehouseId, tree, current.ToList())),
        }).ToList();

        var putAwayTask = PutAwayTask.Create(
            Guid.NewGuid(), task, warehouseId, receptionPoint.Id, withSuggestions, clock.UtcNow);
        await putAways.SaveAsync(putAwayTask, ct);

        // Stock moves onto the reception point only after the put-away is saved, in the same
        // transaction, so a failure rolls back both together.
        await stockService.ApplyAsync(putAwayTask.ReceiptMovements(actor, clock.UtcNow), ct);

        return new ReceiptView(task, putAwayTask);
    }

    private async Task<WarehouseTask> LoadAsync(Guid taskId, CancellationToken ct) =>
        await tasks.FindByIdAsync(taskId, ct) ?? throw new DomainException("task.not_found", "Task not found.");
}
