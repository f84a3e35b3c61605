/*
 * Builds and drives electronic transport waybills (ЭТрН). Outgoing drafts are made from a
 * shipment's dispatch facts, one per transport-document group, and the service builds the titles
 * for the roles this participant holds. Incoming waybills are pulled from the operator, parsed
 * from their title 1 file, and stored together with the counterparty titles already signed. Each
 * title we built and moved past Prepared gets an operation in the external queue through
 * EnsureOperationsAsync. SyncTitlesAsync copies the queue outcomes back into the titles, and
 * operation ids are cached per document and title kind in memory. Background passes fetch incoming
 * documents, poll the operator's document status on a growing delay and prepare the next title in
 * the chain.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Электронная транспортная накладная: черновики по фактам отгрузки, титулы по ролям участника,
/// отправка через очередь и приём входящих от оператора ИС ЭПД (<see cref="SyncIncomingAsync"/>).
/// </summary>
public sealed class EtrnService : IExternalOperationSource
{
    /// <summary>
    /// Writes the notes one after another in their given order, awaiting each write.
    /// SyncTitlesAsync calls it only after the changed document has been saved.
    /// </summary>
    async Task AuditAllAsync(IEnumerable<EtrnAuditNote> notes, CancellationToken ct)
    {
        foreach (var note in notes) await AuditAsync(note.Actor, note.Action, note.Detail, ct);
    }

    /// <summary>
    /// Prepended to every action name by AuditAsync, so "draft_created" is logged as
    /// "etrn.draft_created".
    /// </summary>
    public const string AuditPrefix = "etrn.";

    private readonly IEtrnRepository repository;
    private readonly IShipmentRepository shipments;
    private readonly IEtrnSettingsStore settings;
    private readonly IEtrnOperatorAdapter adapter;
    private readonly IEtrnTitleBuilder titleBuilder;
    private readonly ExternalOperationCoordinator coordinator;
    private readonly IOperationRepository operations;
    /// <summary>
    /// A factory, not an instance: it is invoked on each CheckAsync call and may yield null, which
    /// the connection check reports as a missing signing module.
    /// </summary>
    private readonly Func<ISignatureProvider?> signatureProvider;
    private readonly IAuditLog audit;
    private readonly IClock clock;
    /// <summary>
    /// Read on every PollDelay call, so changed polling bounds apply to the next check without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<EtrnWorkerOptions> options;
    /// <summary>
    /// Copies queue operation state into titles. It is built in the constructor over the same
    /// operation repository and clock as the service.
    /// </summary>
    private readonly EtrnTitleSync sync;
    /// <summary>
    /// Optional. When it is null, title 3 cannot be built and FollowUpAsync reports the receipt
    /// source as missing.
    /// </summary>
    private readonly IEtrnReceiptSource? receipts;
    /// <summary>
    /// Optional. When it is present, its product measures override those kept in the ЭТрН settings
    /// while drafts are created.
    /// </summary>
    private readonly IOneCMasterDataRepository? masterData;

    /// <summary>Имя, от которого пишет журнал фоновый цикл ЭТрН.</summary>
    public const string EtrnPlannerActor = "СкладСкан (автоматически)";

    /// <summary>Идентификаторы операций очереди по титулам документов.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid DocumentId, EtrnTitleKind Kind), Guid> _operationIds = new();

    /// <summary>
    /// Receipts and master data are optional and default to null; every other dependency is stored
    /// as given.
    /// </summary>
    public EtrnService(
        IEtrnRepository repository,
        IShipmentRepository shipments,
        IEtrnSettingsStore settings,
        IEtrnOperatorAdapter adapter,
        IEtrnTitleBuilder titleBuilder,
        ExternalOperationCoordinator coordinator,
        IOperationRepository operations,
        Func<ISignatureProvider?> signatureProvider,
        IAuditLog audit,
        IClock clock,
        Func<EtrnWorkerOptions> options,
        IEtrnReceiptSource? receipts = null,
        IOneCMasterDataRepository? masterData = null)
    {
        this.repository = repository;
        this.shipments = shipments;
        this.settings = settings;
        this.adapter = adapter;
        this.titleBuilder = titleBuilder;
        this.coordinator = coordinator;
        this.operations = operations;
        this.signatureProvider = signatureProvider;
        this.audit = audit;
        this.clock = clock;
        this.options = options;
        this.receipts = receipts;
        this.masterData = masterData;
        // The title synchroniser shares the operation repository and clock with this service
        // rather than receiving its own.
        sync = new EtrnTitleSync(operations, clock);
    }

    /// <summary>
    /// Resolves the queue handler registered under "etrn-title" and casts it; the cast throws
    /// InvalidCastException if that key maps to a different handler type.
    /// </summary>
    private EtrnTitleOperation Handler => (EtrnTitleOperation)coordinator.Handler("etrn-title");

    /// <summary>
    /// Both halves are required: an operator must be chosen in settings, and the adapter must
    /// report that it has credentials.
    /// </summary>
    private bool Configured => settings.Current.HasProvider && adapter.IsConfigured;

    /// <summary>Черновики ТрН по отгрузке: по одному на группу (см. <see cref="TransportDocumentGrouping"/>).</summary>
    public async Task<IReadOnlyList<TransportDocumentGroup>> GroupsAsync(
        Guid shipmentId,
        IReadOnlyDictionary<string, Party>? consignors = null,
        CancellationToken ct = default)
    {
        // A null result means the shipment has no dispatch facts yet, and grouping is refused with
        // etrn.not_dispatched.
        var facts = await shipments.FindDispatchFactsAsync(shipmentId, ct)
                    ?? throw new DomainException("etrn.not_dispatched", "A waybill is built from dispatch facts: the shipment is not dispatched yet.");
        // The grouping policy is built from the current settings on each call, so a changed merge
        // setting affects the next plan.
        return TransportDocumentGrouping.Plan(facts, Policy(consignors));
    }

    /// <param name="queue">Тихая отправка: в очередь — только при включённой автоотправке
    /// (<see cref="EtrnSettings.AutoSubmit"/>).</param>
    public async Task<IReadOnlyList<EtrnDraftResult>> CreateDraftsAsync(
        Guid shipmentId,
        int? stopSequence,
        IReadOnlyDictionary<Guid, EtrnUnitMeasures>? measures,
        string actor,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, Party>? consignors = null,
        bool queue = false)
    {
        // Drafts are built only from dispatch facts; without them nothing is created and
        // etrn.not_dispatched is thrown.
        var facts = await shipments.FindDispatchFactsAsync(shipmentId, ct)
                    ?? throw new DomainException("etrn.not_dispatched", "A waybill is built from dispatch facts: the shipment is not dispatched yet.");
        var current = settings.Current;
        // Measures are layered: settings first, then master data, then the caller's map, each
        // later layer overwriting per product. If settings give product X 2 kg, master data 2.5 kg
        // and the caller 3 kg, the draft uses 3 kg.
        var merged = new Dictionary<Guid, EtrnUnitMeasures>(current.ProductMeasures ?? new Dictionary<Guid, EtrnUnitMeasures>());
        if (masterData is not null)
        {
            foreach (var (productId, product) in await masterData.ListProductMeasuresAsync(ct))
            {
                // Master data fills weight, volume and units per package; the second measure is
                // left null for these products.
                merged[productId] = new EtrnUnitMeasures(product.UnitWeightKg, null, product.UnitVolumeM3, product.UnitsPerPackage);
            }
        }

        foreach (var (productId, unit) in measures ?? new Dictionary<Guid, EtrnUnitMeasures>())
        {
            merged[productId] = unit;
        }

        // The shipper party is omitted (null) only when both the organisation name and the INN are
        // blank. Otherwise the other fields are trimmed, and blank ones become null through Blank.
        var context = new EtrnDraftContext(
            string.IsNullOrWhiteSpace(current.OrganizationName) && string.IsNullOrWhiteSpace(current.Inn)
                ? null
                : new EtrnParty(current.OrganizationName ?? "", Blank(current.Inn), Blank(current.Kpp), Blank(current.LoadingAddress), Blank(current.ParticipantId), null),
            Blank(current.LoadingAddress),
            merged);
        // Without a stop sequence, every group of the shipment is planned; with one, only the
        // groups for that stop are planned.
        var groups = stopSequence is null
            ? TransportDocumentGrouping.Plan(facts, Policy(consignors))
            : TransportDocumentGrouping.ForStop(facts, stopSequence.Value, Policy(consignors));

        var results = new List<EtrnDraftResult>();
        foreach (var group in groups)
        {
            // Repeated calls are idempotent per shipment and group key. An existing document is
            // returned with created = false and its current missing list, and nothing is saved for
            // it.
            var existing = await repository.FindByGroupAsync(shipmentId, group.Key, ct);
            if (existing is not null)
            {
                results.Add(new EtrnDraftResult(existing, false, existing.Draft.MissingForTitle1()));
                continue;
            }

            // Полный черновик грузоотправителя сразу получает титул 1.
            var draft = EtrnDraftFactory.ForGroup(facts, group, context);
            // One timestamp is used both for the document's creation and for any title 1 prepared
            // in the same pass.
            var now = clock.UtcNow;
            // On our own waybill the customer is the consignee: its title 3 is awaited, not built here.
            var doc = EtrnDocument.Create(Guid.NewGuid(), draft, current.Roles.Where(r => r != EtrnRole.Consignee),
                current.HasProvider ? current.Provider : "none",
                actor, now);
            // Computed once and reused for the title 1 decision, the audit detail and the result.
            var missing = draft.MissingForTitle1();
            // Title 1 is built only when our configured roles include Shipper and the draft lacks
            // nothing. Otherwise the document is saved as a bare draft.
            if (doc.Holds(EtrnRole.Shipper) && missing.Count == 0)
            {
                // Throws etrn.signer_required if no signer is configured. That aborts the loop,
                // and documents already saved for earlier groups stay saved.
                PrepareTitle1(doc, current, actor, now);
                // Тихая отправка — только если разрешена автоотправка.
                if (queue && current.AutoSubmit && current.HasProvider)
                {
                    // Moving the title out of Prepared is what makes the SaveAsync below create a
                    // queue operation for it; a title left Prepared gets no operation.
                    doc.RequestSubmit(EtrnTitleKind.T1, current.Provider, actor, now);
                }
            }

            // Uses SaveAsync rather than the repository directly, so a title just requested for
            // submission gets its queue operation in the same step.
            await SaveAsync(doc, ct);
            await AuditAsync(actor, "draft_created",
                $"{doc.Number} ({doc.Id}): группа {group.Key} ({group.Rule}), остановки {string.Join(",", group.Stops)}, " +
                $"«{draft.Consignee.Name}», черновик SHA-256 {doc.DraftSha256}" +
                (missing.Count == 0 ? "" : "; не хватает: " + string.Join(", ", missing)),
                ct);

            // Reports created = true together with the missing fields, so the caller can show what
            // blocked title 1.
            results.Add(new EtrnDraftResult(doc, true, missing));
        }

        return results;
    }

    /// <summary>
    /// Reads MergeStopsOfSameConsignee at call time and passes along the optional consignor map
    /// unchanged.
    /// </summary>
    private EtrnGroupingPolicy Policy(IReadOnlyDictionary<string, Party>? consignors)
        => new(settings.Current.MergeStopsOfSameConsignee, consignors);

    /// <summary>
    /// The title builder returns a file name and XML, and both are stored on the document as title
    /// 1 in Prepared state. Signer and program version go into the title context.
    /// </summary>
    private void PrepareTitle1(EtrnDocument doc, EtrnSettings s, string actor, DateTimeOffset now)
    {
        var context = new EtrnTitle1Context(Signer(s), s.TitleProfile, doc.Id, now, ProgramVersion);
        var title = titleBuilder.BuildTitle1(doc.Draft, context);
        doc.PrepareTitle(EtrnTitleKind.T1, title.FileName, title.Xml, actor, now);
    }

    /// <summary>
    /// The signer name is mandatory and is trimmed. Position and INN are optional: trimmed, or null
    /// when blank.
    /// </summary>
    private static EtrnSignerInfo Signer(EtrnSettings s)
        => new(
            string.IsNullOrWhiteSpace(s.SignerName)
                ? throw new DomainException("etrn.signer_required", "Укажите подписанта (ФИО и должность) в «Настройка → ЭТрН»: он записывается в титул.")
                : s.SignerName.Trim(),
            Blank(s.SignerPosition),
            Blank(s.Inn));

    /// <summary>
    /// Only complete drafts get title 1. Because the draft cannot be edited, an incomplete one must
    /// be cancelled and recreated once the dispatch facts change.
    /// </summary>
    public async Task<EtrnDocument> PrepareTitle1Async(Guid id, string actor, CancellationToken ct = default)
    {
        var doc = await Get(id, ct);
        var missing = doc.Draft.MissingForTitle1();
        if (missing.Count > 0)
        {
            throw new DomainException("etrn.draft_incomplete",
                $"Для титула 1 не хватает: {string.Join(", ", missing)}. " +
                "Черновик неизменяем: отмените его и создайте заново, когда данные появятся в фактах отгрузки.");
        }

        PrepareTitle1(doc, settings.Current, actor, clock.UtcNow);
        // Saved directly, without EnsureOperationsAsync, because the new title is still Prepared
        // and would get no queue operation anyway.
        await repository.SaveAsync(doc, ct);
        // The null-forgiving access relies on PrepareTitle having just stored title 1.
        await AuditAsync(actor, "title_prepared", $"{doc.Number}: T1 {doc.Title(EtrnTitleKind.T1)!.FileName}", ct);
        return doc;
    }

    /// <summary>Следующий сформируемый сейчас титул ЭТрН и что для него не хватает — без создания черновика и
    /// без подписи.</summary>
    public async Task<(EtrnTitleKind Kind, IReadOnlyList<string> Missing)?> NextTitleNeedsAsync(
        EtrnDocument doc,
        CancellationToken ct = default)
    {
        // Returns null when there is no next title, when it is title 1 (built from the draft
        // elsewhere), when its role is not ours, or when it already exists.
        var kind = EtrnStateMachine.NextTitle(doc.Stage);
        if (kind is null || kind == EtrnTitleKind.T1 || !doc.Holds(EtrnStateMachine.RoleOf(kind.Value)) || doc.Title(kind.Value) is not null)
        {
            return null;
        }

        // FollowUpAsync may build the title file here, but only its missing list is returned;
        // nothing is stored on the document.
        var follow = await FollowUpAsync(doc, kind.Value, ct);
        return (kind.Value, follow.Missing);
    }

    /// <summary>Готовит следующий титул цепочки (2 / 3 / 4) вручную, без постановки в очередь. Только по
    /// роли, которую играет этот участник.</summary>
    public async Task<EtrnDocument> PrepareNextTitleAsync(Guid id, string actor, CancellationToken ct = default)
    {
        // Manual preparation, which reports each refusal as a DomainException instead of returning
        // quietly.
        var doc = await Get(id, ct);
        var next = EtrnStateMachine.NextTitle(doc.Stage);
        if (next is null || next == EtrnTitleKind.T1)
        {
            throw new DomainException("etrn.no_next_title",
                $"{doc.Number}: следующий титул — {next?.ToString() ?? "нет"}; формируется он не здесь.");
        }

        var kind = next.Value;
        if (!doc.Holds(EtrnStateMachine.RoleOf(kind)))
        {
            throw new DomainException("etrn.role_not_ours",
                $"Титул {kind} подписывает {EtrnStateMachine.RoleOf(kind)}; СкладСкан в этой роли для {doc.Number} не выступает (Настройка → ЭТрН → роли).");
        }

        // With throwMissing the missing reasons surface as etrn.title_incomplete. Role and
        // next-title checks already passed, so a false result can only mean the title already
        // exists.
        var prepared = await TryPrepareFollowUpAsync(doc, kind, actor, queue: false, ct, throwMissing: true);
        if (!prepared)
        {
            throw new DomainException("etrn.title_exists", $"{doc.Number} уже имеет титул {kind}.");
        }

        // Not queued, so the title stays Prepared, and a plain repository save is enough.
        await repository.SaveAsync(doc, ct);
        await AuditAsync(actor, "title_prepared", $"{doc.Number}: {kind} {doc.Title(kind)!.FileName}", ct);
        return doc;
    }

    /// <summary>Вручную готовит следующий титул цепочки по своей роли и ставит его в очередь.</summary>
    public async Task<EtrnDocument> AdvanceAsync(Guid id, string actor, CancellationToken ct = default)
    {
        // Unlike PrepareNextTitleAsync, this version does nothing and returns the document
        // unchanged when no title can be prepared.
        var doc = await Get(id, ct);
        var next = EtrnStateMachine.NextTitle(doc.Stage);
        // Short-circuits: TryPrepareFollowUpAsync is not called when the next title is absent or
        // is title 1.
        var prepared = next is not (null or EtrnTitleKind.T1)
                       && await TryPrepareFollowUpAsync(doc, next.Value, actor, queue: true, ct);
        if (prepared)
        {
            // SaveAsync creates a queue operation if automatic submission moved the new title out
            // of Prepared.
            await SaveAsync(doc, ct);
            await AuditAsync(actor, "title_prepared", $"{doc.Number}: {next} {doc.Title(next!.Value)!.FileName}", ct);
        }

        return doc;
    }

    /// <summary>Готовит следующий титул по своей роли, если он ещё не готов и его можно сформировать.
    /// <paramref name="queue"/>: при включённой автоотправке подготовленный титул сразу ставится на отправку.</summary>
    /// <param name="throwMissing">Если титул нельзя сформировать, бросить с причиной; без — просто <c>false</c>.</param>
    private async Task<bool> TryPrepareFollowUpAsync(EtrnDocument doc, EtrnTitleKind kind, string actor, bool queue, CancellationToken ct, bool throwMissing = false)
    {
        // Three guards: the title must not exist yet, its role must be one we hold, and it must be
        // the stage's next title. Any failure returns false without an error.
        if (doc.Title(kind) is not null || !doc.Holds(EtrnStateMachine.RoleOf(kind)) || EtrnStateMachine.NextTitle(doc.Stage) != kind)
        {
            return false;
        }

        // The file is null exactly when something is missing; in that case the reasons explain
        // why.
        var (file, missing) = await FollowUpAsync(doc, kind, ct);
        if (file is null)
        {
            if (throwMissing)
            {
                throw new DomainException("etrn.title_incomplete",
                    $"Титул {kind} для {doc.Number} не сформирован, не хватает: {string.Join("; ", missing)}.");
            }

            return false;
        }

        var now = clock.UtcNow;
        doc.PrepareTitle(kind, file.FileName, file.Xml, actor, now);
        var current = settings.Current;
        // Queuing also needs automatic submission enabled, a chosen provider and a configured
        // adapter. Otherwise the title stays Prepared until SubmitAsync.
        if (queue && current.AutoSubmit && current.HasProvider && adapter.IsConfigured)
        {
            doc.RequestSubmit(kind, adapter.Provider, actor, now);
        }

        return true;
    }

    /// <summary>Формирует титул 2 / 3 / 4 по принятому предыдущему титулу; если сформировать нельзя — без файла,
    /// со списком того, чего не хватает.</summary>
    private async Task<(EtrnTitleFile? File, IReadOnlyList<string> Missing)> FollowUpAsync(EtrnDocument doc, EtrnTitleKind kind, CancellationToken ct)
    {
        // Collects every missing reason before returning, so the caller sees the full list rather
        // than only the first gap.
        var current = settings.Current;
        var missing = new List<string>();

        // Callers in this class pass only T2, T3 or T4, each of which has a previous title, so the
        // null-forgiving Previous is satisfied.
        var preceding = doc.Title(EtrnStateMachine.Previous(kind)!.Value);
        var precedingXml = preceding?.Xml;
        var precedingSignature = preceding?.Signature;
        // The reference to the preceding title comes from its stored XML and signature. It is null
        // when they cannot form a reference.
        var precedingReference = EtrnTitleReference.From(precedingXml, precedingSignature);
        // The preceding title must have reached Succeeded. An accepted title whose file or
        // signature has not arrived yet is reported separately, because
        // ObserveCounterpartyTitlesAsync keeps requesting those from the operator.
        if (preceding is not { Status: EtrnTitleStatus.Succeeded })
        {
            missing.Add($"титул {EtrnStateMachine.Previous(kind)} ещё не принят");
        }
        else if (precedingReference is null)
        {
            missing.Add($"файл и подпись титула {EtrnStateMachine.Previous(kind)} (запрашиваются у оператора)");
        }

        // Follow-up titles carry the waybill UID, which arrives from the operator only after title
        // 1 has been accepted.
        if (string.IsNullOrWhiteSpace(doc.WaybillUid))
        {
            missing.Add("УИД ТрН (присваивает ГИС ЭПД; приходит от оператора после принятия титула 1)");
        }

        // Checked here as a missing item so that Signer below cannot throw for this reason.
        if (string.IsNullOrWhiteSpace(current.SignerName))
        {
            missing.Add("подписант (Настройка → ЭТрН)");
        }

        EtrnReceivedCargo? received = null;
        // Title 3 is built from receipt facts, which need a linked receipt task and a connected
        // receipt source.
        if (kind == EtrnTitleKind.T3)
        {
            if (doc.ReceiptTaskId is not { } taskId)
            {
                missing.Add("приёмка, к которой относится накладная (привяжите входящую ЭТрН к приёмке)");
            }
            else if (receipts is null)
            {
                missing.Add("источник фактов приёмки не подключён");
            }
            else
            {
                (received, var receiptMissing) = await receipts.ReceivedAsync(taskId, ct);
                missing.AddRange(receiptMissing);
            }
        }

        if (missing.Count > 0)
        {
            return (null, missing);
        }

        // Every build gets a fresh Guid as its identifier. WaybillUid has already been checked as
        // non-blank above.
        var context = new EtrnFollowUpContext(Signer(current), current.TitleProfile, Guid.NewGuid(), clock.UtcNow, doc.WaybillUid!,
            precedingReference, null, ProgramVersion);
        // A DomainException from the builder becomes a single missing entry; other exceptions
        // propagate to the caller.
        try
        {
            var file = kind switch
            {
                EtrnTitleKind.T2 => titleBuilder.BuildTitle2(doc.Draft, context),
                EtrnTitleKind.T3 => titleBuilder.BuildTitle3(doc.Draft, context, received!),
                _ => titleBuilder.BuildTitle4(doc.Draft, context)
            };
            return (file, Array.Empty<string>());
        }
        catch (DomainException ex)
        {
            return (null, [ex.Message]);
        }
    }

    /// <summary>Входящие: транспортные накладные, которые контрагенты выпустили на нас как грузополучателя;
    /// по каждой новой накладной оператора создаётся документ.</summary>
    /// <param name="since">С какой даты запрашивать; пусто — без ограничения.</param>
    /// <returns>Созданные документы.</returns>
    public async Task<IReadOnlyList<EtrnDocument>> SyncIncomingAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        // Incoming documents are fetched only when an operator is chosen, the adapter is
        // configured and our roles include Consignee; otherwise the result is empty.
        var current = settings.Current;
        if (!current.HasProvider || !adapter.IsConfigured || !current.Roles.Contains(EtrnRole.Consignee))
        {
            return [];
        }

        // A null since asks for everything, because DateTimeOffset.MinValue is sent as the lower
        // bound.
        var result = await adapter.GetIncomingAsync(since ?? DateTimeOffset.MinValue, ct);
        // A failed fetch is silent: nothing is created or audited, and the next pass tries again.
        if (!result.Succeeded)
        {
            return [];
        }

        var created = new List<EtrnDocument>();
        foreach (var remote in result.Value!)
        {
            // Уже заведённые не перевыгружаются.
            if (await repository.FindByProviderDocumentAsync(adapter.Provider, remote.ProviderDocumentId, ct) is not null)
            {
                continue;
            }

            // Without a title 1 file the remote document is skipped unsaved, so a later sync
            // retries it.
            if (await adapter.GetTitleFileAsync(remote.ProviderDocumentId, EtrnTitleKind.T1, ct) is not { Succeeded: true, Value: { } file })
            {
                continue;
            }

            // A title 1 that cannot be parsed is skipped the same way, and is retried on every
            // sync.
            var title1 = EtrnTitle1Reader.Read(file.Xml);
            if (title1 is null)
            {
                continue;
            }

            // When our INN is set and the title names a different consignee INN, the document is
            // not ours. A title without a consignee INN is accepted.
            if (!string.IsNullOrWhiteSpace(current.Inn) && title1.Consignee.Inn is { } consigneeInn && consigneeInn != current.Inn.Trim())
            {
                continue;
            }

            var now = clock.UtcNow;
            // Number falls back from the XML to the operator's value; the date falls back from the
            // XML to the operator's value, then to today's UTC date. Participant ids not named by the
            // title 1 file id come from the operator's sender (shipper) and our own settings (consignee).
            var draft = EtrnDraftFactory.ForIncoming(
                remote.ProviderDocumentId,
                title1.Number ?? remote.Number,
                title1.Date ?? remote.Date ?? DateOnly.FromDateTime(now.UtcDateTime),
                title1.Shipper with { ParticipantId = title1.Shipper.ParticipantId ?? Blank(remote.Shipper?.ExternalId) },
                title1.Consignee with { ParticipantId = title1.Consignee.ParticipantId ?? Blank(current.ParticipantId) },
                title1.Carrier,
                title1.DeliveryAddress);
            // The operator's name stands in as the actor for documents created from incoming
            // waybills.
            var doc = EtrnDocument.CreateIncoming(Guid.NewGuid(), draft, adapter.Provider, remote.ProviderDocumentId,
                adapter.Provider, now);
            // Title 1 is recorded as signed by the counterparty together with its file. A missing
            // file name falls back to the file id read from the title.
            doc.CounterpartyTitleSigned(EtrnTitleKind.T1, remote.Status.Title(EtrnTitleKind.T1)?.ProviderTitleId,
                remote.Status.ProviderStatus, now, file with { FileName = file.FileName ?? title1.FileId });
            // The UID may already be present in the operator's status, which lets title 3 be
            // prepared without waiting for a status check.
            doc.RegisterWaybillUid(remote.Status.WaybillUid, now);
            // Титулы, которые контрагент уже подписал, — сразу в документ.
            await ObserveCounterpartyTitlesAsync(doc, remote.Status, ct);
            // Saved directly: the document holds only counterparty titles, and
            // EnsureOperationsAsync would create operations only for our own titles.
            await repository.SaveAsync(doc, ct);
            await AuditAsync(adapter.Provider, "incoming_received",
                $"{doc.Number} ({doc.Id}): от «{draft.Shipper.Name}» (ИНН {draft.Shipper.Inn}), " +
                $"документ оператора {remote.ProviderDocumentId}", ct);
            created.Add(doc);
        }

        return created;
    }

    /// <summary>Привязать входящую ТрН к приёмке: по её фактам формируется титул 3.</summary>
    public async Task<EtrnDocument> LinkReceiptAsync(Guid id, Guid taskId, string actor, CancellationToken ct = default)
    {
        // Links the receipt, then tries to build title 3 and queue it. The result is ignored, so
        // linking succeeds even when title 3 cannot be built yet; the background advance tries
        // again later.
        var doc = await Get(id, ct);
        doc.LinkReceipt(taskId, actor, clock.UtcNow);
        await TryPrepareFollowUpAsync(doc, EtrnTitleKind.T3, actor, queue: true, ct);
        // SaveAsync creates the queue operation if title 3 was prepared and queued above.
        await SaveAsync(doc, ct);
        await AuditAsync(actor, "linked_to_receipt", $"{doc.Number}: приёмка {taskId}", ct);
        return doc;
    }

    /// <summary>
    /// Checks the in-memory cache first. Only found ids are cached, so an operation created after a
    /// miss is still found on a later call.
    /// </summary>
    private async Task<OperationExecution?> OperationOfAsync(EtrnDocument doc, EtrnTitleKind kind, CancellationToken ct)
    {
        if (_operationIds.TryGetValue((doc.Id, kind), out var cached))
        {
            // A cached id is looked up by FindAsync. If that operation no longer exists, null is
            // returned and the cache entry is kept.
            return await operations.FindAsync(cached, ct);
        }

        // Operations are matched by document id, operation kind and the title kind's name, for
        // example "T3", used as the task key.
        var found = await operations.FindByTaskAsync(doc.Id, OperationKind.EtrnTitle, kind.ToString(), ct);
        if (found is not null)
        {
            _operationIds[(doc.Id, kind)] = found.Id;
        }

        return found;
    }

    /// <summary>Идентификатор операции очереди по титулу документа.</summary>
    public async Task<Guid?> OperationIdAsync(EtrnDocument doc, EtrnTitleKind kind, CancellationToken ct = default)
        => (await OperationOfAsync(doc, kind, ct))?.Id;

    /// <summary>Сохраняет ЭТрН и заводит операции очереди по её титулам.</summary>
    private async Task SaveAsync(EtrnDocument doc, CancellationToken ct)
    {
        // The document is saved before its operations are ensured, so the queue payload refers to
        // an already stored state.
        await repository.SaveAsync(doc, ct);
        await EnsureOperationsAsync(doc, ct);
    }

    /// <summary>Заводит операцию очереди каждому построенному нами титулу, у которого её ещё нет.</summary>
    private async Task EnsureOperationsAsync(EtrnDocument doc, CancellationToken ct)
    {
        // A cancelled document gets no new queue operations.
        if (doc.Stage == EtrnDocumentStage.Cancelled)
        {
            return;
        }

        // Only our own titles that have left Prepared and have XML are considered. The list is a
        // snapshot, so the loop is unaffected by later changes to the document.
        foreach (var title in doc.Titles.Where(t => t.Origin == EtrnTitleOrigin.Ours && t.Status != EtrnTitleStatus.Prepared && t.Xml is not null).ToList())
        {
            // An existing operation means the title is already in the queue. This makes repeated
            // saves create no duplicates.
            if (await OperationOfAsync(doc, title.Kind, ct) is not null)
            {
                continue;
            }

            // The preceding title's operation id is passed along, or null when there is no
            // previous kind or it has no operation.
            var precedingKind = EtrnStateMachine.Previous(title.Kind);
            var preceding = precedingKind is null ? null : await OperationOfAsync(doc, precedingKind.Value, ct);
            // Signing counts as local unless the thumbprint is the literal "operator", and only
            // when a signature already exists or settings ask for local signing.
            var local = title.CertificateThumbprint != "operator" &&
                        (title.Signature is not null || settings.Current.LocalSigning);
            var payload = new EtrnTitleInput(doc, title.Kind, preceding?.Id, clock.UtcNow, local);
            // Титул, ждущий отправки, ставится в очередь заново; остальные переносятся с их сохранённым состоянием.
            var frozen = title.Status is EtrnTitleStatus.Queued or EtrnTitleStatus.WaitingForSignature;
            var result = frozen
                ? await coordinator.FreezeAsync(Handler, payload, EtrnPlannerActor, ct)
                : await coordinator.AdoptAsync(Handler, payload, Adoption(doc, title), EtrnPlannerActor, ct);
            // A refusal is audited and that title is skipped; with no operation recorded, the next
            // save tries again.
            if (!result.Succeeded)
            {
                await AuditAsync(EtrnPlannerActor, "operation_refused", $"{doc.Number}: {title.Kind}: {result.Error!.Code} {result.Error.Message}", ct);
                continue;
            }

            var operation = result.Value!.Operation;
            // Caching the new id spares the repository lookup on the next OperationOfAsync call
            // for this title.
            _operationIds[(doc.Id, title.Kind)] = operation.Id;
            // The signature is attached as Base64 under the coordinator's signature key, and only
            // for locally signed titles that have signature bytes.
            if (local && title.Signature is { Length: > 0 } sig)
            {
                // Локальная подпись прикладывается к шагу оператора один раз.
                await operations.AttachOnceAsync(operation.Id, ExternalSystem.Etrn, ExternalOperationCoordinator.SignatureAttachment,
                    Convert.ToBase64String(sig), ct);
            }
        }
    }

    /// <summary>Состояние новой операции очереди для титула, выведенное из сохранённых отметок титула.</summary>
    private static ExternalAdoption Adoption(EtrnDocument doc, EtrnTitle title)
    {
        // A poll reference exists only when the operator's document id is known. It combines that
        // id with the title's provider id.
        var reference = doc.ProviderDocumentId is { } providerDocumentId
            ? EtrnOperationReference.Format(providerDocumentId, title.ProviderTitleId)
            : null;
        // The start falls back from submitted to signed to created. The finish prefers settled. A
        // title signed at 10:00, submitted at 10:01 and not settled gets 10:01 for both.
        var startedAt = title.SubmittedAt ?? title.SignedAt ?? title.CreatedAt;
        var finishedAt = title.SettledAt ?? title.SubmittedAt ?? title.SignedAt ?? title.CreatedAt;
        // Shared by Signed titles and by Submitted or Processing titles without a reference, since
        // neither can be polled.
        const string interrupted = "Отправка была прервана (титул подписан, ответа оператора нет) — сначала проверка у оператора, без повтора";

        // Submitted or Processing without a provider document id has no reference to poll by, so it
        // goes to review instead of waiting for status.
        return title.Status switch
        {
            // Титул подписан, ответа оператора нет — сначала сверка у оператора.
            EtrnTitleStatus.Signed => new ExternalAdoption(ExternalStepStatus.Uncertain, reference, interrupted,
                startedAt, finishedAt, null, null, false, null),
            EtrnTitleStatus.Submitted or EtrnTitleStatus.Processing => reference is not null
                ? new ExternalAdoption(ExternalStepStatus.Submitted, reference, null, startedAt, finishedAt, null, null, false,
                    title.Status == EtrnTitleStatus.Processing ? title.ProviderStatus ?? "Processing" : null)
                : new ExternalAdoption(ExternalStepStatus.Uncertain, null, interrupted,
                    startedAt, finishedAt, null, null, false, null),
            EtrnTitleStatus.Succeeded => new ExternalAdoption(ExternalStepStatus.Succeeded, reference, null,
                startedAt, finishedAt, null, null, false, title.ProviderStatus),
            EtrnTitleStatus.Rejected => new ExternalAdoption(ExternalStepStatus.Rejected, reference, title.LastError,
                startedAt, finishedAt, null, null, false, title.ProviderStatus),
            EtrnTitleStatus.FailedRetryable => new ExternalAdoption(ExternalStepStatus.Failed, reference, title.LastError,
                startedAt, finishedAt, null, title.NextAttemptAt, false, null),
            EtrnTitleStatus.Uncertain => new ExternalAdoption(ExternalStepStatus.Uncertain, reference, title.LastError,
                startedAt, finishedAt, null, null, title.NextAttemptAt is null, null),
            _ => new ExternalAdoption(ExternalStepStatus.Pending, null, null, null, null, null, null, false, null)
        };
    }

    /// <summary>Переносит состояние операций очереди в титулы документа; при изменениях сохраняет документ
    /// и пишет журнал.</summary>
    private async Task SyncTitlesAsync(EtrnDocument doc, CancellationToken ct)
    {
        // Cancelled documents are not synchronised.
        if (doc.Stage == EtrnDocumentStage.Cancelled)
        {
            return;
        }

        var changed = false;
        var notes = new List<EtrnAuditNote>();
        // Prepared titles have no operation yet, and Succeeded titles are not re-synchronised, so
        // only titles in between are read from the queue.
        foreach (var title in doc.Titles.Where(t => t.Origin == EtrnTitleOrigin.Ours &&
                                                    t.Status is not (EtrnTitleStatus.Prepared or EtrnTitleStatus.Succeeded)).ToList())
        {
            if (await OperationOfAsync(doc, title.Kind, ct) is not { } operation)
            {
                continue;
            }

            // An operation without a registered handler cannot be interpreted, so its title is
            // left untouched.
            var handler = coordinator.HandlerFor(operation);
            if (handler is null)
            {
                continue;
            }

            // The handler's timing and the normalised certificate thumbprint let the synchroniser
            // decide each title's new state and the audit notes it produces.
            var (didChange, titleNotes) = await sync.ApplyAsync(doc, title, operation, handler.Timing,
                settings.Current.NormalizedThumbprint, ct);
            changed |= didChange;
            notes.AddRange(titleNotes);
        }

        // Nothing is saved or audited unless at least one title changed. Notes from an unchanged
        // pass are dropped.
        if (!changed)
        {
            return;
        }
        // The notes are written only after the save, so the journal describes state that is
        // already stored.
        await repository.SaveAsync(doc, ct);
        await AuditAllAsync(notes, ct);
    }

    /// <summary>Ставит последний подготовленный (или отклонённый) титул на отправку и сразу прогоняет его
    /// операцию очереди.</summary>
    public async Task<RegulatoryResult<EtrnDocument>> SubmitAsync(Guid id, string actor, CancellationToken ct = default)
    {
        // Without an operator or credentials, a NotConfigured result is returned before any
        // document is read or changed.
        if (!Configured)
        {
            return RegulatoryError.NotConfigured("etrn", "ЭТрН: оператор ИС ЭПД не настроен (или нет учётных данных) — ничего не отправлено.");
        }

        var doc = await Get(id, ct);
        // Synchronising first lets a title whose operation was rejected show as Rejected, which
        // makes it eligible below.
        await SyncTitlesAsync(doc, ct);
        // Takes the last of our titles, in the document's title order, that is Prepared, Rejected
        // or AuthRequired.
        var title = doc.Titles.LastOrDefault(t => t.Origin == EtrnTitleOrigin.Ours &&
                                                  t.Status is EtrnTitleStatus.Prepared or EtrnTitleStatus.Rejected or EtrnTitleStatus.AuthRequired)
                    ?? throw new DomainException("etrn.nothing_to_submit",
                        $"{doc.Number}: нет подготовленного титула для отправки.");

        doc.RequestSubmit(title.Kind, adapter.Provider, actor, clock.UtcNow);
        // SaveAsync creates the queue operation if this title has none yet.
        await SaveAsync(doc, ct);
        await AuditAsync(actor, "submit_requested", $"{doc.Number}: {title.Kind} → {adapter.Provider}", ct);

        // Отправку ведёт очередь; операцию прогоняем сразу.
        if (await OperationOfAsync(doc, title.Kind, ct) is { } operation)
        {
            // An operation whose step has stopped in a failure, refusal or authentication state is
            // put back into the queue before it is run.
            if (operation.Step(ExternalSystem.Etrn).Status is ExternalStepStatus.Failed or ExternalStepStatus.Rejected
                or ExternalStepStatus.AuthRequired or ExternalStepStatus.Forbidden or ExternalStepStatus.CredentialInvalid)
            {
                // Остановленную операцию — заново в очередь.
                await coordinator.RetryAsync(operation.Id, actor, ct);
            }

            await coordinator.ProcessOneAsync(operation.Id, false, ct);
        }

        // Re-read so that the returned document reflects whatever the queue run stored, then
        // synchronised once more.
        doc = await Get(id, ct);
        await SyncTitlesAsync(doc, ct);
        return doc;
    }

    /// <summary>Решение по неопределённой отправке титула: есть ли он у оператора. Если нет — операция
    /// прогоняется сразу, теми же байтами.</summary>
    public async Task<EtrnDocument> ResolveUncertainAsync(
        Guid id,
        EtrnTitleKind kind,
        bool found,
        string? providerDocumentId,
        string actor,
        CancellationToken ct = default)
    {
        var doc = await Get(id, ct);
        await SyncTitlesAsync(doc, ct);
        // Only a title that has a queue operation can be resolved this way.
        if (await OperationOfAsync(doc, kind, ct) is not { } operation)
        {
            throw new DomainException("etrn.no_operation", $"{doc.Number}: титул {kind} не отправлялся.");
        }

        var now = clock.UtcNow;
        if (found)
        {
            // An operator document id given by the user is trimmed, and a blank one is passed as
            // null.
            doc.FoundAtOperator(kind, Blank(providerDocumentId), null, actor, now, now);
        }
        else
        {
            doc.AbsentAtOperator(kind, actor, now, now);
        }

        // When the title was found, the reference uses the document's operator id, which may just
        // have been set above. When it was not found, no reference is passed.
        await coordinator.ResolveUncertainAsync(operation.Id,
            found ? EtrnOperationReference.Format(doc.ProviderDocumentId, null) : null, actor, ct);
        await repository.SaveAsync(doc, ct);
        await AuditAsync(actor, "uncertain_resolved",
            $"{doc.Number}: {kind}: {(found ? "есть у оператора (" + doc.ProviderDocumentId + ")" : "у оператора нет — повтор теми же байтами")}", ct);

        // A title found at the operator needs no resend. An absent one is run immediately with the
        // same bytes.
        if (found)
        {
            return doc;
        }
        await coordinator.ProcessOneAsync(operation.Id, false, ct);
        doc = await Get(id, ct);
        await SyncTitlesAsync(doc, ct);
        return doc;
    }

    /// <summary>Подготовительный проход: входящие от оператора и следующие титулы документов в работе.</summary>
    public async Task<int> PrepareDueAsync(CancellationToken ct = default)
    {
        // Incoming documents are fetched only when configured. AdvanceAllAsync still runs, but
        // without configuration it only ensures and synchronises operations. The count adds
        // created documents to operator status calls.
        var configured = Configured;
        var incoming = configured ? (await SyncIncomingAsync(null, ct)).Count : 0;
        return incoming + await AdvanceAllAsync(configured, ct);
    }

    public async Task<int> ProcessDueAsync(CancellationToken ct = default)
    {
        if (!Configured)
        {
            return 0;
        }

        // Runs preparation, then the due "etrn-title" queue operations, then a second advance so
        // titles settled in this pass can lead to the next title. The total mixes the counts of
        // all three steps.
        var prepared = await PrepareDueAsync(ct);
        var processed = prepared + await coordinator.ProcessDueAsync("etrn-title", ct);
        return processed + await AdvanceAllAsync(true, ct);
    }

    private async Task<int> AdvanceAllAsync(bool configured, CancellationToken ct)
    {
        int touched = 0;
        foreach (var doc in await DocumentsInPlayAsync(ct))
        {
            // Cancellation is honoured between documents, never in the middle of one.
            ct.ThrowIfCancellationRequested();
            try
            {
                touched += await AdvanceAsync(doc, configured, false, ct);
            }
            catch (ConcurrencyException)
            {
                // документ обошел другой контур — разберется в следующий круг
            }
        }

        return touched;
    }

    /// <summary>Документы в работе: открытые и те, у которых осталась незавершённая операция очереди.</summary>
    private async Task<IReadOnlyList<EtrnDocument>> DocumentsInPlayAsync(CancellationToken ct)
    {
        // Open documents are joined by closed ones that still have an unfinished title operation.
        // Keying by id removes duplicates.
        var docs = (await repository.ListOpenAsync(ct)).ToDictionary(d => d.Id);
        foreach (var unfinished in await operations.ListUnfinishedAsync(ct))
        {
            if (unfinished.Kind == OperationKind.EtrnTitle && !docs.ContainsKey(unfinished.TaskId)
                && await repository.FindAsync(unfinished.TaskId, ct) is { } doc)
            {
                docs[doc.Id] = doc;
            }
        }

        // Oldest documents are handled first.
        return docs.Values.OrderBy(d => d.CreatedAt).ToList();
    }

    /// <summary>Проверка состояния у оператора, когда подошёл срок (или сразу при <paramref name="force"/>),
    /// и подготовка следующего титула. Возвращает число обращений к оператору.</summary>
    private async Task<int> AdvanceAsync(EtrnDocument doc, bool configured, bool force, CancellationToken ct)
    {
        // Ensuring and synchronising queue operations happen even without configuration. Only the
        // operator calls below require it.
        await EnsureOperationsAsync(doc, ct);
        await SyncTitlesAsync(doc, ct);
        if (!configured)
        {
            return 0;
        }

        var calls = 0;
        var now = clock.UtcNow;
        // Пока какой-то титул в пути к оператору или в неопределённости, состояние документа не запрашивается.
        if (doc.ProviderDocumentId is not null
            && doc.Stage is EtrnDocumentStage.Issued or EtrnDocumentStage.AcceptedByCarrier or EtrnDocumentStage.ReceivedByConsignee or EtrnDocumentStage.CancelRequested
            && doc.Titles.All(t => t.Status is not (EtrnTitleStatus.Submitted or EtrnTitleStatus.Processing or EtrnTitleStatus.Uncertain)))
        {
            // The status check runs when forced, when no check is scheduled, or when the scheduled
            // time has passed.
            if (force || (doc.NextCheckAt is null || doc.NextCheckAt <= now))
            {
                await CheckCounterpartiesAsync(doc, ct);
                calls++;
            }
        }

        // Next-title preparation is attempted on every pass, whether or not the status was
        // checked.
        var next = EtrnStateMachine.NextTitle(doc.Stage);
        if (next is not (null or EtrnTitleKind.T1) && await TryPrepareFollowUpAsync(doc, next.Value, EtrnPlannerActor, queue: true, ct))
        {
            await SaveAsync(doc, ct);
            await AuditAsync(EtrnPlannerActor, "title_prepared", $"{doc.Number}: {next} {doc.Title(next.Value)!.FileName}", ct);
        }

        return calls;
    }

    /// <summary>Ручное обновление документа: дозапрашивает ответ оператора по ушедшим титулам и сразу
    /// проверяет состояние документа.</summary>
    public async Task<EtrnDocument> RefreshAsync(Guid id, CancellationToken ct = default)
    {
        // When unconfigured, the stored document is returned untouched.
        var doc = await Get(id, ct);
        if (!Configured)
        {
            return doc;
        }

        await SyncTitlesAsync(doc, ct);
        foreach (var title in doc.Titles.Where(t => t.Origin == EtrnTitleOrigin.Ours).ToList())
        {
            if (await OperationOfAsync(doc, title.Kind, ct) is not { } operation)
            {
                continue;
            }

            var status = operation.Step(ExternalSystem.Etrn).Status;
            // Only operations waiting on the operator (Submitted or Uncertain) are run again here.
            if (status is ExternalStepStatus.Submitted or ExternalStepStatus.Uncertain)
            {
                await coordinator.ProcessOneAsync(operation.Id, true, ct);
            }
        }

        // Re-read after the queue runs, then advanced with force set, so the status check ignores
        // NextCheckAt but still waits for titles that are in flight.
        doc = await Get(id, ct);
        await AdvanceAsync(doc, true, true, ct);
        return doc;
    }

    /// <summary>Запрашивает у оператора состояние документа: УИД, аннулирование, титулы контрагентов;
    /// назначает следующую проверку.</summary>
    private async Task CheckCounterpartiesAsync(EtrnDocument doc, CancellationToken ct)
    {
        // AdvanceAsync, the only caller, checks that the operator document id exists, so the
        // null-forgiving access holds.
        var result = await adapter.GetStatusAsync(doc.ProviderDocumentId!, ct);
        var now = clock.UtcNow;
        // On a failed call, the document still gets its next check scheduled and is saved.
        if (result.Succeeded)
        {
            var remote = result.Value!;
            doc.RegisterWaybillUid(remote.WaybillUid, now);
            // A pending cancellation is confirmed on Cancelled and refused on InProgress or
            // Completed; any other status leaves the request pending.
            if (doc.Stage == EtrnDocumentStage.CancelRequested)
            {
                if (remote.Status == EtrnRemoteDocumentStatus.Cancelled)
                {
                    doc.CancelConfirmed(now, remote.ProviderStatus);
                }
                else if (remote.Status is EtrnRemoteDocumentStatus.InProgress or EtrnRemoteDocumentStatus.Completed)
                {
                    doc.CancelRefused(now, remote.Message ?? remote.ProviderStatus ?? "Оператор не аннулировал документ");
                }
            }
            else if (remote.Status == EtrnRemoteDocumentStatus.Cancelled)
            {
                doc.CancelledAtOperator(now, remote.ProviderStatus);
            }

            await ObserveCounterpartyTitlesAsync(doc, remote, ct);
        }

        // The delay grows with the time since the document's last event, or since its creation
        // when it has no events.
        var lastEventAt = doc.Events.Count > 0 ? doc.Events[^1].At : doc.CreatedAt;
        // Completed and cancelled documents get no further checks.
        if (doc.Stage is not (EtrnDocumentStage.Completed or EtrnDocumentStage.Cancelled))
        {
            doc.CheckLater(now, now.AddSeconds(PollDelay(lastEventAt, now)));
        }

        await repository.SaveAsync(doc, ct);
        // Once cancelled, titles still waiting in the queue are withdrawn.
        if (doc.Stage == EtrnDocumentStage.Cancelled)
        {
            await WithdrawUnsentAsync(doc, EtrnPlannerActor, ct);
        }
    }

    /// <summary>Пауза до следующей проверки: половина времени с последнего события, в пределах настроек.</summary>
    private double PollDelay(DateTimeOffset since, DateTimeOffset now)
    {
        // Halves the time since the last event and clamps it between base and max, each at least 1
        // second. With base 30 and max 3600, 600 s gives 300, 20 s gives 30 and 2 hours give 3600.
        // Math.Clamp throws if the base exceeds the max.
        var o = options();
        return Math.Clamp(Math.Max(0d, (now - since).TotalSeconds) / 2d, Math.Max(1, o.PollBaseSeconds), Math.Max(1, o.PollMaxSeconds));
    }

    /// <summary>Заносит в документ титулы, принятые у оператора от контрагента, и дозапрашивает файлы
    /// уже занесённых титулов контрагента.</summary>
    private async Task ObserveCounterpartyTitlesAsync(EtrnDocument doc, EtrnRemoteStatus remote, CancellationToken ct)
    {
        // Only the kind that is next in the chain is taken, so counterparty titles are recorded in
        // order.
        foreach (var kind in new[] { EtrnTitleKind.T2, EtrnTitleKind.T3, EtrnTitleKind.T4 })
        {
            if (EtrnStateMachine.NextTitle(doc.Stage) != kind)
            {
                continue;
            }

            var title = remote.Title(kind);
            // Only accepted remote titles that are not stored yet and belong to roles we do not
            // hold are recorded; titles for our roles are built locally.
            if (title is not { Status: EtrnRemoteTitleStatus.Accepted } || doc.Title(kind) is not null || doc.Holds(EtrnStateMachine.RoleOf(kind)))
            {
                continue;
            }

            var file = await adapter.GetTitleFileAsync(doc.ProviderDocumentId!, kind, ct);
            // The title is recorded as signed even if its file could not be fetched; the loop
            // below requests the file again.
            doc.CounterpartyTitleSigned(kind, title.ProviderTitleId, title.ProviderStatus, clock.UtcNow, file.Succeeded ? file.Value : null);
            await AuditAsync(adapter.Provider, "counterparty_title", $"{doc.Number}: {kind} подписан ({EtrnStateMachine.RoleOf(kind)})", ct);
        }

        // Counterparty titles still lacking XML or a signature are requested again on each check
        // until both arrive.
        foreach (var title in doc.Titles.Where(t => t.Origin == EtrnTitleOrigin.Counterparty && (t.Xml is null || t.Signature is null)).ToList())
        {
            var file = await adapter.GetTitleFileAsync(doc.ProviderDocumentId!, title.Kind, ct);
            if (file is { Succeeded: true, Value: { } content })
            {
                doc.CounterpartyTitleSigned(title.Kind, title.ProviderTitleId, title.ProviderStatus, clock.UtcNow, content);
            }
        }
    }

    /// <summary>Аннулирует исходящую ЭТрН; документ, уже заведённый у оператора, — через оператора.</summary>
    public async Task<RegulatoryResult<EtrnDocument>> CancelAsync(Guid id, string reason, string actor, CancellationToken ct = default)
    {
        var doc = await Get(id, ct);
        // Incoming waybills are issued by the shipper, so they cannot be cancelled from here.
        if (doc.Direction == EtrnDirection.Incoming)
        {
            throw new DomainException("etrn.cancel_incoming", doc.Number + " is issued by the shipper; only the shipper can annul it.");
        }

        await SyncTitlesAsync(doc, ct);
        // Cancellation is refused while any of our titles is running, submitted or uncertain at
        // the operator.
        foreach (var title in doc.Titles.Where(t => t.Origin == EtrnTitleOrigin.Ours))
        {
            if (await OperationOfAsync(doc, title.Kind, ct) is { } operation
                && operation.Step(ExternalSystem.Etrn).Status is ExternalStepStatus.Running or ExternalStepStatus.Submitted or ExternalStepStatus.Uncertain)
            {
                throw new DomainException("etrn.cancel_in_flight",
                    $"{doc.Number}: титул {title.Kind} сейчас у оператора или отправляется — дождитесь ответа.");
            }
        }

        var now = clock.UtcNow;
        // On true, the document is already known to the operator, which must annul it.
        if (doc.RequestCancel(reason, actor, now))
        {
            // Returning here skips the save, so the cancellation request is not stored.
            if (!adapter.IsConfigured)
            {
                return RegulatoryError.NotConfigured("etrn", "Документ уже у оператора, а оператор сейчас не настроен: аннулирование невозможно.");
            }

            var result = await adapter.CancelAsync(doc.ProviderDocumentId!, reason, ct);
            // A failed operator call is audited and returned without saving the document.
            if (!result.Succeeded)
            {
                await AuditAsync(actor, "cancel_failed", $"{doc.Number}: {result.Error!.Code} {result.Error.Message}", ct);
                return result.Error;
            }

            // Only a Cancelled reply confirms the cancellation at once. Otherwise the document
            // stays CancelRequested, and status checks settle it later.
            if (result.Value!.Status == EtrnRemoteDocumentStatus.Cancelled)
            {
                doc.CancelConfirmed(clock.UtcNow, result.Value.ProviderStatus);
            }
        }

        await repository.SaveAsync(doc, ct);
        await AuditAsync(actor, "cancelled", $"{doc.Number}: {doc.Stage}: {reason}", ct);
        if (doc.Stage == EtrnDocumentStage.Cancelled)
        {
            await WithdrawUnsentAsync(doc, actor, ct);
        }

        return doc;
    }

    /// <summary>Отзывает из очереди неотправленные титулы аннулированной накладной.</summary>
    private async Task WithdrawUnsentAsync(EtrnDocument doc, string actor, CancellationToken ct)
    {
        // Only operations whose step still needs a run are withdrawn. Failures of the withdrawal
        // itself are swallowed.
        foreach (var title in doc.Titles.Where(t => t.Origin == EtrnTitleOrigin.Ours))
        {
            if (await OperationOfAsync(doc, title.Kind, ct) is { } operation && operation.Step(ExternalSystem.Etrn).NeedsRun)
            {
                try
                {
                    await coordinator.WithdrawAsync(operation.Id, "Накладная " + doc.Number + " аннулирована", actor, ct);
                }
                catch (Exception ex) when (ex is DomainException or ConcurrencyException)
                {
                    // операцию отозвать уже нельзя — остаётся как есть
                }
            }
        }
    }

    /// <summary>Проверяет и сохраняет настройки ЭТрН.</summary>
    public async Task<EtrnSettings> SaveSettingsAsync(EtrnSettings value, string actor, CancellationToken ct = default)
    {
        // All validation errors are joined with spaces into a single etrn.settings_invalid
        // message.
        var errors = value.Validate();
        if (errors.Count > 0)
        {
            throw new DomainException("etrn.settings_invalid", string.Join(" ", errors));
        }

        // The stamps are written onto the passed settings object itself, and that object is also
        // returned.
        value.UpdatedAt = clock.UtcNow;
        value.UpdatedBy = actor;
        await settings.SaveAsync(value, actor, ct);
        await AuditAsync(actor, "settings_saved",
            $"оператор {value.Provider}, контур {value.Environment}, ИНН {value.Inn}, " +
            $"участник {value.ParticipantId}, роли {string.Join(",", value.Roles)}, подпись {value.SigningMode}" +
            (value.NormalizedThumbprint.Length > 0 ? " (" + value.NormalizedThumbprint + ")" : ""),
            ct);
        return value;
    }

    /// <summary>Проверка подключения: учётная запись оператора, участник, API, подпись, контрагент и приём титула 1.</summary>
    public async Task<EtrnCheckReport> CheckAsync(string? counterpartyInn, string actor, CancellationToken ct = default)
    {
        var current = settings.Current;
        var checks = new List<DiagnosticCheck>();
        var now = clock.UtcNow;

        // Without an operator, the first step fails and every later step from Steps is marked
        // skipped, in the same order.
        if (!current.HasProvider)
        {
            checks.Add(new DiagnosticCheck("operator", "Учётная запись оператора", false, "Оператор ИС ЭПД не выбран.", false));
            foreach (var (key, title) in Steps.Skip(1))
            {
                checks.Add(new DiagnosticCheck(key, title, false, "пропущено", true));
            }

            return await Finish(false);
        }

        // The adapter must also implement IRegulatoryIntegration, otherwise the cast throws
        // InvalidCastException.
        var connection = await ((IRegulatoryIntegration)adapter).TestConnectionAsync(ct);
        // An error other than NotConfigured or Unauthorized, such as a network error, does not
        // fail the account step; it shows up under the API step instead.
        var accountOk = adapter.IsConfigured
                        && (connection.Connected
                            || connection.Error?.Kind is not (RegulatoryErrorKind.NotConfigured or RegulatoryErrorKind.Unauthorized));
        checks.Add(new DiagnosticCheck("operator", "Учётная запись оператора", adapter.IsConfigured && accountOk,
            adapter.IsConfigured
                ? accountOk ? adapter.Provider + ", контур " + current.Environment : connection.Error?.Message
                : connection.Error?.Message ?? "Нет учётных данных оператора в настройках Агента.",
            false));

        if (connection.Connected)
        {
            var organization = await adapter.GetOrganizationAsync(ct);
            var org = organization.Value;
            // Blank settings values are not compared. The participant id is compared ignoring
            // case, and the INN exactly after trimming.
            var matches = organization.Succeeded && org is not null
                          && (string.IsNullOrWhiteSpace(current.ParticipantId)
                              || string.Equals(org.ParticipantId, current.ParticipantId.Trim(), StringComparison.OrdinalIgnoreCase))
                          && (string.IsNullOrWhiteSpace(current.Inn) || org.Inn == current.Inn.Trim());
            checks.Add(new DiagnosticCheck("participant", "Идентификатор участника", matches,
                !organization.Succeeded ? organization.Error!.Message
                : org is null ? "Оператор не вернул данные участника."
                : matches ? $"{org.Name}, ИНН {org.Inn}, участник {org.ParticipantId}"
                : $"Оператор знает участника {org.ParticipantId} (ИНН {org.Inn}); в настройках {current.ParticipantId} (ИНН {current.Inn}).",
                false));
        }
        else
        {
            checks.Add(new DiagnosticCheck("participant", "Идентификатор участника", false, "пропущено: нет соединения", true));
        }

        checks.Add(new DiagnosticCheck("api", "Соединение с API", connection.Connected,
            connection.Connected
                ? string.Join(", ", connection.Details.Select(d => d.Key + ": " + d.Value))
                : connection.Error?.Message,
            false));

        // With operator signing, the step passes only if the operator reports that it signs. With
        // local signing it needs a provider module, a thumbprint and a passing provider self-test.
        if (!current.LocalSigning)
        {
            var capabilities = connection.Connected ? (await adapter.GetCapabilitiesAsync(ct)).Value : null;
            checks.Add(new DiagnosticCheck("signature", "Подпись", capabilities?.OperatorSigning ?? false,
                capabilities?.OperatorSigning == true ? "подписывает оператор" : "Оператор не поддерживает подпись на своей стороне.",
                false));
        }
        else if (signatureProvider() is not { } provider)
        {
            checks.Add(new DiagnosticCheck("signature", "Подпись", false, "Модуль подписи (ISignatureProvider) не установлен в Агенте.", false));
        }
        else if (current.NormalizedThumbprint.Length == 0)
        {
            checks.Add(new DiagnosticCheck("signature", "Подпись", false, "Не выбран сертификат (отпечаток).", false));
        }
        else
        {
            var report = await provider.TestAsync(current.NormalizedThumbprint, ct);
            // The first failing, non-skipped check of the provider report explains a failed
            // signature step.
            var failed = report.Checks.FirstOrDefault(c => !c.Ok && !c.Skipped);
            checks.Add(new DiagnosticCheck("signature", "Подпись", report.Ok,
                report.Ok
                    ? $"{report.Certificate?.OwnerName ?? report.Certificate?.Subject} до {report.Certificate?.NotAfter:dd.MM.yyyy}"
                    : failed?.Title + ": " + failed?.Detail,
                false));
        }

        // A blank counterparty INN counts as passed and skipped, so it does not fail the whole
        // report.
        if (string.IsNullOrWhiteSpace(counterpartyInn))
        {
            checks.Add(new DiagnosticCheck("counterparty", "Доступность контрагента", true, "не проверялось: укажите ИНН контрагента", true));
        }
        else if (!connection.Connected)
        {
            checks.Add(new DiagnosticCheck("counterparty", "Доступность контрагента", false, "пропущено: нет соединения", true));
        }
        else
        {
            var found = await adapter.FindCounterpartyAsync(counterpartyInn.Trim(), null, ct);
            checks.Add(new DiagnosticCheck("counterparty", "Доступность контрагента",
                found.Succeeded && found.Value is { Reachable: true },
                !found.Succeeded ? found.Error!.Message
                : found.Value is null ? "ИНН " + counterpartyInn + " не найден в сети ИС ЭПД"
                : found.Value.Name + ", участник " + found.Value.ParticipantId +
                  (found.Value.Operator is null ? "" : ", оператор " + found.Value.Operator),
                false));
        }

        // Only the operator's capabilities are read; no test document is created.
        if (connection.Connected)
        {
            var capabilities = await adapter.GetCapabilitiesAsync(ct);
            var acceptsTitle1 = capabilities.Succeeded && capabilities.Value!.Titles.Contains(EtrnTitleKind.T1);
            checks.Add(new DiagnosticCheck("document", "Создание тестового документа", acceptsTitle1,
                !capabilities.Succeeded ? capabilities.Error!.Message
                : !acceptsTitle1 ? "Оператор не принимает титул 1 от этого участника."
                : $"титул 1 (формат {titleBuilder.FormatVersion}; оператор {capabilities.Value!.FormatVersion ?? "—"}), документ не создавался",
                false));
        }
        else
        {
            checks.Add(new DiagnosticCheck("document", "Создание тестового документа", false, "пропущено: нет соединения", true));
        }

        // Overall success needs every step to be ok or skipped, and a live connection.
        return await Finish(checks.All(c => c.Ok || c.Skipped) && connection.Connected);

        // Writes one audit line summarising each step as ok, FAIL or a dash for skipped, then
        // builds the report stamped with the check's start time.
        async Task<EtrnCheckReport> Finish(bool ok)
        {
            await AuditAsync(actor, "check",
                $"{current.Provider}/{current.Environment}: " +
                string.Join("; ", checks.Select(c => c.Key + " " + (c.Skipped ? "—" : c.Ok ? "ok" : "FAIL"))),
                ct);
            return new EtrnCheckReport(ok, current.Provider, current.Environment, checks, now);
        }
    }

    /// <summary>
    /// Throws etrn.not_found for an unknown id, so callers never receive null.
    /// </summary>
    private async Task<EtrnDocument> Get(Guid id, CancellationToken ct)
        => await repository.FindAsync(id, ct)
           ?? throw new DomainException("etrn.not_found", $"ЭТрН {id} не найдена.");

    /// <summary>
    /// Every action is stamped with the clock's time and prefixed with AuditPrefix.
    /// </summary>
    private Task AuditAsync(string actor, string action, string details, CancellationToken ct)
        => audit.WriteAsync(new AuditEvent(clock.UtcNow, actor, AuditPrefix + action, null, details), ct);

    /// <summary>
    /// Trims the value and turns null, empty or whitespace into null.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    public static string ProgramVersion { get; } =
        "СкладСкан " + (typeof(EtrnService).Assembly.GetName().Version?.ToString(3) ?? "0");

    /// <summary>Шаги проверки подключения: ключ и заголовок.</summary>
    public static readonly (string Key, string Title)[] Steps =
    [
        ("operator", "Учётная запись оператора"),
        ("participant", "Идентификатор участника"),
        ("api", "Соединение с API"),
        ("signature", "Подпись"),
        ("counterparty", "Доступность контрагента"),
        ("document", "Создание тестового документа")
    ];
}
