/*
 * Records one shelf placement on the put-away that belongs to a receipt, all inside one
 * unit-of-work transaction. ConfirmAsync loads the put-away through GetAsync, resolves the target
 * location by id or by code in a location tree built fresh from the repository, and checks that
 * the target lies inside the put-away's warehouse. It then reduces any scanned codes and lets the
 * put-away record the placement. The put-away is saved before its movement goes to StockService
 * and before WriteBackService plans the placement. A movement id that was already placed returns
 * early, touching neither stock nor write-back.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Sync;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Application.Warehouse;

/// <summary>
/// The later visit to the warehouse: shelf to shelf. Every confirmed
/// placement is applied to stock and then planned for write-back to 1C.
/// </summary>
public sealed class PutAwayService
{
    private readonly IPutAwayRepository putAways;
    private readonly ILocationRepository locations;
    private readonly StockService stockService;
    private readonly WriteBackService writeBack;
    private readonly IUnitOfWork uow;
    private readonly IClock clock;

    public PutAwayService(
        IPutAwayRepository putAways,
        ILocationRepository locations,
        StockService stockService,
        WriteBackService writeBack,
        IUnitOfWork uow,
        IClock clock)
    {
        this.putAways = putAways;
        this.locations = locations;
        this.stockService = stockService;
        this.writeBack = writeBack;
        this.uow = uow;
        this.clock = clock;
    }

    /// <summary>
    /// Throws instead of returning null, so ConfirmAsync stops when the receipt has no put-away
    /// yet.
    /// </summary>
    public async Task<PutAwayTask> GetAsync(Guid receivingTaskId, CancellationToken ct = default) =>
        await putAways.FindByReceivingTaskIdAsync(receivingTaskId, ct)
        ?? throw new DomainException("putaway.not_found",
            "This receipt has nothing to put away yet. Finish and accept it first.");

    /// <summary>
    /// One confirmed placement: it is recorded on the put-away, its movement
    /// is applied to stock and the write-back is planned. A movement that was
    /// already placed changes nothing.
    /// </summary>
    public Task<PutAwayTask> ConfirmAsync(
        Guid receivingTaskId, Guid movementId, int lineNo, string locationRef,
        decimal quantity, Guid deviceId, string actor,
        IReadOnlyList<string>? scannedCodes = null, CancellationToken ct = default) =>
        uow.InTransactionAsync(async () =>
        {
            var putAway = await GetAsync(receivingTaskId, ct);
            if (putAway.HasPlacement(movementId))
                return putAway;

            var tree = new LocationTree(await locations.ListAsync(ct));
            // A reference that parses as a Guid is looked up only by id and is never tried as a
            // code.
            var target = Guid.TryParse(locationRef, out var id)
                ? tree.Find(id)
                : tree.FindByCode(locationRef);
            if (target is null)
            {
                throw new DomainException("location.not_found", $"No location with code «{locationRef}».");
            }
            // The target must sit within the put-away's warehouse location in the tree.
            if (!tree.IsWithin(target.Id, putAway.WarehouseLocationId))
            {
                throw new DomainException("location.other_warehouse",
                    $"Location {target.Code} belongs to another warehouse.");
            }

            // The codes actually scanned from the pallet, reduced to their
            // marking codes.
            var codes = scannedCodes is { Count: > 0 }
                ? scannedCodes.Select(raw => ScanCodeParser.Parse(raw).IdentityKey
                    ?? throw new DomainException("putaway.code_invalid",
                        "One of the scanned codes is not a marking code.")).ToList()
                : null;

            // If any raw code lacks an identity key, the parse step has already thrown and nothing
            // is placed. Codes are null when none were scanned, including an empty list. Place can
            // return null, and then no stock movement follows.
            var movement = putAway.Place(
                movementId, lineNo, target,
                tree.PurposeOf(target.Id),
                tree.IsEffectivelyActive(target.Id),
                quantity, deviceId, actor, clock.UtcNow, codes);

            await putAways.SaveAsync(putAway, ct);

            // The single movement is wrapped in a one-element collection.
            if (movement is not null)
                await stockService.ApplyAsync([movement], ct);

            // Runs even when Place returned no movement, after the put-away has been saved.
            await writeBack.PlanPlacementAsync(putAway, ct);
            return putAway;
        }, ct);
}
