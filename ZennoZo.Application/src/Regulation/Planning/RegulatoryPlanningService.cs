/*
 * Builds regulatory plans from warehouse events and stores them as revisions. The event builders
 * turn tasks and shipment facts into a WarehouseEvent whose consignment lines carry per-product
 * regulation resolved at the event time. PlanAsync runs the current rule set through
 * RegulatoryOperationPlanner and compares the serialized facts and rule identifiers with the
 * current revision. It inserts a new revision only on change, carrying operation links over by
 * action key. LinkSubjectAsync attaches existing operations to unlinked actions, and
 * ViewSubjectAsync reports each action's state from its operation step or an optional linker.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation.Planning.RulePacks;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Regulation.Planning;

/// <summary>
/// Регуляторное планирование: из складского события (приёмка, отгрузка, готовность рейса,
/// списание) строит план внешних действий по текущим правилам и хранит его ревизиями. Новая
/// ревизия пишется, только когда изменились факты события или правила; действие новой ревизии
/// сохраняет связь с операцией прежней.
/// </summary>
public sealed class RegulatoryPlanningService
{
    /// <summary>
    /// Actor recorded for plans created by the Ensure methods rather than by a user.
    /// </summary>
    public const string SystemActor = "system";

    /// <summary>
    /// Serializes event facts for revision comparison. Enums are written by name, so renaming a
    /// member changes the facts string and forces a new revision.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IRegulatoryPlanRepository _plans;
    private readonly RegulatoryRulePackService _rules;
    private readonly ITaskRepository _tasks;
    private readonly IShipmentRepository _shipments;
    private readonly IOperationRepository _operations;
    private readonly RegulatoryProfileService _regulation;
    private readonly IClock _clock;
    /// <summary>
    /// Optional: without it, a receipt with no stated supplier is planned with a placeholder party.
    /// </summary>
    private readonly IOneCMasterDataRepository? _masterData;
    /// <summary>
    /// Invoked on every use rather than once, so changed options apply to the next event built.
    /// </summary>
    private readonly Func<RegulatoryPlannerOptions> _options;
    /// <summary>
    /// The linkers are optional. Without them, ЭТрН actions are not linked on planning, and ЭТрН
    /// and Меркурий actions without an operation step show as Planned.
    /// </summary>
    private readonly IEtrnActionLinker? _etrn;
    private readonly IMercuryActionLinker? _mercury;

    public RegulatoryPlanningService(
        IRegulatoryPlanRepository plans,
        RegulatoryRulePackService rules,
        ITaskRepository tasks,
        IShipmentRepository shipments,
        IOperationRepository operations,
        RegulatoryProfileService regulation,
        IClock clock,
        IOneCMasterDataRepository? masterData = null,
        Func<RegulatoryPlannerOptions>? options = null,
        IEtrnActionLinker? etrn = null,
        IMercuryActionLinker? mercury = null)
    {
        _plans = plans;
        _rules = rules;
        _tasks = tasks;
        _shipments = shipments;
        _operations = operations;
        _regulation = regulation;
        _clock = clock;
        _masterData = masterData;
        _options = options ?? (() => new RegulatoryPlannerOptions());
        _etrn = etrn;
        _mercury = mercury;
    }

    /// <summary>
    /// Значение перечисления из запроса: пустое — значение по умолчанию, регистр не важен,
    /// неизвестное — <see cref="DomainException"/>.
    /// </summary>
    public static T ParseEnum<T>(string? value) where T : struct, Enum
    {
        // Blank input returns default(T), whichever member that is.
        if (string.IsNullOrWhiteSpace(value)) return default;
        // IsDefined rejects numeric strings that parse but name no member. For example, "42" fails
        // for an enum with no member of that value.
        if (Enum.TryParse<T>(value.Trim(), ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
            return parsed;
        throw new DomainException("planning.invalid_value",
            $"«{value}» — не {typeof(T).Name}. Допустимо: {string.Join(", ", Enum.GetNames<T>())}.");
    }

    /// <summary>
    /// Событие приёмки или возврата по подтверждённому заданию; <c>null</c>, пока приёмка не
    /// подтверждена. <paramref name="supplier"/> — факты поставщика, заявленные администратором.
    /// </summary>
    public async Task<WarehouseEvent?> ReceiptEventAsync(
        WarehouseTask task, WarehouseEventType type, SupplierFacts? supplier, CancellationToken ct = default)
    {
        // Unconfirmed tasks produce no event. The confirmation time becomes both the event time
        // and the moment regulation is resolved for.
        if (task.ConfirmedAt is not { } at) return null;

        // Supplier precedence: the party the administrator stated, then the task supplier known
        // from 1С master data, then a placeholder.
        var party = supplier?.Supplier;
        if (party is null && _masterData is not null
            && await _masterData.FindTaskSupplierAsync(task.Id, ct) is { } known)
            party = new PlanningParty(known.Counterparty.Name, known.Counterparty.Inn, known.Counterparty.CountryCode, "1С");
        party ??= new PlanningParty("поставщик не указан");

        var options = _options();
        // A missing or Unknown transaction falls back to the configured one. The label passed on
        // is the supplier's StatedBy when present, otherwise the settings label.
        var stated = supplier?.Transaction is { } t && t != BusinessTransaction.Unknown ? t : options.Transaction;
        var (transaction, why) = BusinessTransactions.Derive(
            stated, supplier?.StatedBy ?? "настройки", party, inbound: true, options.OrganizationInn ?? "");

        // Regulation is resolved for the operation that matches the task type.
        var operation = RegulatedOperations.From(task.Type);
        var lines = new List<PlanningLine>(task.Lines.Count);
        foreach (var line in task.Lines)
        {
            // Each line is resolved separately by product, GTIN and confirmation time, one awaited
            // call per line.
            var r = await _regulation.ResolveAsync(line.ProductId, line.Gtin, operation, at, ct);
            // Each line keeps its processed quantity and accepted codes, so a change to either
            // changes the facts and leads to a new revision.
            lines.Add(new PlanningLine(line.LineNo, line.ProductId, line.ProductName, line.Gtin,
                r.ChestnyZnakMode, r.ChestnyZnakGroup, r.MercuryRequired, r.EtrnRequired,
                line.ProcessedQuantity, task.AcceptedCodes(line.LineNo), r.Reason));
        }

        // Receipts always form a single consignment keyed "supplier", with us as recipient and the
        // transport taken from options.
        return new WarehouseEvent(type, WarehouseEvent.TaskSubject, task.Id, task.Number, at,
            [OurRole.Recipient], options.ReceiptTransport,
            [new PlanningConsignment("supplier", $"поставка {task.Number}", party, transaction, why, lines)]);
    }

    /// <summary>Событие «рейс погружен, готов к отправке» по замороженным фактам.</summary>
    public async Task<WarehouseEvent> ReadyToDispatchEventAsync(
        Shipment shipment, PreDispatchFacts facts, CancellationToken ct = default) =>
        new(WarehouseEventType.ShipmentReadyToDispatch, WarehouseEvent.ShipmentSubject, shipment.Id, facts.Number,
            facts.FrozenAt, [OurRole.Sender], TransportMode.Road, await StopsAsync(facts.Stops, facts.FrozenAt, ct));

    /// <summary>План события без сохранения.</summary>
    public async Task<RegulatoryPlan> PreviewAsync(WarehouseEvent warehouseEvent, CancellationToken ct = default) =>
        new RegulatoryOperationPlanner(await _rules.EnsureLoadedAsync(ct)).Plan(warehouseEvent);

    /// <summary>
    /// Планирует событие и сохраняет план. Если факты и правила не изменились, возвращается
    /// текущая ревизия.
    /// </summary>
    public async Task<(RegulatoryPlan Plan, StoredRegulatoryPlan Stored)> PlanAsync(
        WarehouseEvent warehouseEvent, string actor, CancellationToken ct = default)
    {
        // Loading may switch to a pack that has just taken effect, so each plan uses the set
        // current at this call.
        var rules = await _rules.EnsureLoadedAsync(ct);
        var plan = new RegulatoryOperationPlanner(rules).Plan(warehouseEvent);
        // The serialized event is both the stored facts and the change detector. The same string,
        // rule set version and pack hash return the existing revision untouched.
        var facts = JsonSerializer.Serialize(warehouseEvent, Json);
        // Only the current revision is compared, so returning to earlier facts still writes a new
        // revision.
        var existing = await _plans.FindCurrentAsync(warehouseEvent.Key, ct);
        if (existing is not null && existing.Facts == facts && existing.RuleSetVersion == plan.RuleSetVersion
            && existing.RulePackSha256 == plan.RulePackSha256)
            return (plan, existing);

        // The pack version is recorded only when the rules came from a pack; with no pack hash it
        // is null.
        var packVersion = rules.PackSha256 is null ? null : rules.Version;
        // Revision is the current one plus one, or 1 for a first plan. Each action gets a fresh id
        // but inherits the OperationId of the previous revision's action with the same key, so
        // work already started stays linked.
        var stored = new StoredRegulatoryPlan(
            warehouseEvent.Key, (existing?.Revision ?? 0) + 1, warehouseEvent.Type, warehouseEvent.SubjectKind,
            warehouseEvent.SubjectId, warehouseEvent.SubjectNumber ?? "", warehouseEvent.OccurredAt,
            plan.RuleSetVersion, facts, plan.Summary, _clock.UtcNow, actor,
            plan.Actions.Select(a => new StoredPlannedAction(
                Guid.NewGuid(), a.Key, a.System, a.Operation, a.Outcome, a.Title, a.Consignment, a.ProductGroup,
                a.RuleId ?? "", a.RuleVersion, a.Source ?? "", a.Lines, a.Codes.Count, a.Reason,
                existing?.Actions.FirstOrDefault(x => x.ActionKey == a.Key)?.OperationId,
                packVersion, plan.RulePackSha256)).ToList(),
            plan.RulePackSha256);

        // Another caller planned the same revision first: its plan is the current one.
        if (!await _plans.InsertAsync(stored, ct))
            return (plan, await _plans.FindCurrentAsync(warehouseEvent.Key, ct) ?? stored);

        // ЭТрН linking runs only after a successful insert, and only for the required ЭТрН actions
        // of the new revision.
        if (_etrn is not null)
            foreach (var action in stored.Actions.Where(a => a.System == ExternalSystem.Etrn && a.Outcome == PlannedActionOutcome.Required))
                await _etrn.EnsureLinkedAsync(stored, action, ct);
        return (plan, stored);
    }

    /// <summary>Связывает действия текущих планов субъекта с уже заведёнными по нему операциями.</summary>
    public async Task LinkSubjectAsync(Guid subjectId, CancellationToken ct = default)
    {
        // Operations are looked up with the subject id as their task id, once for all plans of the
        // subject.
        var operations = await _operations.ListByTaskAsync(subjectId, ct);
        foreach (var plan in await _plans.ListCurrentBySubjectAsync(subjectId, ct))
        {
            // Only required actions without an operation are considered, so an existing link is
            // never replaced.
            foreach (var action in plan.Actions.Where(a => a.OperationId is null && a.Outcome == PlannedActionOutcome.Required))
            {
                // Actions whose system and operation map to no operation kind stay unlinked.
                if (KindOf(action) is not { } kind) continue;
                // Операция Честного ЗНАКа заводится на товарную группу, прочие — на партию.
                var subject = action.System == ExternalSystem.ChestnyZnak ? action.ProductGroup : action.Consignment;
                // The first operation of the kind matches when either side has no subject or both
                // are equal. For example, a Честный ЗНАК action for group A takes an operation
                // with subject A or with none, but not one with subject B.
                var operation = operations.FirstOrDefault(o => o.Kind == kind
                    && (o.Subject is null || subject is null || o.Subject == subject));
                if (operation is not null)
                    await _plans.LinkOperationAsync(action.Id, operation.Id, ct);
            }
        }
    }

    /// <summary>Планирует подтверждённую приёмку или возврат, если плана по ней ещё нет.</summary>
    public async Task EnsurePlannedForTaskAsync(Guid taskId, CancellationToken ct = default)
    {
        // Missing tasks and task types other than receiving or customer return are ignored.
        var task = await _tasks.FindByIdAsync(taskId, ct);
        if (task is null || task.Type is not (WarehouseTaskType.Receiving or WarehouseTaskType.ReturnCustomer)) return;
        var type = task.Type == WarehouseTaskType.ReturnCustomer ? WarehouseEventType.ReturnReceived : WarehouseEventType.ReceiptAccepted;
        // No event means the task is not yet confirmed, so nothing is planned or linked.
        if (await ReceiptEventAsync(task, type, null, ct) is not { } receipt) return;
        // An existing current plan is left as it is, so changed facts are not replanned here;
        // linking still runs every time.
        if (await _plans.FindCurrentAsync(receipt.Key, ct) is null)
            await PlanAsync(receipt, SystemActor, ct);
        await LinkSubjectAsync(taskId, ct);
    }

    /// <summary>Планирует отправленный рейс по фактам отгрузки, если плана по нему ещё нет.</summary>
    public async Task EnsurePlannedForShipmentAsync(Guid shipmentId, CancellationToken ct = default)
    {
        // Without dispatch facts the shipment has not been sent, and nothing happens.
        if (await _shipments.FindDispatchFactsAsync(shipmentId, ct) is not { } facts) return;
        // The dispatch time is used both as the event time and for resolving each line's
        // regulation.
        var dispatched = new WarehouseEvent(WarehouseEventType.ShipmentDispatched, WarehouseEvent.ShipmentSubject,
            shipmentId, facts.Number, facts.DispatchedAt, [OurRole.Sender], TransportMode.Road,
            await StopsAsync(facts.Stops, facts.DispatchedAt, ct));
        if (await _plans.FindCurrentAsync(dispatched.Key, ct) is null)
            await PlanAsync(dispatched, SystemActor, ct);
        // Linking runs even when a plan already existed, so operations created since then get
        // attached.
        await LinkSubjectAsync(shipmentId, ct);
    }

    /// <summary>Текущие планы субъекта с состоянием каждого действия.</summary>
    public async Task<IReadOnlyList<RegulatoryPlanView>> ViewSubjectAsync(Guid subjectId, CancellationToken ct = default)
    {
        var views = new List<RegulatoryPlanView>();
        foreach (var plan in await _plans.ListCurrentBySubjectAsync(subjectId, ct))
        {
            var actions = new List<PlannedActionView>(plan.Actions.Count);
            foreach (var action in plan.Actions)
            {
                // Operations are fetched one at a time for each linked action.
                var operation = action.OperationId is { } id ? await _operations.FindAsync(id, ct) : null;
                var (state, note) = await StateAsync(plan, action, operation, ct);
                actions.Add(new PlannedActionView(action, state, note, operation));
            }
            views.Add(new RegulatoryPlanView(plan, actions));
        }
        return views;
    }

    private async Task<(ExternalActionState State, string Note)> StateAsync(
        StoredRegulatoryPlan plan, StoredPlannedAction action, OperationExecution? operation, CancellationToken ct)
    {
        // Outcome is checked first. Actions that are not required or need configuration report
        // their reason, whatever operation is linked.
        if (action.Outcome == PlannedActionOutcome.NotRequired) return (ExternalActionState.NotRequired, action.Reason);
        if (action.Outcome == PlannedActionOutcome.NeedsConfiguration) return (ExternalActionState.NeedsConfiguration, action.Reason);
        // A step of the action's own system in the linked operation decides the state. Its note is
        // the last error, else the external reference, else empty.
        if (operation?.Steps.FirstOrDefault(s => s.System == action.System) is { } step)
            return (ExternalActionStates.From(step), step.LastError ?? step.ExternalReference ?? "");
        // Without such a step, ЭТрН and Меркурий actions ask their linker when one is registered;
        // all other systems fall through to null.
        var linked = action.System switch
        {
            ExternalSystem.Etrn when _etrn is not null => await _etrn.StateAsync(plan, action, ct),
            ExternalSystem.Mercury when _mercury is not null => await _mercury.StateAsync(plan, action, ct),
            _ => null,
        };
        // With no linker answer the action reads as Planned, with a note that it has not run yet.
        return linked is { } s ? (s.State, s.Outcome ?? "") : (ExternalActionState.Planned, "Ещё не выполнялось.");
    }

    /// <summary>
    /// Maps a stored action to the operation kind used for linking. Честный ЗНАК and ЭТрН match on
    /// system alone, the others on exact operation names, and any other pair gives null.
    /// </summary>
    private static OperationKind? KindOf(StoredPlannedAction action) => (action.System, action.Operation) switch
    {
        (ExternalSystem.OneC, "ACCEPTANCE") => OperationKind.ReceiptAcceptance,
        (ExternalSystem.ChestnyZnak, _) => OperationKind.ChestnyZnakAcceptance,
        (ExternalSystem.Edo, "UPD_BUYER_TITLE") => OperationKind.EdoBuyerTitle,
        (ExternalSystem.Edo, "UPD_SELLER_TITLE") => OperationKind.EdoSellerTitle,
        (ExternalSystem.Mercury, "VSD_INCOMING") => OperationKind.MercuryIncomingVsd,
        (ExternalSystem.Mercury, "VSD_OUTGOING") => OperationKind.MercuryOutgoingVsd,
        (ExternalSystem.Mercury, "INVENTORY") => OperationKind.MercuryInventory,
        (ExternalSystem.Etrn, _) => OperationKind.EtrnTitle,
        _ => null,
    };

    /// <summary>Партии отгрузки — по одной на точку доставки, ключ «stop-N».</summary>
    private async Task<IReadOnlyList<PlanningConsignment>> StopsAsync(
        IReadOnlyList<StopFacts> stops, DateTimeOffset at, CancellationToken ct)
    {
        var consignments = new List<PlanningConsignment>(stops.Count);
        // Options are read once per call, so all stops of one shipment share the same transaction
        // setting.
        var options = _options();
        foreach (var stop in stops)
        {
            // The destination becomes a party without a country code. Its transaction is derived
            // from the configured setting only, as outbound.
            var party = new PlanningParty(stop.Destination.Name, stop.Destination.Ids.Inn, null, "отгрузка");
            var (transaction, why) = BusinessTransactions.Derive(
                options.Transaction, "настройки", party, inbound: false, options.OrganizationInn ?? "");
            var lines = new List<PlanningLine>(stop.Lines.Count);
            foreach (var line in stop.Lines)
            {
                // Every stop line is resolved for shipping at the given time, whatever event the
                // stops belong to.
                var r = await _regulation.ResolveAsync(line.ProductId, line.Gtin, RegulatedOperation.Shipping, at, ct);
                lines.Add(new PlanningLine(line.LineNo, line.ProductId, line.ProductName, line.Gtin,
                    r.ChestnyZnakMode, r.ChestnyZnakGroup, r.MercuryRequired, r.EtrnRequired,
                    line.ShippedQuantity, line.Codes, r.Reason));
            }
            // The consignment key follows the stop sequence. For example, Sequence 3 gives key
            // "stop-3" and title "точка 3: " followed by the destination name.
            consignments.Add(new PlanningConsignment($"stop-{stop.Sequence}",
                $"точка {stop.Sequence}: {stop.Destination.Name}", party, transaction, why, lines));
        }
        return consignments;
    }
}
