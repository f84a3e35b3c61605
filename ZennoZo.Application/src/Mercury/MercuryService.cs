/*
 * Runs the Merkuriy side of the regulatory plan: it saves provider settings with protected keys,
 * polls incoming veterinary documents (VSDs), matches them to accepted receipts, and freezes
 * matched ones into extinguishing operations through the external operation coordinator.
 * PrepareDueAsync drives one round in a fixed order: sync, match, freeze incoming, then the
 * ready-shipment and outbound stages. Each later stage reads what the earlier ones stored. An
 * incoming record moves from Unmatched or NeedsReview to Matched or ConfirmedByPerson, and then
 * gets an operation id once frozen. The only in-memory state is the poll watermark, so a new
 * instance starts again from the lookback window.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;
using ZennoZo.Licensing;

namespace ZennoZo.Application.Mercury;

/// <summary>Merkuriy as part of the regulatory plan, not a sibling of 1C.</summary>
public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    private readonly IMercuryAdapter _adapter;
    private readonly IMercurySettingsStore _settings;
    private readonly IMercuryRepository _repository;
    private readonly ExternalOperationCoordinator _coordinator;
    private readonly MercuryOperation _handler;
    private readonly IOperationRepository _operations;
    private readonly ITaskRepository _tasks;
    private readonly IShipmentRepository _shipments;
    private readonly IProductRepository _products;
    private readonly IRegulatoryPlanRepository _plans;
    private readonly RegulatoryPlanningService _planning;
    private readonly RegulatoryProfileService _regulation;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>
    /// A factory rather than a value: it is invoked at each use, so SyncIncomingAsync reads the
    /// lookback from whatever the function returns at that moment.
    /// </summary>
    private readonly Func<MercuryOptions> _options;
    /// <summary>
    /// When this is null, clearing or keeping a key still works, but setting a non-empty key throws
    /// in Secret before anything is saved.
    /// </summary>
    private readonly IMercurySecretProtector? _secrets;
    private readonly Edo.IEdoRepository? _edo;
    private readonly OneC.IOneCMasterDataRepository? _masterData;
    /// <summary>
    /// A null entitlements service makes Licensed true, so all features run.
    /// </summary>
    private readonly IEntitlements? _entitlements;

    public MercuryService(IMercuryAdapter adapter, IMercurySettingsStore settings,
        IMercuryRepository repository, ExternalOperationCoordinator coordinator,
        MercuryOperation handler, IOperationRepository operations, ITaskRepository tasks,
        IShipmentRepository shipments, IProductRepository products,
        IRegulatoryPlanRepository plans, RegulatoryPlanningService planning,
        RegulatoryProfileService regulation, IUnitOfWork uow, IAuditLog audit,
        IClock clock, Func<MercuryOptions> options, IMercurySecretProtector? secrets = null,
        Edo.IEdoRepository? edo = null, OneC.IOneCMasterDataRepository? masterData = null,
        IEntitlements? entitlements = null)
    {
        _adapter = adapter;
        _settings = settings;
        _repository = repository;
        _coordinator = coordinator;
        _handler = handler;
        _operations = operations;
        _tasks = tasks;
        _shipments = shipments;
        _products = products;
        _plans = plans;
        _planning = planning;
        _regulation = regulation;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _options = options;
        _secrets = secrets;
        _edo = edo;
        _masterData = masterData;
        _entitlements = entitlements;
    }

    public MercurySettings Settings => _settings.Current;

    /// <summary>
    /// Both the stored provider and the adapter must report readiness; PrepareDueAsync does nothing
    /// until they do.
    /// </summary>
    public bool Configured => _settings.Current.HasProvider && _adapter.IsConfigured;

    /// <summary>
    /// Licensed gates only the incoming sync in PrepareDueAsync; matching and freezing still act on
    /// documents already stored.
    /// </summary>
    public bool Licensed => _entitlements is null
        || _entitlements.HasFeature(LicenseFeature.Mercury);

    /// <summary>
    /// Written as MatchedBy on automatic matches, and used as the freeze actor when a document
    /// carries no MatchedBy.
    /// </summary>
    public const string SystemActor = "СкладСкан (автоматически)";
    public const string AuditActor = "mercury";
    public const string NotIssuedCode = "shipment.mercury_not_issued";
    public const string FactsChangedCode = "shipment.mercury_facts_changed";

    /// <summary>Save settings; keys that stay stored are read from <see cref="Settings"/>.</summary>
    public async Task<IReadOnlyList<string>> SaveSettingsAsync(
        MercurySettings incoming, string? apiKey, string? password, string? actor,
        CancellationToken ct = default)
    {
        // The provider and enterprise list are rewritten on the clone, and the clone is what gets
        // validated and saved.
        var next = incoming.Clone();
        var current = _settings.Current;
        // null means "don't change"; an empty string means "clear the key"
        next.ProtectedApiKey = Secret(apiKey, current.ProtectedApiKey);
        next.ProtectedPassword = Secret(password, current.ProtectedPassword);
        // No provider means "none"; spaces don't get sent, case is insignificant.
        next.Provider = string.IsNullOrWhiteSpace(next.Provider)
            ? "none" : next.Provider.Trim().ToLowerInvariant();
        // Entries with a blank Guid are dropped and the rest are trimmed, e.g. " abc " is stored
        // as "abc".
        next.Enterprises = [.. next.Enterprises
            .Where(e => !string.IsNullOrWhiteSpace(e.Guid))
            .Select(e => { e.Guid = e.Guid.Trim(); return e; })];

        // Validation runs after normalization. Any problem returns the list, and then nothing is
        // saved or audited; an empty list means success.
        var problems = next.Validate();
        if (problems.Count > 0) return problems;
        await _settings.SaveAsync(next, actor, ct);
        // Only the presence of the key and password is recorded, never their values; Key is true
        // for an empty string too, because clearing counts as a change.
        await AuditAsync("mercury.settings.saved", new
        {
            Actor = actor, Mode = next.Provider, next.Environment,
            Enterprises = next.Enterprises.Count, Policy =
                next.DefaultAllocationPolicy?.ToString(),
            Key = apiKey is not null, Password = password is not null
        });
        return [];
    }

    /// <summary>
    /// Three cases: null keeps the stored protected value, "" returns null so the key is cleared,
    /// and anything else is protected. It throws if there is no protector or the protector returns
    /// null.
    /// </summary>
    private string? Secret(string? value, string? stored)
    {
        if (value is null) return stored;
        if (value.Length == 0) return null;
        var protector = _secrets
            ?? throw new InvalidOperationException(
                "No secret protector: the Mercury key cannot be stored.");
        return protector.Protect(value)
            ?? throw new InvalidOperationException(
                "No secret protector: the Mercury key cannot be stored.");
    }

    /// <summary>Bring Merkuriy into the regulatory plan of due shipments; returns how many.</summary>
    public async Task<int> PrepareDueAsync(CancellationToken ct = default)
    {
        // An unconfigured service returns 0 without touching any stage.
        if (!Configured) return 0;
        var prepared = 0;
        // The order matters: matching needs synced documents, and freezing needs matched ones, so
        // one round can carry a new VSD all the way to a frozen operation.
        prepared += await Safely("incoming-sync",
            () => Licensed ? SyncIncomingAsync(ct) : Task.FromResult(0));
        prepared += await Safely("incoming-match", () => MatchIncomingAsync(ct));
        prepared += await Safely("incoming-freeze", () => FreezeIncomingAsync(ct));
        prepared += await Safely("ready-to-dispatch", () => FreezeReadyShipmentsAsync(ct));
        prepared += await Safely("outbound", () => PlanOutgoingAsync(ct));
        return prepared;
    }

    // A stage that does not complete -- an interrupted connection, a broken
    // consignee, a partner document we cannot read -- must not starve the
    // rest of the round: the round has no state of its own, the next one
    // picks up anything unfinished.
    private async Task<int> Safely(string stage, Func<Task<int>> work)
    {
        // The filter lets OperationCanceledException propagate, so cancellation stops the whole
        // round; any other exception is audited with its stage name, and that stage adds 0.
        try
        {
            return await work();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await AuditAsync("mercury.round.failed",
                new { Stage = stage, ex.GetType().Name, ex.Message });
            return 0;
        }
    }

    // --- incoming VSDs ---

    private DateTimeOffset? _lastIncomingSync;

    /// <summary>
    /// Pull incoming VSDs of every configured enterprise since the last
    /// successful poll (or the lookback window on the first one).
    /// </summary>
    public async Task<int> SyncIncomingAsync(CancellationToken ct = default)
    {
        // A small overlap: the server's watermark and ours are not the same
        // clock, and the VSD already brought is a no-op on the unique key.
        var since = _lastIncomingSync?.AddMinutes(-10)
                    ?? _clock.UtcNow.AddDays(
                        -Math.Max(1, _options().IncomingLookbackDays));
        // Example for the window: with no earlier poll and a lookback of 0 or less, Math.Max gives
        // 1 day; after a poll at 12:00 the next one asks from 11:50.
        var added = 0;
        // Known documents are rechecked for extinguishing done outside ZennoZo. Only new ones
        // count as added.
        foreach (var enterprise in _settings.Current.EnterpriseGuids)
        {
            // Enterprises are polled one by one from the current settings.
            var listed = await _adapter.ListIncomingVetDocumentsAsync(
                enterprise, since, ct);
            if (!listed.Succeeded)
            {
                await AuditAsync("mercury.incoming.sync-failed",
                    new { Enterprise = enterprise, listed.Error.Code,
                        listed.Error.Message });
                // The first failing enterprise ends the sync with the count so far. Later
                // enterprises are skipped and the watermark is not moved, so the next round asks
                // again from the same point.
                return added;
            }
            foreach (var vsd in listed.Value)
            {
                var existing = await _repository.FindIncomingByUuidAsync(
                    vsd.Uuid, ct);
                // For a known UUID, only the extinguished-elsewhere case changes the record; other
                // status changes of known documents are ignored.
                if (existing is not null)
                {
                    // Extinguished outside ZennoZo: no operation of ours
                    // stands behind the record.
                    if (vsd.Status == MercuryVetDocumentStatus.Utilized
                        && existing.MatchState
                        is not IncomingVsdMatchState.Extinguished
                        && existing.OperationId is null)
                        await _repository.UpdateIncomingAsync(existing with
                        {
                            Document = vsd,
                            MatchState = IncomingVsdMatchState.Extinguished,
                            Problems = new[]
                            {
                                "Погашен в Меркурии не через СкладСкан."
                            },
                            UpdatedAt = _clock.UtcNow
                        }, ct);
                    continue;
                }
                // A document counts only when the insert reports true.
                if (await _repository.InsertIncomingAsync(new MercuryIncomingDocument(
                    Guid.NewGuid(), vsd, _clock.UtcNow), ct))
                    added++;
            }
        }
        // The watermark moves only after every enterprise was listed without error.
        _lastIncomingSync = _clock.UtcNow;
        if (added > 0)
            await AuditAsync("mercury.incoming.received", new { added });
        return added;
    }

    /// <summary>
    /// What the screens know about a task for matching: whether its
    /// Merkuriy plan is current at all (the check is about what is needed
    /// now, not about what was needed) and which lines it declares.
    /// </summary>
    public async Task<IReadOnlyList<MercuryReceiptContext>> ReceiptContextsAsync(
        CancellationToken ct = default)
    {
        var result = new List<MercuryReceiptContext>();
        // ToDictionary expects at most one link per product id; a duplicate would throw.
        var links = (await _repository.ListProductLinksAsync(ct))
            .ToDictionary(l => l.ProductId);
        // All incoming documents are passed as the claimed set, with no document id, unlike
        // matching, which passes only those given to the task.
        var incoming = await _repository.ListIncomingAsync(null, ct);
        foreach (var (task, lines) in await ReceiptsWaitingAsync(ct))
        {
            if (await BuildReceiptContextAsync(lines, task, null, incoming, links, ct) is { } context)
                result.Add(context);
        }
        return result;
    }

    /// <summary>Accepted receipts (and returns) whose current plan requires Merkuriy, with those lines.</summary>
    private async Task<List<(WarehouseTask Task, IReadOnlySet<int> Lines)>> ReceiptsWaitingAsync(CancellationToken ct)
    {
        var result = new List<(WarehouseTask Task, IReadOnlySet<int> Lines)>();
        // Plans for events other than accepted receipts and received returns are passed over.
        foreach (var plan in await _plans.ListCurrentAsync(500, ct))
        {
            if (plan.EventType is not (WarehouseEventType.ReceiptAccepted
                or WarehouseEventType.ReturnReceived)) continue;
            // Lines are the union over all Merkuriy actions whose outcome is Required; other
            // outcomes do not make a receipt wait.
            var lines = plan.Actions
                .Where(a => a.System == ExternalSystem.Mercury
                    && a.Outcome == PlannedActionOutcome.Required)
                .SelectMany(a => a.Lines).ToHashSet();
            if (lines.Count == 0) continue;
            // The plan's subject id is looked up as a task; a plan whose task is gone is skipped.
            if (await _tasks.FindByIdAsync(plan.SubjectId, ct) is not { } task)
                continue;
            result.Add((task, lines));
        }
        return result;
    }

    /// <summary>
    /// Incoming VSDs nobody has decided on are checked against the accepted receipts that wait
    /// for Merkuriy; returns how many matched. A VSD that fits no receipt but comes from the
    /// supplier of one is left to a person with the problems found.
    /// </summary>
    public async Task<int> MatchIncomingAsync(CancellationToken ct = default)
    {
        // A mutable list, so records updated in this call replace their old copies and later
        // documents see them.
        var incoming = (await _repository.ListIncomingAsync(null, ct)).ToList();
        // NeedsReview documents are tried again each round, so a receipt planned later can still
        // match them.
        var waiting = incoming.Where(d => d.OperationId is null
            && d.MatchState is IncomingVsdMatchState.Unmatched or IncomingVsdMatchState.NeedsReview).ToList();
        if (waiting.Count == 0) return 0;
        var links = (await _repository.ListProductLinksAsync(ct)).ToDictionary(l => l.ProductId);
        var receipts = await ReceiptsWaitingAsync(ct);

        var matched = 0;
        foreach (var doc in waiting)
        {
            (MercuryReceiptContext Context, IncomingVsdValidation Check)? found = null;
            // The first receipt that gives Matched wins and ends the search. Otherwise the first
            // receipt whose supplier INN equals the consignor INN, both trimmed, becomes a
            // NeedsReview candidate; a later Matched still replaces it, but a later INN match does
            // not.
            foreach (var (task, lines) in receipts)
            {
                // VSDs already given to this receipt claim their part of its lines.
                var claimed = incoming.Where(d => d.TaskId == task.Id && d.MatchState is
                    IncomingVsdMatchState.Matched or IncomingVsdMatchState.ConfirmedByPerson
                    or IncomingVsdMatchState.Extinguished).ToList();
                if (await BuildReceiptContextAsync(lines, task, doc.Id, claimed, links, ct) is not { } context)
                    continue;
                var check = IncomingVsdValidator.Validate(doc.Document, context);
                if (check.State == IncomingVsdMatchState.Matched)
                {
                    found = (context, check);
                    break;
                }
                if (found is null && !string.IsNullOrWhiteSpace(context.SupplierInn)
                    && string.Equals(doc.Document.Consignor.Inn?.Trim(), context.SupplierInn.Trim()))
                    found = (context, check);
            }
            // A document with no candidate stays as it was and is tried next round.
            if (found is not { } f) continue;

            // A NeedsReview result takes the receipt and problems, but has MatchedBy and
            // AcceptedVolume cleared, so it cannot freeze until a person confirms it.
            var ok = f.Check.State == IncomingVsdMatchState.Matched;
            var updated = doc with
            {
                TaskId = f.Context.TaskId,
                LineNo = f.Check.LineNo,
                MatchState = ok ? IncomingVsdMatchState.Matched : IncomingVsdMatchState.NeedsReview,
                Problems = f.Check.Problems,
                MatchedBy = ok ? SystemActor : null,
                AcceptedVolume = ok ? f.Check.AcceptedVolume : null,
                UpdatedAt = _clock.UtcNow
            };
            await _repository.UpdateIncomingAsync(updated, ct);
            // Keeps the in-memory list in step with the stored record for the claimed checks of
            // later documents.
            incoming[incoming.IndexOf(doc)] = updated;
            // Only full matches are counted and audited.
            if (!ok) continue;
            matched++;
            await AuditAsync("mercury.incoming.matched", new
            {
                doc.Document.Uuid, Task = f.Context.Number, f.Check.LineNo, Checks = f.Check.Checks
            });
        }
        return matched;
    }

    /// <summary>Matched incoming VSDs become frozen extinguishing operations.</summary>
    public async Task<int> FreezeIncomingAsync(CancellationToken ct = default)
    {
        var settings = _settings.Current;
        var frozen = 0;
        foreach (var doc in await _repository.ListIncomingAsync(null, ct))
        {
            // Documents that are already frozen, or that have no task or line, are skipped.
            if (doc.OperationId is not null || doc.TaskId is not { } taskId
                || doc.LineNo is not { } lineNo) continue;
            // A Matched document always freezes. One confirmed by a person freezes only when AutoExtinguish
            // is on. Any other state waits.
            if (doc.MatchState != IncomingVsdMatchState.Matched
                && (doc.MatchState != IncomingVsdMatchState.ConfirmedByPerson
                    || !settings.AutoExtinguish)) continue;
            var task = await _tasks.FindByIdAsync(taskId, ct);
            var intake = await _operations.FindByTaskAsync(taskId,
                OperationKind.ReceiptAcceptance, ct);
            // Both the task and its receipt-acceptance operation must exist; if not, the document
            // waits for a later round.
            if (task is null || intake is null) continue;

            var vsd = doc.Document;
            var operationId = Guid.NewGuid();
            // "SS-IN-" plus 32 hex digits is 38 characters, and the range keeps the first 32, so
            // 26 digits of the operation id survive.
            var batchId = $"SS-IN-{operationId:N}"[..32];
            // A null initiator login is sent as an empty string; the date is the task's
            // confirmation time, or now; the volume is the accepted volume from matching, or else
            // the full VSD volume.
            var request = new MercuryIncomingRequest(batchId,
                settings.InitiatorLogin ?? "", vsd.Uuid,
                task.ConfirmedAt ?? _clock.UtcNow,
                vsd.Consignor,
                new MercuryParty(settings.OrganizationName,
                    settings.BusinessEntityGuid, settings.Inn,
                    vsd.Consignee.EnterpriseGuid),
                vsd.ProductGuid, vsd.SubProductGuid,
                doc.AcceptedVolume ?? vsd.Volume,
                vsd.Unit, vsd.UnitGuid,
                vsd.WaybillNumber, vsd.WaybillDate, false);
            // When the VSD names no consignee enterprise, the first configured enterprise is used;
            // First throws if none is configured. The label falls back to the first 8 characters
            // of the UUID.
            var meta = new MercuryOperationMeta(
                MercuryApplicationKind.ProcessIncomingConsignment, batchId,
                vsd.Consignee.EnterpriseGuid ?? settings.EnterpriseGuids.First(),
                vsd.Uuid, doc.Id, null, null, null, null,
                "гашение эВСД " + (vsd.Number ?? vsd.Uuid[..8]), null);

            // The actor is the person or system that matched the document.
            var freeze = await _coordinator.FreezeAsync<MercuryOperationInput>(
                _handler, new MercuryOperationInput(operationId, taskId,
                    OperationKind.MercuryIncomingVsd, intake.Id,
                    "vsd-" + vsd.Uuid, VetIsApplicationXml.Build(request), meta,
                    _clock.UtcNow,
                    new { Task = task.Number, LineNo = lineNo, vsd.Uuid }),
                doc.MatchedBy ?? SystemActor, ct);
            // On failure OperationId stays null, so the same document is tried again next round.
            if (!freeze.Succeeded) continue;

            // Setting OperationId is what keeps this document out of later freeze passes.
            await _repository.UpdateIncomingAsync(doc with
            {
                OperationId = freeze.Value.Operation.Id, UpdatedAt = _clock.UtcNow
            }, ct);

            // The first VSD that names a product teaches the link for the
            // line's product when none exists yet.
            var line = task.Lines.First(l => l.LineNo == lineNo);
            // Links are read again for each document, so a link saved for an earlier document in
            // this loop is seen.
            var links = await _repository.ListProductLinksAsync(ct);
            // The test looks at ProductItemGuid and SubProductGuid, but the saved link also
            // carries ProductGuid.
            if (links.FirstOrDefault(l => l.ProductId == line.ProductId) is null
                && (vsd.ProductItemGuid is not null || vsd.SubProductGuid is not null))
                await _repository.SaveProductLinkAsync(new MercuryProductLink(
                    line.ProductId, vsd.ProductGuid, vsd.SubProductGuid,
                    vsd.ProductItemGuid, null,
                    "эВСД " + (vsd.Number ?? vsd.Uuid), _clock.UtcNow), ct);

            // Counts only documents whose freeze succeeded.
            frozen++;
        }
        return frozen;
    }

    /// <summary>
    /// Of several current snapshots, the last in repository order is returned.
    /// </summary>
    public async Task<MercuryShipmentSnapshot?> CurrentSnapshotAsync(
        Guid shipmentId, CancellationToken ct = default)
        => (await _repository.ListSnapshotsAsync(shipmentId, ct))
            .LastOrDefault(s => s.IsCurrent);

    /// <summary>
    /// Only the current plan for the ready-to-dispatch event counts; other current plans of the
    /// shipment are ignored.
    /// </summary>
    public async Task<StoredRegulatoryPlan?> ReadyPlanAsync(
        Guid shipmentId, CancellationToken ct = default)
        => (await _plans.ListCurrentBySubjectAsync(shipmentId, ct))
            .FirstOrDefault(p => p.EventType == WarehouseEventType.ShipmentReadyToDispatch);

    public static IReadOnlyList<(int, int)> MercuryLines(StoredRegulatoryPlan? plan)
    {
        // A missing plan gives no pairs.
        if (plan is null) return Array.Empty<(int, int)>();
        return MercuryLines(plan.Actions
            .Where(a => a.System == ExternalSystem.Mercury
                && a.Outcome != PlannedActionOutcome.NotRequired)
            .Select(a => (a.Consignment, a.Lines)));
    }

    /// <summary>
    /// (stop, line) pairs of the Merkuriy actions: the stop comes from the consignment key
    /// ("stop-3" gives 3); an action without a stop key gives no pairs.
    /// </summary>
    public static IReadOnlyList<(int Stop, int Line)> MercuryLines(
        IEnumerable<(string? Consignment, IReadOnlyList<int> Lines)> actions)
        => actions
            .Where(a => a.Consignment is not null && MercuryOutboundKeys.Stop(a.Consignment) is not null)
            .SelectMany(a => a.Lines.Select(line => (MercuryOutboundKeys.Stop(a.Consignment!)!.Value, line)))
            .Distinct()
            .ToList();
}
