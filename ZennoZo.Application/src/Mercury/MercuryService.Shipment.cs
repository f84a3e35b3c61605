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

/// <summary>
/// Сведения для Меркурия по грузу рейса («исходящий эВСД»): планируются по полному погрузу рейса,
/// а их оформление блокирует отправку машины; при изменении груза оформленное — аннулируется,
/// неоформленное — пересобирается.
/// </summary>
public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    /// <summary>Строки Меркурия, которые по плану ещё нужно оформить для этой партии.</summary>
    private static IReadOnlyList<int> MercuryLinesOf(StoredRegulatoryPlan? ready, string consignment)
        => ready?.Actions
               .Where(a => a.System == ExternalSystem.Mercury && a.Outcome == PlannedActionOutcome.Required
                           && a.Consignment == consignment)
               .SelectMany(a => a.Lines)
               .Distinct()
               .ToList()
           ?? [];

    /// <summary>Заявки по сведениям рейса (одна, либо по одной на точку разгруза).</summary>
    public async Task<IReadOnlyList<OperationExecution>> OutgoingOperationsAsync(
        MercuryShipmentSnapshot snapshot, CancellationToken ct = default)
    {
        var ops = await _operations.ListByTaskAsync(snapshot.ShipmentId, ct);
        // A null subject is read as "". Requests from other revisions are left out.
        return ops.Where(o => o.Kind == OperationKind.MercuryOutgoingVsd
                              && MercuryOutboundKeys.Revision(o.Subject ?? "") == snapshot.Revision).ToList();
    }

    /// <summary>Оформленные (согласованные Меркурием) эВСД рейса по этому выпуску сведений.</summary>
    public async Task<IReadOnlyList<MercuryOutgoingDocument>> IssuedDocumentsAsync(
        MercuryShipmentSnapshot snapshot, CancellationToken ct = default)
    {
        var docs = await _repository.ListOutgoingAsync(snapshot.ShipmentId, ct);
        // Documents are matched to the revision through their consignment key.
        return docs.Where(d => MercuryOutboundKeys.Revision(d.Consignment) == snapshot.Revision).ToList();
    }

    /// <summary>Заявка аннулирования по этому эВСД или null.</summary>
    private async Task<OperationExecution?> WithdrawalOfAsync(
        Guid shipmentId, string vsdUuid, CancellationToken ct)
        => await _operations.FindByTaskAsync(shipmentId, OperationKind.MercuryWithdrawVsd, "withdraw-" + vsdUuid, ct);

    /// <summary>Есть ли заявка отзыва, ещё не ставшая документом (не подтверждённый отказ) — пересобирать нельзя.</summary>
    private async Task<bool> AnnulmentRequestedAsync(MercuryShipmentSnapshot snapshot, CancellationToken ct)
    {
        foreach (var doc in await IssuedDocumentsAsync(snapshot, ct))
        {
            var withdrawal = await WithdrawalOfAsync(snapshot.ShipmentId, doc.Uuid, ct);
            // A withdrawal request with any Mercury status except Skipped (withdrawn before sending) counts as
            // requested and blocks rebuilding, including one that is already confirmed.
            if (withdrawal is not null && withdrawal.Step(ExternalSystem.Mercury).Status != ExternalStepStatus.Skipped)
                return true;
        }
        return false;
    }

    /// <summary>Заявка идёт (в Меркурии есть незавершённая) — пересобирать нельзя.</summary>
    private static bool InFlight(OperationExecution o)
    {
        var s = o.Step(ExternalSystem.Mercury).Status;
        // These three statuses mean a request may still produce a document in Mercury. Rebuild,
        // change and annulment are refused while any of them holds.
        return s is ExternalStepStatus.Submitted
            or ExternalStepStatus.Running or ExternalStepStatus.Uncertain;
    }

    private static string StopLabel(MercuryShipmentSnapshot snapshot, string subject)
    {
        // The stop label is used only when the subject carries a stop number present in the facts.
        // Otherwise the consignment key is shown.
        if (MercuryOutboundKeys.Stop(subject) is { } stop
            && snapshot.Facts.Stops.FirstOrDefault(s => s.Sequence == stop) is { } destination)
            return $"точка {stop} «{destination.Destination.Name}»";
        return MercuryOutboundKeys.Consignment(subject);
    }

    /// <summary>
    /// Перед любым изменением рейса (состав, водитель, машина, отмена).
    /// Бросает ошибку, если по грузу рейса эВСД уже в Меркурии — груз оформлен этими документами,
    /// менять его нельзя без аннулирования. Иначе — гасит незавершённое оформление.
    /// </summary>
    public async Task BeforeShipmentChangeAsync(Shipment shipment, string change, string actor,
        CancellationToken ct = default)
    {
        // "CHANGED" marks the discard kind. The reason records which change came before issuing.
        await LockOrDiscardAsync(shipment, change, actor, "CHANGED", change + " до оформления эВСД", ct);
    }

    /// <summary>
    /// Блокирует отправку машины, пока груз собран, а эВСД по нему ещё не оформлены в Меркурии
    /// или груз разошёлся со сведениями.
    /// </summary>
    public async Task<DispatchReadiness> DispatchReadinessAsync(Shipment shipment, CancellationToken ct = default)
    {
        // Readiness is checked only for a shipment that is Loaded and is not being cancelled. Every
        // other state passes.
        if (shipment.Status != OutboundStatus.Loaded || shipment.IsCancelling)
            return DispatchReadiness.Yes;
        // force is false here, so a trip whose eVSD were annulled is not refrozen unchanged.
        var ready = await FreezeReadyAsync(shipment, SystemActor, force: false, ct);
        if (!ready.HasMercuryLines)
            return DispatchReadiness.Yes;   // меркурьевского товара в рейсе нет — отправка без Меркурия
        var snapshot = ready.Snapshot;
        // There are Mercury lines in the plan but no current snapshot, so dispatch is refused
        // until the load or the data changes.
        if (snapshot is null)
            return new DispatchReadiness(false, NotIssuedCode,
                "Нельзя отправить машину: эВСД по рейсу аннулированы в Меркурии, а груз не изменён. "
                + "Измените груз или пересоберите сведения («Меркурий» → «Пересобрать»), чтобы оформить эВСД заново.");

        // A snapshot can exist before its plan is ready. Dispatch waits for the plan.
        var readyPlan = await ReadyPlanAsync(shipment.Id, ct);
        if (readyPlan is null)
            return new DispatchReadiness(false, NotIssuedCode,
                "Нельзя отправить машину: сведения для Меркурия зафиксированы, но эВСД ещё не запланирован. "
                + "Повторите через минуту.");
        // груз разошёлся со сведениями — отправку не пускаем
        var factsDifferences = MercuryShipmentFacts.Differences(snapshot.Facts, shipment.ReadyFacts(_clock.UtcNow),
            MercuryLines(readyPlan));
        if (factsDifferences.Count > 0)
            return new DispatchReadiness(false, FactsChangedCode,
                "Нельзя отправить машину: груз не совпадает со сведениями, по которым оформляется эВСД — "
                + string.Join("; ", factsDifferences)
                + ". Верните груз как был или пересоберите сведения на странице «Меркурий».");
        // A stop that is Done but annulled still blocks dispatch, the same as one that is not
        // done.
        var states = (await StopStatesAsync(snapshot, readyPlan, ct)).Where(x => x.State != ExternalActionState.Succeeded || x.Annulled).ToList();
        if (states.Count == 0)
            return DispatchReadiness.Yes;   // все точки оформлены — машина к отправке готова
        // Licensing is reported before configuration. Only one of the two notes is added.
        var disabled = !Licensed ? " Модуль «Меркурий» не входит в лицензию — эВСД не может быть оформлен."
            : !Configured ? " Меркурий не подключён («Настройка → Меркурий») — эВСД не может быть оформлен." : "";
        // Stop 0 or below has no stop number, so the consignment key labels it.
        var waiting = states.Select(x => $"{(x.Stop > 0 ? $"точка {x.Stop}" : x.Consignment)} «{x.Destination}»: {WaitingText(x)}").ToList();
        return new DispatchReadiness(false, NotIssuedCode,
            "Нельзя отправить машину: ждём оформления эВСД в Меркурии — " + string.Join("; ", waiting) + "." + disabled);
    }

    private static string WaitingText(StopState x)
    {
        // An annulled stop shows the annulment text whatever its state, and its note is not
        // appended.
        var text = x.Annulled ? "эВСД аннулируется / аннулирован" : x.State switch
        {
            ExternalActionState.Planned => "ещё не оформлен",
            ExternalActionState.Pending => "заявка в очереди на отправку",
            ExternalActionState.Processing or ExternalActionState.Submitted => "заявка обрабатывается в Меркурии",
            ExternalActionState.Uncertain => "результат заявки неизвестен — проверяем в Меркурии, повторно не отправляем",
            ExternalActionState.FailedRetryable => "Меркурий недоступен — отправим снова",
            ExternalActionState.Rejected => "Меркурий отклонил заявку",
            ExternalActionState.NeedsConfiguration => "нужна настройка или решение человека",
            ExternalActionState.CredentialInvalid => "Меркурий не принял ключ или пароль",
            ExternalActionState.Forbidden => "у пользователя ВетИС нет прав",
            _ => "ещё не оформлен",
        };
        // A note is appended only when it is non-empty and the stop is not annulled.
        return x is { Note: { Length: > 0 } n } && !x.Annulled ? text + " (" + n + ")" : text;
    }

    /// <summary>При отправке машины: отправляемый груз должен совпадать со сведениями, по которым оформлены эВСД.</summary>
    public async Task VerifyDispatchedAsync(Shipment shipment, ShipmentFacts facts, CancellationToken ct = default)
    {
        var snapshot = await CurrentSnapshotAsync(shipment.Id, ct);
        // With no current snapshot there is nothing to compare, and dispatch proceeds unchecked.
        if (snapshot is null)
            return;
        var differences = MercuryShipmentFacts.Differences(snapshot.Facts, facts,
            MercuryLines(await ReadyPlanAsync(shipment.Id, ct)));
        if (differences.Count > 0)
            throw new DomainException(FactsChangedCode,
                "Нельзя отправить машину: отправляемый груз не совпадает со сведениями эВСД — "
                + string.Join("; ", differences) + ".");
        // The audit record is written only when the dispatched load matches the snapshot.
        await AuditAsync("mercury.outgoing.dispatched",
            new { shipment = shipment.Number, revision = snapshot.Revision, facts = snapshot.FactsSha256 });
    }

    /// <summary>Общая проверка блокировки и отзыва заявок по эВСД для любой операции, которая фиксирует груз рейса (смена состава, отмена, пересборка).</summary>
    private async Task LockOrDiscardAsync(Shipment shipment, string change, string actor, string kind,
        string reason, CancellationToken ct)
    {
        var snapshot = await CurrentSnapshotAsync(shipment.Id, ct);
        if (snapshot is null)
            return;
        var allOps = await OutgoingOperationsAsync(snapshot, ct);
        // An issued document is checked before in-flight requests, so the issued error wins when
        // both exist.
        var issued = allOps.Where(o => o.Step(ExternalSystem.Mercury).Status == ExternalStepStatus.Succeeded).ToList();
        if (issued.Count > 0)
        {
            var docs = await IssuedDocumentsAsync(snapshot, ct);
            var list = string.Join("; ", issued.Select(o =>
                StopLabel(snapshot, o.Subject ?? "") + ": эВСД "
                + string.Join(", ", docs.Where(d => d.OperationId == o.Id).Select(d => "№ " + (d.Number ?? MercuryAllocator.Short(d.Uuid))))));
            throw new DomainException("shipment.mercury_issued",
                $"{change} нельзя: по рейсу {shipment.Number} уже оформлены эВСД в Меркурии ({list}). "
                + "Груз, получатель, количество и партии закреплены этими документами. Сначала аннулируйте эВСД "
                + "(«Меркурий» → «Аннулировать эВСД»), затем меняйте рейс.");
        }
        var busy = allOps.Where(InFlight).ToList();
        // AnnulmentRequestedAsync is queried only when nothing is in flight. Either condition
        // throws, so the discard below runs only when nothing is issued, in flight or awaiting
        // annulment.
        if (busy.Count > 0 || await AnnulmentRequestedAsync(snapshot, ct))
            throw new DomainException("shipment.mercury_in_progress",
                change + " нельзя: заявка на эВСД уже в Меркурии и ответа ещё нет ("
                + string.Join("; ", busy.Select(o => StopLabel(snapshot, o.Subject ?? ""))) + "). Дождитесь результата: оформленный эВСД "
                + "потом можно аннулировать, отклонённый — пересобрать.");
        await DiscardAsync(snapshot, kind, reason, actor, ct);
    }

    /// <summary>Погасить незавершённые заявки и сведения рейса (груз рейса изменился до оформления).</summary>
    private async Task DiscardAsync(MercuryShipmentSnapshot snapshot, string kind, string reason, string actor,
        CancellationToken ct)
    {
        // не дошедшие до эВСД заявки отзываем — отозванное не уходит в Меркурий
        foreach (var op in await OutgoingOperationsAsync(snapshot, ct))
            if (op.Step(ExternalSystem.Mercury) is { NeedsRun: true } or { NeedsCredentials: true })
                await _coordinator.WithdrawAsync(op.Id,
                    "Сведения для Меркурия пересобраны: " + reason, actor, ct);
        // внутренняя привязка к вывозу становится бессмысленной — всё пойдёт заново
        var allocations = await _repository.ListAllocationsAsync(snapshot.ShipmentId, null, ct);
        // Only allocations of this revision are deleted. Distinct makes one delete call per
        // consignment.
        foreach (var consignment in allocations.Where(a => MercuryOutboundKeys.Revision(a.Consignment) == snapshot.Revision)
                     .Select(a => a.Consignment).Distinct())
            await _repository.DeleteUnfrozenAllocationsAsync(snapshot.ShipmentId, consignment, ct);
        // The snapshot is discarded last, after its requests are withdrawn and its allocations
        // removed.
        await _repository.DiscardSnapshotAsync(snapshot.ShipmentId, snapshot.Revision, _clock.UtcNow, actor, kind, reason, ct);
        await AuditAsync("mercury.outgoing.snapshot-discarded",
            new { shipment = snapshot.Facts.Number, revision = snapshot.Revision, kind, reason, actor });
    }

    /// <summary>
    /// Сознательно пересобрать сведения: погасить незавершённое (по грузу рейса — в транзакции с
    /// отзывом заявок), собрать новую редакцию и запланировать заявки заново.
    /// </summary>
    public async Task<MercuryShipmentSnapshot> RebuildAsync(Guid shipmentId, string reason, string actor,
        CancellationToken ct = default)
    {
        // A blank or whitespace-only reason is refused. The reason is trimmed everywhere it is
        // stored.
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("mercury.reason_required", "Укажите причину.");
        var shipment = await _shipments.FindAsync(shipmentId, ct)
            ?? throw new DomainException("shipment.not_found", "Рейс не найден.");
        // The same status rule as the dispatch check applies: Loaded and not cancelling.
        if (shipment.Status != OutboundStatus.Loaded || shipment.IsCancelling)
            throw new DomainException("mercury.not_ready", "Пересобрать можно только полностью погруженный и ещё не отправленный рейс.");
        // Lock and discard share one transaction. The new revision is frozen only after it
        // completes, outside it.
        await _uow.InTransactionAsync(async () =>
        {
            await LockOrDiscardAsync(shipment, "Пересобрать сведения", actor, "REBUILT", reason.Trim(), ct);
            return true;
        }, ct);
        // Unlike the dispatch check, rebuilding freezes even an unchanged annulled trip.
        var ready = await FreezeReadyAsync(shipment, actor, force: true, ct);
        await AuditAsync("mercury.outgoing.rebuilt", new { shipment = shipment.Number, actor, reason = reason.Trim(), revision = ready.Snapshot?.Revision });
        return ready.Snapshot!;
    }

    /// <summary>
    /// Аннулировать оформленные эВСД рейса до отправки машины: отозвать неушедшие заявки и
    /// поставить заявку аннулирования на каждый эВСД. Возвращает число новых заявок.
    /// </summary>
    public async Task<int> AnnulOutgoingAsync(Guid shipmentId, string reason, string actor,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("mercury.reason_required", "Укажите причину аннулирования.");
        var shipment = await _shipments.FindAsync(shipmentId, ct)
            ?? throw new DomainException("shipment.not_found", "Рейс не найден.");
        // Annulment is refused only after Shipped or Delivered. Other statuses, including
        // Loaded, are allowed.
        if (shipment.Status is OutboundStatus.Shipped or OutboundStatus.Delivered)
            throw new DomainException("mercury.annul_after_dispatch",
                "Машина уже отправлена: эВСД сопровождает груз. Аннулирование после отправки здесь не делается (возврат — отдельный процесс).");
        var snapshot = await CurrentSnapshotAsync(shipmentId, ct)
            ?? throw new DomainException("mercury.nothing_to_annul",
                "По рейсу нет зафиксированных сведений для Меркурия — аннулировать нечего.");
        var ops = await OutgoingOperationsAsync(snapshot, ct);
        // In-flight requests are checked before issued documents, so a pending answer is reported
        // first.
        if (ops.Any(InFlight))
            throw new DomainException("shipment.mercury_in_progress",
                "Заявка на эВСД ещё в Меркурии без ответа — дождитесь результата, затем аннулируйте.");
        var docs = await IssuedDocumentsAsync(snapshot, ct);
        if (docs.Count == 0)
            throw new DomainException("mercury.nothing_to_annul",
                "Оформленных эВСД нет — аннулировать нечего. Чтобы собрать сведения заново, нажмите «Пересобрать».");
        // Configuration is checked after the document count, so "nothing to annul" is reported
        // ahead of it.
        if (!Configured || !Licensed)
            throw new DomainException("mercury.not_configured",
                "Меркурий не подключён (или не входит в лицензию) — аннулировать эВСД нельзя.");
        var settings = _settings.Current;
        // When the warehouse location has no enterprise, the first configured enterprise is used.
        // First() throws if that list is empty.
        var enterprise = settings.EnterpriseFor(shipment.WarehouseLocationId)?.Guid ?? settings.EnterpriseGuids.First();
        var planned = 0;
        await _uow.InTransactionAsync(async () =>
        {
            // Requests that have not run yet are withdrawn in the same transaction that queues the
            // annulments, so they are not sent alongside them.
            foreach (var op in ops.Where(o => o.Step(ExternalSystem.Mercury).NeedsRun
                                              || o.Step(ExternalSystem.Mercury).NeedsCredentials))
                await _coordinator.WithdrawAsync(op.Id, "эВСД рейса аннулируются: " + reason.Trim(), actor, ct);
            foreach (var doc in docs)
            {
                var operationId = Guid.NewGuid();
                // "SS-WD-" plus 32 hex digits is 38 characters; the slice keeps the first 32, so
                // the prefix and the first 26 digits of the operation id.
                var requestId = $"SS-WD-{operationId:N}"[..32];
                var request = new MercuryWithdrawRequest(requestId, settings.InitiatorLogin ?? "", doc.Uuid,
                    reason.Trim(), _clock.UtcNow);
                IReadOnlyList<MercuryOperationSource>? sources = null;
                // A source is passed only when the document names a source stock entry, with the
                // document's volume.
                if (doc.SourceStockEntryGuid is { } source)
                    sources = [new MercuryOperationSource(source, "", doc.Volume, Guid.Empty)];
                var meta = new MercuryOperationMeta(MercuryApplicationKind.WithdrawVetDocument, requestId, enterprise, doc.Uuid,
                    null, sources, null, null, null,
                    "аннулирование эВСД № " + (doc.Number ?? MercuryAllocator.Short(doc.Uuid)) + ": " + reason.Trim(),
                    snapshot.Facts.Number);
                var frozen = await _coordinator.FreezeAsync<MercuryOperationInput>(_handler, new MercuryOperationInput(
                    operationId, shipmentId, OperationKind.MercuryWithdrawVsd, doc.OperationId, "withdraw-" + doc.Uuid,
                    VetIsApplicationXml.Build(request), meta, _clock.UtcNow,
                    new { shipment = shipment.Number, vsd = doc.Uuid, reason }), actor, ct);
                // A call for a document that already has a withdrawal request returns Created
                // false and is not counted, so a repeat call can return 0.
                if (frozen.Succeeded && frozen.Value.Created)
                    planned++;
            }
            return true;
        }, ct);
        await AuditAsync("mercury.outgoing.annul-requested",
            new { shipment = shipment.Number, revision = snapshot.Revision, actor, reason = reason.Trim(), vsd = docs.Select(d => d.Uuid) });
        return planned;
    }

    /// <summary>
    /// Any kind other than the two named is titled as a shortage.
    /// </summary>
    public static string KindTitle(MercuryDispositionKind k) => k switch
    {
        MercuryDispositionKind.RetailSale => "Розничная продажа конечному потребителю",
        MercuryDispositionKind.Disposal => "Утилизация / порча",
        _ => "Недостача / потеря",
    };

    /// <summary>Понятная запись причины списания (без кодов).</summary>
    public static string ReasonText(MercuryDispositionKind k, string reason) => k switch
    {
        MercuryDispositionKind.RetailSale => "Реализация конечному потребителю",
        MercuryDispositionKind.Disposal => "Утилизация: " + reason.Trim(),
        _ => "Недостача: " + reason.Trim(),
    };

    /// <summary>Дополнить запись складского журнала предприятием заявки; пустая активная запись считается израсходованной.</summary>
    private static MercuryStockEntry Normalized(MercuryStockEntry e, MercuryOperationMeta meta)
    {
        // The enterprise is filled from the request only when the entry has none.
        if (string.IsNullOrWhiteSpace(e.EnterpriseGuid))
            e = e with { EnterpriseGuid = meta.EnterpriseGuid };
        // Only an Active entry with quantity 0 or below becomes Consumed. Other statuses are kept
        // as they are.
        if (e.Quantity > 0 || e.Status != MercuryStockEntryStatus.Active)
            return e;
        return e with { Status = MercuryStockEntryStatus.Consumed };
    }
}
