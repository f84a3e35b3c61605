/*
 * Records a manual write-off or retail sale of a product and, when the regulatory plan calls for
 * Mercury, turns it into a frozen Mercury inventory operation that resolves the stock discrepancy.
 * Input is validated and the disposition is stored first. The regulation resolver and planner then
 * decide what is required. Mercury stock entries are matched to the quantity. Freezing the
 * operation and saving its allocations happen in one transaction. Every early exit still returns a
 * DispositionResult with the stored disposition and the plan summary, giving a message instead of
 * an operation id.
 */
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Mercury;

public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    /// <summary>Consignment key of a disposition's allocations and operation subject.</summary>
    private const string DispositionConsignment = "disposition";

    // Ручное списание или продажа: план регуляторных действий, подбор остатков
    // Меркурия и заморозка заявки инвентаризации.
    public async Task<DispositionResult> RecordDispositionAsync(MercuryDispositionKind kind, Guid productId,
        decimal quantity, string? reason, string? stockEntryGuid, string actor, CancellationToken ct = default)
    {
        // Rejects zero or negative quantities and blank reasons before anything is stored; the
        // reason is later trimmed and sent in the Mercury request.
        if (quantity <= 0)
        {
            throw new DomainException("mercury.quantity", "Количество должно быть больше нуля.");
        }
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new DomainException("mercury.reason_required", "Укажите причину списания.");
        }
        var products = await _products.ListAsync(ct);
        // Loads the whole product list and searches it in memory for the id.
        var product = products.FirstOrDefault(item => item.Id == productId) ?? throw new DomainException("mercury.product_not_found", "Товар не найден.");
        var settings = _settings.Current;
        // A missing enterprise does not block storing or planning; it only ends the flow once
        // Mercury turns out to be required.
        var enterprise = settings.EnterpriseFor(null);
        var now = _clock.UtcNow;
        var disposition = new MercuryDisposition(Guid.NewGuid(), kind, product.Id, product.Name, quantity, product.Unit,
            reason.Trim(), null, stockEntryGuid, now, actor, now);
        // Inserted before planning, so the disposition stays recorded even when a later step
        // returns early or freezing fails.
        await _repository.InsertDispositionAsync(disposition, ct);
        var classifier = await _regulation.ResolveAsync(product, RegulatedOperation.Inventory, now, ct);
        // Chestny Znak mode is forced to None when the classifier does not require it, whatever mode
        // it reports.
        var line = new PlanningLine(1, product.Id, product.Name, product.Gtin,
            classifier.ChestnyZnakRequired ? classifier.ChestnyZnakMode : ChestnyZnakMode.None, classifier.ChestnyZnakGroup,
            classifier.MercuryRequired, classifier.EtrnRequired, quantity, Array.Empty<string>(), classifier.Reason);
        var situation = new WarehouseEvent(kind == MercuryDispositionKind.RetailSale ? WarehouseEventType.RetailSale : WarehouseEventType.WriteOff,
            "MERCURY_DISPOSITION", disposition.Id, KindTitle(kind), now, new[] { OurRole.Sender },
            TransportMode.None, new List<PlanningConsignment>
            {
                new("warehouse", kind == MercuryDispositionKind.RetailSale ? "конечный потребитель (без получателя)" : "наш склад", null,
                    BusinessTransaction.InternalTransfer,
                    kind == MercuryDispositionKind.RetailSale ? "розничная продажа: получателя нет" : "списание: получателя нет",
                    new[] { line }),
            }, null);
        var (planned, _) = await _planning.PlanAsync(situation, actor, ct);
        await AuditAsync("mercury.disposition.recorded", new { disposition.Id, Kind = kind.ToString(), product.Name, quantity, reason, actor, planned.Summary });
        // Only a Mercury requirement continues the flow; other required systems surface only
        // through the summary.
        if (!planned.Required.Any(item => item.System == ExternalSystem.Mercury))
        {
            return new DispositionResult(disposition, planned.Summary, null, Array.Empty<MercuryAllocation>(), "Меркурий для этого товара не требуется.");
        }
        if (enterprise is null)
        {
            return new DispositionResult(disposition, planned.Summary, null, Array.Empty<MercuryAllocation>(), "Не настроена площадка Меркурия.");
        }
        var candidates = await CandidatesAsync(new HashSet<Guid> { product.Id }, enterprise.Guid, disposition.Id, DispositionConsignment, ct);
        var demands = new[] { new MercuryDemand(1, product.Id, quantity, product.Unit, null, null) };
        var policy = stockEntryGuid is { Length: > 0 }
            ? MercuryAllocationPolicy.Manual
            : (settings.PolicyFor(enterprise) != MercuryAllocationPolicy.Manual ? settings.PolicyFor(enterprise) : null);
        var allocationResult = MercuryAllocator.Allocate(demands, candidates, policy,
            stockEntryGuid is { Length: > 0 } ? new[] { new MercuryManualChoice(1, stockEntryGuid, quantity) } : null);
        // When allocation is incomplete, its problems are joined with spaces into the message and
        // no allocations are saved.
        if (!allocationResult.Complete)
        {
            return new DispositionResult(disposition, planned.Summary, null, Array.Empty<MercuryAllocation>(),
                string.Join(" ", allocationResult.Problems));
        }
        // Records allocationResult.Policy, the policy the allocator reports, rather than the
        // requested one.
        var allocations = allocationResult.Portions.Select(p => new MercuryAllocation(Guid.NewGuid(), disposition.Id, DispositionConsignment,
            p.LineNo, p.ProductId, p.Source.Lot.Id, p.Source.Entry.StockEntryGuid, p.Source.Entry.StockEntryUuid,
            p.Quantity, p.Source.Entry.Unit, allocationResult.Policy, now, actor, p.Source.ExpiryDate)).ToList();
        var operationId = Guid.NewGuid();
        // "SS-INV-" plus 32 hex digits is 39 characters; the slice keeps the first 32, that is,
        // the prefix and 25 hex digits.
        var conversationId = $"SS-INV-{operationId:N}"[..32];
        // Each entry reports what remains after the portion, floored at zero: an entry of 10 with
        // a portion of 3 leaves 7, and a portion of 12 leaves 0.
        var request = new MercuryInventoryRequest(conversationId, settings.InitiatorLogin ?? "", enterprise.Guid, now,
            allocationResult.Portions.Select(p => new MercuryInventoryEntry(p.Source.Entry.StockEntryGuid, p.Source.Entry.StockEntryUuid,
                Math.Max(0m, p.Source.Entry.Quantity - p.Quantity))).ToList(),
            ReasonText(kind, reason), reason.Trim());
        var meta = new MercuryOperationMeta(MercuryApplicationKind.ResolveDiscrepancy, conversationId, enterprise.Guid, null, null,
            allocations.Select(a => new MercuryOperationSource(a.MercuryStockEntryGuid, a.MercuryStockEntryUuid, a.AllocatedQuantity, a.ZennoZoLotId)).ToList(),
            null, null, disposition.Id, KindTitle(kind), null);
        // If freezing fails, the lambda returns before any allocation is written, so nothing is
        // linked to a failed operation.
        var frozenResult = await _uow.InTransactionAsync<RegulatoryResult<FrozenOperation>>(async () =>
        {
            var frozen = await _coordinator.FreezeAsync(_handler, new MercuryOperationInput(operationId, disposition.Id,
                OperationKind.MercuryInventory, null, DispositionConsignment, VetIsApplicationXml.Build(request), meta, now,
                new { disposition.Id, Kind = kind.ToString(), product.Name, quantity }), actor, ct);
            if (!frozen.Succeeded) return frozen;
            await _repository.InsertAllocationsAsync(allocations, ct);
            // Ties the allocations stored under this disposition and consignment key to the frozen
            // operation's id.
            await _repository.SetAllocationOperationAsync(disposition.Id, DispositionConsignment, frozen.Value!.Operation.Id, ct);
            return frozen;
        }, ct);
        // On failure the result still carries the computed allocations, though they were never
        // inserted.
        var reasonText = frozenResult.Succeeded ? null : frozenResult.Error.Message;
        return new DispositionResult(disposition, planned.Summary, frozenResult.Succeeded ? frozenResult.Value.Operation.Id : null, allocations, reasonText);
    }
}
