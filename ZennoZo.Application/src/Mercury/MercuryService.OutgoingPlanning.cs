/*
 * Plans outgoing Mercury eVSD operations for loaded shipments in stages. FreezeReadyAsync stores a
 * numbered snapshot of the shipment's ready facts and, in the same transaction, persists the
 * ready-to-dispatch plan. PlanOutgoingAsync walks current plans and calls PlanStopAsync for each
 * Mercury outgoing action that has no operation yet. PlanStopAsync checks the cargo against the
 * snapshot, then the settings and the transaction type, picks stock entries and freezes one
 * operation per stop. Every stop outcome is saved through Record under a key built from the
 * consignment and the snapshot revision. SetManualAllocationAsync needs a current snapshot, saves
 * a user's stock-entry choices and then reruns PlanStopAsync.
 */
using System.Text.Json;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Mercury;

public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    /// <summary>Фиксация сведений для Меркурия по полностью погруженному рейсу. Идемпотентно: текущий снимок возвращается как есть.</summary>
    public async Task<ReadyState> FreezeReadyAsync(Shipment shipment, string actor, bool force = false, CancellationToken ct = default)
    {
        var snapshots = await _repository.ListSnapshotsAsync(shipment.Id, ct);
        // The last snapshot flagged current, in repository list order, counts as the existing one.
        var existing = snapshots.LastOrDefault(s => s.IsCurrent);
        // Idempotent: once a current snapshot exists it is returned unchanged, even if the
        // shipment has since left Loaded or is being cancelled.
        if (existing is not null) return new ReadyState(existing, true);
        // Only a Loaded shipment that is not being cancelled gets a new snapshot; otherwise the
        // result carries no snapshot and false.
        if (shipment.Status != OutboundStatus.Loaded || shipment.IsCancelling) return new ReadyState(null, false);

        // These facts are taken once at the current clock time and reused for the plan, the
        // annulment comparison, the hash and the snapshot.
        var facts = shipment.ReadyFacts(_clock.UtcNow);
        var warehouseEvent = await _planning.ReadyToDispatchEventAsync(shipment, facts, ct);
        // The preview is used only to learn which Mercury lines apply; the plan is persisted later
        // by PlanAsync inside the transaction.
        var plan = await _planning.PreviewAsync(warehouseEvent, ct);
        // Mercury actions marked NotRequired are dropped. Each remaining action gives its
        // consignment with its lines, and the consignment later shows up as Item1 in the audit.
        var lines = MercuryLines(plan.Actions.Where(a => a.System == ExternalSystem.Mercury && a.Outcome != PlannedActionOutcome.NotRequired)
            .Select(a => (a.Consignment, a.Lines)));
        // With no Mercury lines nothing is frozen and the result is false.
        if (lines.Count == 0) return new ReadyState(null, false);

        // Without force, a shipment whose last snapshot was discarded as ANNULLED is not refrozen
        // while its facts and lines show no differences; the annulled snapshot is returned
        // instead. Passing force skips this check.
        if (!force)
        {
            var last = snapshots.LastOrDefault();
            if (last?.DiscardKind == "ANNULLED"
                && MercuryShipmentFacts.Differences(last.Facts, facts, lines).Count == 0)
                return new ReadyState(null, true, Annulled: last);
        }

        // The revision follows the last snapshot of any state, so with revisions 1 and 2 stored
        // the new one is 3, and with none it is 1.
        var snapshot = new MercuryShipmentSnapshot(shipment.Id, (snapshots.LastOrDefault()?.Revision ?? 0) + 1,
            facts, Sha256(facts), facts.FrozenAt, actor);
        var inserted = await _uow.InTransactionAsync(async () =>
        {
            // If the repository does not insert the snapshot, PlanAsync is skipped and the
            // snapshot that is current now is returned.
            if (!await _repository.InsertSnapshotAsync(snapshot, ct)) return false;
            await _planning.PlanAsync(warehouseEvent, actor, ct);
            return true;
        }, ct);
        if (!inserted)
            return new ReadyState(await CurrentSnapshotAsync(shipment.Id, ct), true);

        // The audit is written only after a successful insert and records the distinct
        // consignments and the number of lines.
        await AuditAsync("mercury.outgoing.snapshot", new
        {
            shipment = shipment.Number,
            revision = snapshot.Revision,
            actor,
            sha256 = snapshot.FactsSha256,
            stops = lines.Select(l => l.Item1).Distinct(),
            lines = lines.Count,
        });
        return new ReadyState(snapshot, true);
    }

    /// <summary>
    /// Hashes the default JSON serialization of the facts as 64 lowercase hex characters, so any
    /// change in a serialized field changes the hash.
    /// </summary>
    private static string Sha256(PreDispatchFacts facts) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(facts))).ToLowerInvariant();

    /// <summary>Фиксирует сведения всех погруженных рейсов, у которых ещё нет текущего снимка.</summary>
    public async Task<int> FreezeReadyShipmentsAsync(CancellationToken ct = default)
    {
        var frozen = 0;
        foreach (var shipment in await _shipments.ListAsync(false, ct))
        {
            // These checks avoid a call for shipments FreezeReadyAsync would turn away anyway.
            // Only shipments for which it returns a snapshot are counted.
            if (shipment.Status != OutboundStatus.Loaded || shipment.IsCancelling) continue;
            if (await CurrentSnapshotAsync(shipment.Id, ct) is not null) continue;
            if ((await FreezeReadyAsync(shipment, SystemActor, ct: ct)).Snapshot is not null) frozen++;
        }
        return frozen;
    }

    /// <summary>Обход текущих планов: для каждой точки с запланированным исходящим эВСД без операции — оформление точки.</summary>
    public async Task<int> PlanOutgoingAsync(CancellationToken ct = default)
    {
        var planned = 0;
        foreach (var plan in await _plans.ListCurrentAsync(500, ct))
        {
            if (plan.EventType != WarehouseEventType.ShipmentReadyToDispatch) continue;
            // The plan's SubjectId is used as the shipment id. Plans without a current snapshot
            // are skipped.
            if (await CurrentSnapshotAsync(plan.SubjectId, ct) is not { } snapshot) continue;
            if (await AnnulmentRequestedAsync(snapshot, ct)) continue;
            foreach (var action in plan.Actions.Where(a => a.System == ExternalSystem.Mercury
                && a.Outcome == PlannedActionOutcome.Required && a.Operation == "VSD_OUTGOING"
                && a.Consignment is not null))
            {
                // An operation already exists for this consignment under the current revision, so
                // the stop is not planned twice.
                if (await _operations.FindByTaskAsync(plan.SubjectId, OperationKind.MercuryOutgoingVsd,
                        snapshot.Subject(action.Consignment), ct) is not null)
                    continue;
                var outcome = await PlanStopAsync(snapshot, action.Consignment, action.Lines, ct);
                // Only a FROZEN outcome carries an operation id, so review, configuration and
                // manual outcomes are recorded but not counted.
                if (outcome?.OperationId is not null) planned++;
            }
        }
        return planned;
    }

    /// <summary>Оформление исходящего эВСД одной точки: сверка груза со снимком, настройка, выбор записей журнала, фиксация операции.</summary>
    public async Task<MercuryOutboundPlan?> PlanStopAsync(MercuryShipmentSnapshot snapshot, string consignment,
        IReadOnlyList<int> mercuryLines, CancellationToken ct = default)
    {
        var settings = _settings.Current;
        var shipmentId = snapshot.ShipmentId;
        var subject = snapshot.Subject(consignment);
        var facts = snapshot.Facts;

        // The text goes into the problem field when the kind equals FailureKind and into the
        // reason field otherwise.
        Task<MercuryOutboundPlan> Plan(string kind, string problemOrReason, MercuryAllocationPolicy? policy,
            MercuryTransactionType? transactionType, Guid? operationId) => Record(shipmentId, consignment, snapshot.Revision, kind,
            kind == FailureKind ? problemOrReason : null,
            kind != FailureKind ? problemOrReason : null,
            policy, transactionType, operationId, ct);

        var shipment = await _shipments.FindAsync(shipmentId, ct);
        // Returns null without recording anything when the shipment is gone, no longer Loaded, or
        // being cancelled.
        if (shipment is null || shipment.Status != OutboundStatus.Loaded || shipment.IsCancelling)
            return null;
        // The consignment key must parse to a stop sequence that exists in the snapshot; otherwise
        // null is returned.
        if (MercuryOutboundKeys.Stop(consignment) is not int sequence
            || facts.Stops.FirstOrDefault(x => x.Sequence == sequence) is not { } stop)
            return null;

        // Only this stop's Mercury lines are compared between the frozen facts and facts read now,
        // so changes at other stops do not block this one.
        var changes = MercuryShipmentFacts.Differences(facts, shipment.ReadyFacts(_clock.UtcNow),
            mercuryLines.Select(line => (sequence, line)).ToList());
        if (changes.Count > 0)
            return await Plan("NEEDS_REVIEW",
                "Груз изменился после фиксации сведений для Меркурия: " + string.Join("; ", changes)
                + ". Верните груз как был или пересоберите сведения («Меркурий» → «Пересобрать»).",
                null, null, null);

        // The Mercury enterprise is chosen by the shipment's warehouse location. Both it and the
        // business entity guid must be set.
        var enterprise = settings.EnterpriseFor(shipment.WarehouseLocationId);
        if (enterprise is null || string.IsNullOrWhiteSpace(settings.BusinessEntityGuid))
            return await Plan("NEEDS_CONFIGURATION",
                "Не настроены организация и площадка Меркурия («Настройка → Меркурий»).", null, null, null);

        var consignor = new MercuryParty(settings.OrganizationName, settings.BusinessEntityGuid, settings.Inn, enterprise.Guid);
        var destination = stop.Destination;
        var consignee = new MercuryParty(destination.Name, destination.Ids.MercuryBusinessEntityGuid,
            destination.Ids.Inn, destination.Ids.MercuryEnterpriseGuid);
        // If no transaction type can be derived from the two parties, the decision's reason is
        // recorded as a configuration problem.
        var decision = MercuryTransactionTypes.Derive(consignor, consignee, true);
        if (!decision.Decided)
            return await Plan("NEEDS_CONFIGURATION", decision.Reason, null, null, null);

        var demand = Demand(stop, mercuryLines);
        var policy = settings.PolicyFor(enterprise);
        // Allocations already stored for this subject, manual or from an earlier run, are reused
        // as they are. New ones are computed only when none exist.
        var existing = (await _repository.ListAllocationsAsync(shipmentId, subject, ct)).ToList();
        IReadOnlyList<MercuryAllocation> allocations;
        if (existing.Count > 0)
        {
            allocations = existing;
        }
        else
        {
            var candidates = await CandidatesAsync(demand.Select(x => x.ProductId).ToHashSet(), enterprise.Guid,
                shipmentId, subject, ct);
            // Under the manual policy planning stops here until SetManualAllocationAsync stores
            // choices and reruns this method.
            if (policy == MercuryAllocationPolicy.Manual)
                return await Plan("WAITING_FOR_MANUAL",
                    "Политика «вручную»: выберите записи складского журнала (партии) для строк.",
                    policy, decision.Type, null);
            var result = MercuryAllocator.Allocate(demand, candidates, policy, null);
            if (!result.Complete)
                return await Plan("NEEDS_REVIEW", string.Join(" ", result.Problems), result.Policy, decision.Type, null);
            // Each allocator portion becomes one allocation record with a fresh id, the system
            // actor and the policy the allocator reports.
            allocations = result.Portions.Select(p => new MercuryAllocation(Guid.NewGuid(), shipmentId, subject,
                p.LineNo, p.ProductId, p.Source.Lot.Id, p.Source.Entry.StockEntryGuid, p.Source.Entry.StockEntryUuid,
                p.Quantity, p.Source.Entry.Unit, result.Policy, _clock.UtcNow, SystemActor, p.Source.ExpiryDate)).ToList();
        }

        List<string> stale = [];
        // Every allocation, reused or new, is checked against the current stock entry; a missing
        // entry or a changed UUID marks it stale.
        foreach (var a in allocations)
        {
            var entry = await _repository.CurrentStockEntryAsync(a.MercuryStockEntryGuid, ct);
            if (entry is null || entry.StockEntryUuid != a.MercuryStockEntryUuid)
                stale.Add(MercuryAllocator.Short(a.MercuryStockEntryGuid));
        }
        if (stale.Count > 0)
            return await Plan("NEEDS_REVIEW",
                $"Записи журнала изменились после выбора: {string.Join(", ", stale)} — выберите заново.",
                allocations[0].PolicyUsed, decision.Type, null);

        var operationId = Guid.NewGuid();
        // The prefix is 7 characters and the N-format guid is 32, so cutting to 32 keeps the
        // prefix plus the first 25 hex digits.
        var requestGuid = $"SS-OUT-{operationId:N}".Substring(0, 32);
        // Consignments are numbered c1, c2 and so on in allocation order. Type has a value here
        // because the decision was checked as decided.
        var request = new MercuryOutgoingRequest(requestGuid, settings.InitiatorLogin ?? "", facts.FrozenAt,
            consignor, consignee,
            allocations.Select((a, i) => new MercuryOutgoingConsignment($"c{i + 1}",
                a.MercuryStockEntryGuid, a.MercuryStockEntryUuid, a.AllocatedQuantity, a.Unit,
                UnitGuid: null!)).ToList(),
            decision.Type!.Value, facts.Route.Vehicle.Plate, facts.Route.Vehicle.TrailerPlate, facts.Number,
            DateOnly.FromDateTime(facts.FrozenAt.UtcDateTime),
            settings.OutgoingPurposeGuid, settings.CargoExpertized);
        var meta = new MercuryOperationMeta(MercuryApplicationKind.PrepareOutgoingConsignment, requestGuid, enterprise.Guid,
            null, null,
            allocations.Select(a => new MercuryOperationSource(a.MercuryStockEntryGuid,
                a.MercuryStockEntryUuid, a.AllocatedQuantity, a.ZennoZoLotId)).ToList(),
            consignee.EnterpriseGuid, decision.Type, null, "исходящий эВСД, " + consignment, facts.Number);

        // New allocations replace unfrozen ones in the same transaction that freezes the
        // operation; reused allocations are not rewritten.
        var frozen = await _uow.InTransactionAsync(async () =>
        {
            if (existing.Count == 0)
            {
                await _repository.DeleteUnfrozenAllocationsAsync(shipmentId, subject, ct);
                await _repository.InsertAllocationsAsync(allocations, ct);
            }
            return await FreezeOutgoingAsync(operationId, shipmentId, subject, request, meta, ct);
        }, ct);
        // A failed freeze is recorded as NEEDS_REVIEW with the error message and no operation id.
        if (!frozen.Succeeded)
            return await Plan("NEEDS_REVIEW", frozen.Error.Message, allocations[0].PolicyUsed, decision.Type, null);

        await AuditAsync("mercury.outgoing.allocated", new
        {
            shipment = shipment.Number,
            consignment,
            revision = snapshot.Revision,
            mode = allocations[0].PolicyUsed.ToString(),
            transaction = decision.Type.ToString(),
            allocations = allocations.Select(a => new
            {
                line = a.LineNo, lot = a.ZennoZoLotId,
                entryGuid = a.MercuryStockEntryGuid, entryUuid = a.MercuryStockEntryUuid,
                quantity = a.AllocatedQuantity
            })
        });
        // The FROZEN record joins the transaction type's title with the decision reason and
        // carries the new operation id.
        return await Plan("FROZEN",
            MercuryTransactionTypes.Title(decision.Type.Value) + "; " + decision.Reason,
            allocations[0].PolicyUsed, decision.Type, frozen.Value.Operation.Id);
    }

    /// <summary>The plan state whose text is a problem found rather than a reason.</summary>
    private const string FailureKind = MercuryOutboundPlan.NeedsReview;

    /// <summary>Записывает исход оформления точки в план исходящего эВСД (по предмету редакции).</summary>
    private async Task<MercuryOutboundPlan> Record(Guid shipmentId, string consignment, int revision, string kind,
        string? problem, string? reason, MercuryAllocationPolicy? policy, MercuryTransactionType? transactionType,
        Guid? operationId, CancellationToken ct)
    {
        // The key combines consignment and revision, so each snapshot revision keeps its own plan
        // record for a stop. Only one of problem or reason is stored.
        var plan = new MercuryOutboundPlan(shipmentId, MercuryOutboundKeys.Subject(consignment, revision), kind,
            problem ?? reason, policy, transactionType, operationId, _clock.UtcNow);
        await _repository.SaveOutboundPlanAsync(plan, ct);
        return plan;
    }

    /// <summary>
    /// Замораживает заявку исходящего эВСД точки и закрепляет за ней выбранные записи журнала.
    /// </summary>
    private async Task<RegulatoryResult<FrozenOperation>> FreezeOutgoingAsync(Guid operationId, Guid shipmentId,
        string subject, MercuryOutgoingRequest request, MercuryOperationMeta meta, CancellationToken ct)
    {
        // The request is built into application XML and frozen as a Mercury outgoing operation
        // under the stop's subject.
        var frozen = await _coordinator.FreezeAsync(_handler, new MercuryOperationInput(operationId, shipmentId,
            OperationKind.MercuryOutgoingVsd, null, subject, VetIsApplicationXml.Build(request), meta, _clock.UtcNow,
            new { consignment = subject, request.WaybillNumber, sources = request.Consignments.Count }), SystemActor, ct);
        if (frozen.Succeeded)
            await _repository.SetAllocationOperationAsync(shipmentId, subject, frozen.Value!.Operation.Id, ct);
        return frozen;
    }

    /// <summary>
    /// A line without lots, or whose lots all lack a lot number, gives one demand for its whole shipped
    /// quantity. Otherwise each lot gives its own demand. For example, a line with lots of 4 and 6
    /// gives two demands, 4 and 6.
    /// </summary>
    private static List<MercuryDemand> Demand(StopFacts stop, IReadOnlyList<int> mercuryLines)
    {
        var demand = new List<MercuryDemand>();
        // Only lines listed in mercuryLines give demands, in the stop's line order.
        foreach (var line in stop.Lines.Where(x => mercuryLines.Contains(x.LineNo)))
        {
            // If just some lots lack a lot number, the else branch still runs, so a line with lots
            // "A" of 4 and a blank one of 6 gives demands of 4 for "A" and 6 with a blank lot.
            if (line.Lots.Count == 0 || line.Lots.All(x => string.IsNullOrWhiteSpace(x.Lot)))
                demand.Add(new MercuryDemand(line.LineNo, line.ProductId, line.ShippedQuantity, line.Unit));
            else
                demand.AddRange(line.Lots.Select(x => new MercuryDemand(line.LineNo, line.ProductId, x.Quantity, line.Unit, x.Lot, x.ExpiryDate)));
        }
        return demand;
    }

    /// <summary>Ручной выбор записей журнала для точки; после сохранения точка оформляется заново.</summary>
    public async Task<IReadOnlyList<MercuryAllocation>> SetManualAllocationAsync(Guid shipmentId, int stopSequence,
        IReadOnlyList<MercuryManualChoice> choices, string actor, CancellationToken ct = default)
    {
        // The key format must match the consignment keys in the plans, so stop 3 becomes "stop-3".
        var consignment = $"stop-{stopSequence}";
        var snapshot = await CurrentSnapshotAsync(shipmentId, ct)
            ?? throw new DomainException("mercury.not_ready", "Рейс ещё не погружен полностью: сведения для Меркурия не зафиксированы.");
        var subject = snapshot.Subject(consignment);
        // Once an operation exists for this subject, the choice can no longer change.
        if (await _operations.FindByTaskAsync(shipmentId, OperationKind.MercuryOutgoingVsd, subject, ct) is not null)
            throw new DomainException("mercury.allocation_frozen",
                "Исходящий эВСД этой точки уже оформляется — выбор записей журнала изменить нельзя.");
        var shipment = await _shipments.FindAsync(shipmentId, ct);
        var stop = snapshot.Facts.Stops.FirstOrDefault(x => x.Sequence == stopSequence)
            ?? throw new DomainException("mercury.stop_not_found", "Нет такой точки.");
        // Lines come from the ready plan for this consignment, the same lines PlanStopAsync
        // compares and allocates.
        var lines = MercuryLinesOf(await ReadyPlanAsync(shipmentId, ct), consignment);
        var demand = Demand(stop, lines);
        var enterprise = _settings.Current.EnterpriseFor(shipment.WarehouseLocationId)
            ?? throw new DomainException("mercury.not_configured", "Не настроена площадка Меркурия.");
        var candidates = await CandidatesAsync(demand.Select(x => x.ProductId).ToHashSet(), enterprise.Guid,
            shipmentId, subject, ct);
        // The manual policy with choices validates them; an incomplete result throws and nothing
        // is saved.
        var result = MercuryAllocator.Allocate(demand, candidates, MercuryAllocationPolicy.Manual, choices);
        if (!result.Complete)
            throw new DomainException("mercury.allocation_invalid", string.Join(" ", result.Problems));

        var allocations = result.Portions.Select(p => new MercuryAllocation(Guid.NewGuid(), shipmentId, subject,
            p.LineNo, p.ProductId, p.Source.Lot.Id, p.Source.Entry.StockEntryGuid, p.Source.Entry.StockEntryUuid,
            p.Quantity, p.Source.Entry.Unit, MercuryAllocationPolicy.Manual, _clock.UtcNow, actor, p.Source.ExpiryDate)).ToList();
        // Earlier unfrozen allocations are removed before the new ones go in, so the subject keeps
        // only this choice.
        await _uow.InTransactionAsync(async () =>
        {
            await _repository.DeleteUnfrozenAllocationsAsync(shipmentId, subject, ct);
            await _repository.InsertAllocationsAsync(allocations, ct);
            return true;
        }, ct);
        await AuditAsync("mercury.outgoing.manual", new
        {
            shipment = shipment.Number,
            consignment,
            revision = snapshot.Revision,
            actor,
            count = allocations.Count,
        });
        // The stop is planned again with the saved allocations. Its outcome is not returned, so
        // the caller gets the allocations even if planning ends in review.
        await PlanStopAsync(snapshot, consignment, lines, ct);
        return allocations;
    }
}
