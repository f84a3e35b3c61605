/*
 * Handles both sides of electronic transfer documents (УПД) with an exchange operator. It pulls
 * incoming seller documents from the operator adapter, parses and stores them, and matches them to
 * receiving tasks. It builds buyer titles from frozen acceptance facts and seller titles from
 * shipment dispatch facts. Both title builders first require that the regulatory planner marks the
 * action as required, and they return an existing operation unchanged. They then hand the built
 * file to the external operation coordinator to freeze and link the plan subject afterwards.
 * PrepareDueAsync is the background entry point, and it relies on two pieces of in-memory state:
 * the last successful sync time and the set of task/error pairs already logged.
 */
using System.Globalization;
using System.Text.Json;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Edo;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Edo;

/// <summary>
/// УПД в ЭДО — по обеим сторонам сделки.
///
/// Титул покупателя строится из входящего УПД поставщика и итога подтверждённой приёмки, УПД продавца —
/// из фактов отгрузки по точке рейса. Оба титула замораживаются через координатор внешних операций.
/// Входящие УПД забираются у оператора, разбираются и сопоставляются с приёмками.
/// </summary>
public sealed class EdoService : IExternalOperationSource
{
    /// <summary>Имя, от которого пишутся записи журнала ЭДО.</summary>
    public const string AuditActor = "edo";

    /// <summary>От чьего имени действует фоновая обработка.</summary>
    public const string SystemActor = "СкладСкан (автоматически)";

    // Операции УПД в плане регламентных действий: покупатель и продавец.
    public const string BuyerTitleOperation = "UPD_BUYER_TITLE";
    /// <summary>
    /// These operation names are compared verbatim with PlannedExternalAction.Operation when the
    /// title builders look for a required EDO action in the plan.
    /// </summary>
    public const string SellerTitleOperation = "UPD_SELLER_TITLE";

    /// <summary>
    /// Fixed UTC+3 offset used to turn instants into calendar dates. Document dates, acceptance
    /// dates and dispatch dates are all taken in this offset, not in the server's local zone.
    /// </summary>
    private static readonly TimeSpan Moscow = TimeSpan.FromHours(3);

    public static string ProgramVersion { get; } =
        "СкладСкан " + (typeof(EdoService).Assembly.GetName().Version?.ToString(3) ?? "0");

    /// <summary>Допустимые ставки НДС.</summary>
    private static readonly string[] Rates = ["0%", "5%", "7%", "10%", "18%", "20%", "22%"];

    /// <summary>
    /// Сериализатор записей журнала: camelCase, без HTML-экранирования — текст остаётся читаемым.
    /// </summary>
    private static readonly JsonSerializerOptions AuditJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly IEdoOperatorAdapter _oper;
    private readonly IEdoSettingsStore _settings;
    private readonly IEdoRepository _repo;
    private readonly IUpdFormat _format;
    private readonly ExternalOperationCoordinator _coordinator;
    private readonly IOperationRepository _operations;
    private readonly ITaskRepository _tasks;
    private readonly IShipmentRepository _shipments;
    private readonly RegulatoryPlanningService _planner;
    private readonly IRegulatoryPlanRepository _plans;
    /// <summary>
    /// Resolved on each use rather than once. The signing module can be absent, and CheckAsync
    /// handles a null result as its own failed check.
    /// </summary>
    private readonly Func<ISignatureProvider?> _signer;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>Функция, а не снимок: параметры читаются при каждом обращении.</summary>
    private readonly Func<EdoOptions> _options;

    /// <summary>
    /// Advanced only after a successful sync, so a failed sync is retried on the very next round
    /// instead of waiting a full interval.
    /// </summary>
    private DateTimeOffset _lastSync;

    /// <summary>Задачи и коды отказа, о которых уже записано в журнал.</summary>
    private readonly HashSet<string> _notPlanned;

    public EdoService(
        IEdoOperatorAdapter adapter,
        IEdoSettingsStore settings,
        IEdoRepository repository,
        IUpdFormat format,
        ExternalOperationCoordinator coordinator,
        IOperationRepository operations,
        ITaskRepository tasks,
        IShipmentRepository shipments,
        RegulatoryPlanningService planner,
        IRegulatoryPlanRepository plans,
        Func<ISignatureProvider?> signer,
        IAuditLog audit,
        IClock clock,
        Func<EdoOptions> options)
    {
        _oper = adapter;
        _settings = settings;
        _repo = repository;
        _format = format;
        _coordinator = coordinator;
        _operations = operations;
        _tasks = tasks;
        _shipments = shipments;
        _planner = planner;
        _plans = plans;
        _signer = signer;
        _audit = audit;
        _clock = clock;
        _options = options;
        // Первый же оборот синхронизирует входящие.
        _lastSync = DateTimeOffset.MinValue;
        // Entries are only ever added. Each task/error-code pair is therefore audited at most once
        // for the lifetime of this service instance, even if planning keeps failing every round.
        _notPlanned = new HashSet<string>();
    }

    /// <summary>
    /// Direct cast of whatever the coordinator registered under EdoTitleOperation.HandlerKey. Both
    /// title builders pass this handler to FreezeAsync.
    /// </summary>
    private EdoTitleOperation Handler => (EdoTitleOperation)_coordinator.Handler(EdoTitleOperation.HandlerKey);

    /// <summary>Оператор выбран и его учётные данные заданы.</summary>
    public bool Configured => _settings.Current.HasProvider && _oper.IsConfigured;

    // ==================================================================
    // Настройки и проверка подключения.
    // ==================================================================

    /// <summary>Сохраняет настройки ЭДО после проверки и пишет в журнал, что сохранено.</summary>
    public async Task<EdoSettings> SaveSettingsAsync(EdoSettings value, string actor, CancellationToken ct = default)
    {
        // A blank provider is stored as ProviderNone. Any other value is trimmed and lower-cased
        // before validation, so " Diadoc " and "diadoc" are saved identically.
        value.Provider = string.IsNullOrWhiteSpace(value.Provider) ? EdoSettings.ProviderNone : value.Provider.Trim().ToLowerInvariant();

        // All validation messages are joined into one DomainException, so nothing is saved or
        // audited when any rule fails.
        IReadOnlyList<string> errors = value.Validate();
        if (errors.Count > 0)
            throw new DomainException("edo.settings_invalid", string.Join(" ", errors));
        value.UpdatedAt = _clock.UtcNow;

        await _settings.SaveAsync(value, actor, ct);
        // The audit record lists only selected fields. The thumbprint is logged only when its
        // normalized form has exactly 40 characters and is null otherwise.
        await AuditAsync(actor, "edo.settings_saved", new
        {
            value.Provider,
            value.Environment,
            value.Inn,
            value.ParticipantId,
            value.SigningMode,
            Thumbprint = value.NormalizedThumbprint.Length == 40 ? value.NormalizedThumbprint : null,
            value.AutoMatch,
            value.AutoBuyerTitle,
        });
        // Returns what the store reloads after saving, not the object passed in, so callers see
        // any values the store itself fills or changes.
        return await _settings.LoadAsync(ct);
    }

    /// <summary>Проверка подключения: провайдер, учётные данные, организация, подпись, контрагент, входящие.</summary>
    public async Task<EdoCheckReport> CheckAsync(string? counterpartyInn, string actor, CancellationToken ct = default)
    {
        EdoSettings settings = _settings.Current;
        List<DiagnosticCheck> checks = new();

        // Local helper that appends one row to the report. Skipped rows count as passing in
        // Report.
        void Add(string key, string title, bool ok, string? detail = null, bool skipped = false) =>
            checks.Add(new DiagnosticCheck(key, title, ok, detail, skipped));

        // Without a provider the check stops here, producing a report with this single failed row.
        Add("provider", "Провайдер ЭДО выбран", settings.HasProvider,
            settings.HasProvider ? _oper.Provider + " (" + settings.Environment + ")" : "не выбран — ничего не отправляется");
        if (!settings.HasProvider)
            return await Report(checks, actor, ct);

        // Missing credentials also end the check early. The operator cannot be queried without
        // them, so capabilities, organization and the rest are not listed.
        Add("credentials", "Учётные данные оператора", _oper.IsConfigured,
            _oper.IsConfigured ? "заданы" : "нет токена / идентификатора абонента в настройках Агента");
        if (!_oper.IsConfigured)
            return await Report(checks, actor, ct);

        // From here on, every check runs regardless of earlier failures. A failed capabilities
        // call only leaves caps.Value null, which the operator-signing branch treats as "not
        // supported".
        RegulatoryResult<EdoOperatorCapabilities> caps = await _oper.GetCapabilitiesAsync(ct);
        Add("capabilities", "Возможности оператора", caps.Succeeded,
            caps.Succeeded
                ? string.Join(", ", caps.Value!.Supported) + " · формат " + caps.Value.FormatVersion
                : Describe(caps.Error!));

        RegulatoryResult<EdoOrganization> organization = await _oper.GetOrganizationAsync(ct);
        if (organization.Succeeded)
        {
            EdoOrganization org = organization.Value!;
            // INN check passes when no INN is configured. Otherwise the operator's INN must equal
            // the trimmed setting exactly.
            bool innOk = string.IsNullOrWhiteSpace(settings.Inn) || org.Inn == settings.Inn.Trim();
            Add("organization", "Организация у оператора", innOk,
                org.Name + ", ИНН " + org.Inn + (org.Kpp is null ? "" : "/" + org.Kpp)
                + (innOk ? "" : " — в настройках ИНН " + settings.Inn));
            // Participant check passes if either side is blank. When both are present they are
            // compared ignoring case, after trimming the configured value.
            bool participantOk = string.IsNullOrWhiteSpace(settings.ParticipantId)
                || string.IsNullOrWhiteSpace(org.ParticipantId)
                || string.Equals(org.ParticipantId, settings.ParticipantId.Trim(), StringComparison.OrdinalIgnoreCase);
            Add("participant", "Идентификатор участника ЭДО", participantOk, org.ParticipantId ?? "оператор не сообщил");
        }
        else
        {
            Add("organization", "Организация у оператора", false, Describe(organization.Error!));
        }

        // Local signing tests the configured certificate through the signer module. Otherwise the
        // operator must advertise the OperatorSignature capability.
        if (settings.LocalSigning)
        {
            ISignatureProvider? signer = _signer();
            // A thumbprint that does not normalize to 40 characters is reported as "not selected"
            // before the signer module is even asked.
            if (settings.NormalizedThumbprint.Length != 40)
            {
                Add("signature", "Сертификат подписи", false, "не выбран");
            }
            else if (signer is null)
            {
                Add("signature", "Сертификат подписи", false, "в этом Агенте нет подписывающего модуля");
            }
            else
            {
                try
                {
                    // The second argument is passed as false. The report shows the certificate
                    // owner (or subject) and expiry date, or, when no certificate came back, the
                    // titles of the failed non-skipped sub-checks.
                    SignatureTestReport test = await signer.TestAsync(settings.NormalizedThumbprint, false, ct);
                    SigningCertificate? cert = test.Certificate;
                    Add("signature", "Сертификат подписи", test.Ok,
                        cert is null
                            ? string.Join("; ", test.Checks.Where(x => !x.Ok && !x.Skipped).Select(x => x.Title))
                            : $"{cert.OwnerName ?? cert.Subject}, до {cert.NotAfter:dd.MM.yyyy}");
                }
                catch (SignatureProviderUnavailableException e)
                {
                    // An unavailable signing provider becomes a failed row with its code, instead
                    // of aborting the whole check.
                    Add("signature", "Сертификат подписи", false, "[" + e.Code + "] " + e.Message);
                }
            }
        }
        else
        {
            bool operatorSigns = caps.Value?.Supports(EdoCapabilities.OperatorSignature) ?? false;
            Add("signature", "Подпись у оператора", operatorSigns,
                operatorSigns ? "поддерживается" : "оператор не подписывает на своей стороне");
        }

        // The counterparty lookup runs only when an INN is given. It passes only when the operator
        // call succeeds and returns a counterparty. An unconnected counterparty still passes, with
        // a note appended.
        if (!string.IsNullOrWhiteSpace(counterpartyInn))
        {
            RegulatoryResult<EdoCounterparty> found = await _oper.FindCounterpartyAsync(counterpartyInn.Trim(), null, ct);
            Add("counterparty", "Контрагент ИНН " + counterpartyInn.Trim() + " в ЭДО",
                found.Succeeded && found.Value is not null,
                !found.Succeeded ? Describe(found.Error!)
                : found.Value is not { } t ? "не найден в сети ЭДО"
                : t.Name + ": " + t.ParticipantId + (t.Connected ? "" : " (связь не установлена)"));
        }
        else
        {
            // Without an INN this row is marked skipped, so it does not make the overall report
            // fail.
            Add("counterparty", "Контрагент в ЭДО", true, "не проверялся (укажите ИНН)", true);
        }

        // Reads incoming documents for the last day only, as a read-access probe. The count is
        // shown but nothing is stored.
        RegulatoryResult<IReadOnlyList<EdoDocumentSummary>> incoming =
            await _oper.GetIncomingDocumentsAsync(_clock.UtcNow.AddDays(-1), ct);
        Add("incoming", "Входящие документы читаются", incoming.Succeeded,
            incoming.Succeeded ? $"за сутки: {incoming.Value!.Count}" : Describe(incoming.Error!));
        // Always passes; it only records the format version reported by the UPD format component.
        Add("format", "Формат УПД", true, "ФНС ЕД-7-26/970@, версия " + _format.FormatVersion);
        return await Report(checks, actor, ct);
    }

    private async Task<EdoCheckReport> Report(List<DiagnosticCheck> checks, string actor, CancellationToken ct)
    {
        EdoSettings s = _settings.Current;
        // The report is OK only when every row is either OK or skipped. Provider and environment
        // are re-read from current settings at report time.
        EdoCheckReport report = new(checks.All(c => c.Ok || c.Skipped), s.Provider, s.Environment, checks, _clock.UtcNow);
        // Only the keys of failed, non-skipped rows go to the audit log, not their details.
        await AuditAsync(actor, "edo.check", new
        {
            ok = report.Ok,
            failed = checks.Where(c => !c.Ok && !c.Skipped).Select(c => c.Key),
        });
        return report;
    }

    /// <summary>
    /// Formats an operator error as "code: message", appending the provider's own message in
    /// parentheses when it is non-empty.
    /// </summary>
    private static string Describe(RegulatoryError e) =>
        e.ProviderMessage is { Length: > 0 } provider
            ? $"{e.Code}: {e.Message} ({provider})"
            : e.Code + ": " + e.Message;

    // ==================================================================
    // Фоновый оборот: входящие и титулы покупателя.
    // ==================================================================

    /// <summary>Один оборот фона: синхронизация входящих по расписанию и выпуск сошедшихся титулов покупателя.</summary>
    public async Task<int> PrepareDueAsync(CancellationToken ct = default)
    {
        // An unconfigured service does nothing and reports zero work, without writing to the audit
        // log.
        if (!Configured)
            return 0;

        int done = 0;
        try
        {
            // The interval is at least one second, so IncomingSyncSeconds = 0 becomes 1. Because
            // _lastSync starts at MinValue, the first round always syncs.
            if (_clock.UtcNow - _lastSync >= TimeSpan.FromSeconds(Math.Max(1, _options().IncomingSyncSeconds)))
            {
                RegulatoryResult<int> synced = await SyncIncomingAsync(ct);
                if (synced.Succeeded)
                {
                    // The returned count mixes newly received documents with newly planned buyer
                    // titles; it is only a measure of work done.
                    done += synced.Value;
                    _lastSync = _clock.UtcNow;
                }
            }

            // Buyer titles are planned even when the sync above was skipped or failed, using
            // documents already in the repository.
            if (_settings.Current.AutoBuyerTitle)
                done += await PlanDueBuyerTitlesAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            await AuditAsync(SystemActor, "edo.round_failed", new { error = e.GetType().Name, message = e.Message });
        }
        return done;
    }

    private async Task<int> PlanDueBuyerTitlesAsync(CancellationToken ct)
    {
        int planned = 0;
        // Looks only at the first 500 stored incoming documents, and only at those already matched
        // to a task.
        foreach (EdoInboxDocument doc in (await _repo.ListAsync(null, 500, ct)).Where(d => d.TaskId.HasValue))
        {
            Guid taskId = doc.TaskId!.Value;
            // Skips tasks that already have a buyer-title operation, and tasks whose acceptance is
            // not yet confirmed. PlanBuyerTitleAsync would reject the latter anyway.
            if ((await _operations.ListByTaskAsync(taskId, ct)).Any(o => o.Kind == OperationKind.EdoBuyerTitle))
                continue;
            if (await _operations.FindByTaskAsync(taskId, OperationKind.ReceiptAcceptance, ct) is null)
                continue;

            try
            {
                // Only counts titles actually created now. An existing operation returned by
                // PlanBuyerTitleAsync has Created = false.
                if ((await PlanBuyerTitleAsync(taskId, SystemActor, null, ct)).Created)
                    planned++;
            }
            catch (DomainException e)
            {
                // Domain errors (not planned, no signer and so on) are expected to repeat every
                // round. They are logged once per task and error code and otherwise ignored, so
                // the loop moves on to the next document.
                bool first;
                // The set is guarded by a lock because rounds may run concurrently; the audit call
                // stays outside the lock.
                lock (_notPlanned)
                {
                    first = _notPlanned.Add($"{taskId}:{e.Code}");
                }
                if (first)
                    await AuditAsync(SystemActor, "edo.buyer_title_not_planned", new { taskId, code = e.Code, message = e.Message });
            }
        }
        return planned;
    }

    // ==================================================================
    // Входящие УПД.
    // ==================================================================

    /// <summary>Забирает новые входящие УПД у оператора, разбирает и сохраняет их; известным обновляет статус.</summary>
    public async Task<RegulatoryResult<int>> SyncIncomingAsync(CancellationToken ct = default)
    {
        // Unlike the background round, a direct call reports the missing configuration as an error
        // result.
        if (!Configured)
            return RegulatoryError.NotConfigured(AuditActor, "ЭДО не настроено: провайдер не выбран или нет учётных данных.");

        // The lookback window is at least one day, for example IncomingLookbackDays = 0 still
        // fetches the last 24 hours. Documents seen before are recognised by provider and docflow
        // id below.
        RegulatoryResult<IReadOnlyList<EdoDocumentSummary>> list = await _oper.GetIncomingDocumentsAsync(
            _clock.UtcNow.AddDays(-Math.Max(1, _options().IncomingLookbackDays)), ct);
        if (!list.Succeeded)
        {
            await AuditAsync(SystemActor, "edo.incoming_failed", new { code = list.Error!.Code, message = list.Error.Message });
            // A failed list call ends the sync with that error. PrepareDueAsync then leaves
            // _lastSync unchanged so the next round retries.
            return list.Error;
        }

        int received = 0;
        // Only summaries flagged as UPD are processed; other document types in the inbox are
        // ignored.
        foreach (EdoDocumentSummary summary in list.Value!.Where(d => d.IsUpd))
        {
            EdoInboxDocument? known = await _repo.FindByDocflowAsync(_oper.Provider, summary.DocflowId, ct);
            if (known is not null)
            {
                // Known documents are never re-downloaded. Only the status is written, and only
                // when its string form changed.
                if (known.ProviderStatus != summary.Status.ToString())
                    await _repo.SetStatusAsync(known.Id, summary.Status.ToString(), ct);
                continue;
            }

            // A download or parse failure for one document is audited and skipped. The loop
            // continues and the document will be tried again on a later sync, since nothing was
            // stored.
            RegulatoryResult<EdoDocumentContent> content = await _oper.GetDocumentAsync(summary.DocflowId, ct);
            if (!content.Succeeded)
            {
                await AuditAsync(SystemActor, "edo.incoming_failed", new
                {
                    docflowId = summary.DocflowId, code = content.Error!.Code, message = content.Error.Message,
                });
                continue;
            }

            EdoDocumentContent file = content.Value!;
            RegulatoryResult<UpdParsedSellerTitle> parsed = _format.ParseSellerTitle(file.Content);
            if (!parsed.Succeeded)
            {
                await AuditAsync(SystemActor, "edo.incoming_unreadable", new
                {
                    docflowId = summary.DocflowId, fileName = file.FileName, code = parsed.Error!.Code, message = parsed.Error.Message,
                });
                continue;
            }

            UpdParsedSellerTitle title = parsed.Value!;
            // The stored record keeps the raw content, its SHA-256, the seller's signature and the
            // parsed document. The four trailing nulls are the match fields, which start empty.
            EdoInboxDocument doc = new(
                Guid.NewGuid(), _oper.Provider, summary.DocflowId, file.DocumentId, file.FileName,
                title.FileId, title.FileDate, title.FileTime, file.Content, ExternalHash.Sha256(file.Content),
                file.Signature, title.Document, summary.Status.ToString(), _clock.UtcNow,
                null, null, null, null);
            // When the repository reports no insert, the document is neither counted, audited nor
            // auto-matched.
            if (!await _repo.InsertAsync(doc, ct))
                continue;

            received++;
            await AuditAsync(SystemActor, "edo.incoming_received", new
            {
                id = doc.Id,
                docflowId = doc.DocflowId,
                number = title.Document.Number,
                date = title.Document.Date,
                sellerInn = title.Document.Seller.Inn,
                lines = title.Document.Lines.Count,
                codes = title.Document.Codes.Count,
                sha256 = doc.XmlSha256,
            });
            // Auto-matching runs only for documents inserted in this pass, not for ones already
            // stored.
            if (_settings.Current.AutoMatch)
                await AutoMatchAsync(doc, ct);
        }
        return received;
    }

    /// <summary>Автоматическое сопоставление входящего УПД с приёмкой.</summary>
    public async Task<UpdMatchResult> AutoMatchAsync(EdoInboxDocument doc, CancellationToken ct = default)
    {
        // Candidates are receiving tasks not yet matched to any stored document. The matcher
        // decides, and a result without TaskId leaves the document unmatched.
        UpdMatchResult result = UpdMatcher.Match(doc.Document, await CandidatesAsync(ct));
        if (result.TaskId is { } taskId)
        {
            await _repo.SetMatchAsync(doc.Id, taskId, SystemActor, result.Reason, _clock.UtcNow, ct);
            await AuditAsync(SystemActor, "edo.incoming_matched", new { id = doc.Id, taskId, reason = result.Reason, auto = true });
        }
        else
        {
            // Only the first three candidates are written to the audit record.
            await AuditAsync(SystemActor, "edo.incoming_unmatched", new { id = doc.Id, reason = result.Reason, candidates = result.Candidates.Take(3) });
        }
        return result;
    }

    /// <summary>Подсказка сопоставления без записи.</summary>
    public async Task<UpdMatchResult> SuggestAsync(Guid documentId, CancellationToken ct = default)
    {
        // Read-only counterpart of AutoMatchAsync: same candidates and matcher, but nothing is
        // saved or audited.
        EdoInboxDocument doc = await _repo.FindAsync(documentId, ct)
            ?? throw new DomainException("edo.document_not_found", "Входящий УПД не найден.");
        return UpdMatcher.Match(doc.Document, await CandidatesAsync(ct));
    }

    /// <summary>Ручное сопоставление входящего УПД с приёмкой (или снятие сопоставления).</summary>
    public async Task<EdoInboxDocument?> MatchAsync(Guid documentId, Guid? taskId, string actor, CancellationToken ct = default)
    {
        EdoInboxDocument doc = await _repo.FindAsync(documentId, ct)
            ?? throw new DomainException("edo.document_not_found", "Входящий УПД не найден.");

        // Once the currently matched task has a buyer title, the match is frozen. Neither
        // re-matching nor clearing is allowed.
        if (doc.TaskId is { } current
            && (await _operations.ListByTaskAsync(current, ct)).Any(o => o.Kind == OperationKind.EdoBuyerTitle))
            throw new DomainException("edo.title_exists", "По этому УПД уже сформирован титул покупателя: сопоставление не меняется.");

        // The target must exist and be a Receiving or ReturnCustomer task. A null taskId skips
        // this check and clears the match.
        if (taskId is { } t
            && await _tasks.FindByIdAsync(t, ct) is not { Type: WarehouseTaskType.Receiving or WarehouseTaskType.ReturnCustomer })
            throw new DomainException("edo.task_not_found", "Приёмка не найдена.");

        // The reason text records whether the match was cleared or set by hand. The document is
        // reloaded afterwards so the caller sees the stored match.
        await _repo.SetMatchAsync(doc.Id, taskId, actor,
            taskId is null ? "сопоставление снято" : "сопоставлено вручную", _clock.UtcNow, ct);
        await AuditAsync(actor, "edo.incoming_matched", new { id = doc.Id, taskId, auto = false });
        return await _repo.FindAsync(documentId, ct);
    }

    /// <summary>Отказ от входящего УПД у оператора.</summary>
    public async Task<RegulatoryResult<EdoStatus>> RejectIncomingAsync(Guid documentId, string reason, string actor, CancellationToken ct = default)
    {
        // The reason is checked before configuration, so an empty reason is rejected even when EDO
        // is not set up.
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("edo.reason_required", "Укажите причину отказа.");
        if (!Configured)
            return RegulatoryError.NotConfigured(AuditActor, "ЭДО не настроено — ничего не отправлено.");

        EdoInboxDocument doc = await _repo.FindAsync(documentId, ct)
            ?? throw new DomainException("edo.document_not_found", "Входящий УПД не найден.");

        // A document whose matched task already has a buyer title cannot be rejected.
        if (doc.TaskId is { } t
            && (await _operations.ListByTaskAsync(t, ct)).Any(o => o.Kind == OperationKind.EdoBuyerTitle))
            throw new DomainException("edo.title_exists", "По этому УПД уже сформирован титул покупателя.");

        // The local status changes only when the operator accepts the rejection, but the attempt
        // is audited either way, with the error code on failure.
        RegulatoryResult<EdoStatus> result = await _oper.RejectAsync(doc.DocflowId, reason.Trim(), ct);
        if (result.Succeeded)
            await _repo.SetStatusAsync(doc.Id, result.Value!.Status.ToString(), ct);
        await AuditAsync(actor, "edo.incoming_rejected", new
        {
            id = doc.Id, docflowId = doc.DocflowId, ok = result.Succeeded, error = result.Error?.Code,
        });
        return result;
    }

    private async Task<IReadOnlyList<UpdMatchCandidate>> CandidatesAsync(CancellationToken ct)
    {
        // Documents matched to a task are gathered from the first 1000 stored ones, so those tasks
        // are excluded from candidates.
        IReadOnlyList<EdoInboxDocument> inbox = await _repo.ListAsync(null, 1000, ct);
        HashSet<Guid> matched = inbox.Select(d => d.TaskId).OfType<Guid>().ToHashSet();
        List<UpdMatchCandidate> result = new();

        // Starts from active tasks, keyed by id. The true argument is passed to ListActiveAsync as
        // is.
        Dictionary<Guid, WarehouseTask> all = (await _tasks.ListActiveAsync(true, ct)).ToDictionary(t => t.Id);
        // Recently accepted receipts are added even when no longer active. The window is twice the
        // lookback, for example 7 lookback days give 14 days back from now.
        DateTimeOffset horizon = _clock.UtcNow.AddDays(-2 * Math.Max(1, _options().IncomingLookbackDays));
        foreach (OperationExecution o in await _operations.ListAsync(1000, ct))
        {
            // Only acceptance operations inside the window whose task is not already in the map
            // trigger an extra task lookup.
            if (o.Kind == OperationKind.ReceiptAcceptance && o.CreatedAt >= horizon && !all.ContainsKey(o.TaskId)
                && await _tasks.FindByIdAsync(o.TaskId, ct) is { } found)
                all[found.Id] = found;
        }

        foreach (WarehouseTask task in all.Values)
        {
            // Keeps receiving and customer-return tasks that are not cancelled and not already
            // matched.
            if (task.Type is not (WarehouseTaskType.Receiving or WarehouseTaskType.ReturnCustomer)
                || matched.Contains(task.Id)
                || task.Status == WarehouseTaskStatus.Cancelled)
                continue;

            // Marking codes are the identity keys parsed from each raw scan payload; payloads
            // without an identity key are dropped. Keys are compared ordinally.
            HashSet<string> codes = task.ScanEvents
                .Select(e => ScanCodeParser.Parse(e.RawPayload).IdentityKey)
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            // The task's document date becomes a calendar date at UTC+3, or null when the task has
            // none.
            DateOnly? date = task.DocumentDate is { } d ? DateOnly.FromDateTime(d.ToOffset(Moscow).DateTime) : null;
            result.Add(new UpdMatchCandidate(
                task.Id, task.Number, date, await StatedSupplierInnAsync(task.Id, ct),
                task.Lines.Select(l => l.Gtin).OfType<string>().ToHashSet(), codes));
        }
        return result;
    }

    /// <summary>ИНН поставщика, заявленный в фактах плана приёмки.</summary>
    private async Task<string?> StatedSupplierInnAsync(Guid taskId, CancellationToken ct)
    {
        // Takes the INN from the first current plan whose facts contain a string at
        // consignments[0].counterparty.inn. Plans lacking that shape are skipped, and null is
        // returned if none has it.
        foreach (StoredRegulatoryPlan plan in await _plans.ListCurrentBySubjectAsync(taskId, ct))
        {
            using JsonDocument facts = JsonDocument.Parse(plan.Facts);
            if (facts.RootElement.TryGetProperty("consignments", out JsonElement consignments)
                && consignments.GetArrayLength() > 0
                && consignments[0].TryGetProperty("counterparty", out JsonElement counterparty)
                && counterparty.ValueKind == JsonValueKind.Object
                && counterparty.TryGetProperty("inn", out JsonElement inn)
                && inn.ValueKind == JsonValueKind.String)
                return inn.GetString();
        }
        return null;
    }

    // ==================================================================
    // Титулы.
    // ==================================================================

    /// <summary>Титул покупателя: входящий УПД сверяется с итогом подтверждённой приёмки.</summary>
    public async Task<FrozenOperation> PlanBuyerTitleAsync(Guid taskId, string actor, UpdDiscrepancyDocument? discrepancyDocument = null, CancellationToken ct = default)
    {
        // Order of checks: task exists, an incoming document is matched to it, and its acceptance
        // is confirmed. Each missing piece throws its own DomainException code, which
        // PlanDueBuyerTitlesAsync logs once.
        WarehouseTask receipt = await _tasks.FindByIdAsync(taskId, ct)
            ?? throw new DomainException("edo.task_not_found", "Приёмка не найдена.");
        // Uses the first of up to ten documents matched to this task.
        EdoInboxDocument inbox = (await _repo.ListAsync(taskId, 10, ct)).FirstOrDefault()
            ?? throw new DomainException("edo.no_incoming_upd", "К приёмке не сопоставлен входящий УПД поставщика.");
        OperationExecution acceptance = await _operations.FindByTaskAsync(taskId, OperationKind.ReceiptAcceptance, ct)
            ?? throw new DomainException("edo.not_confirmed", "Приёмка ещё не подтверждена физически: титул покупателя строится из её итога.");

        // Idempotent: an existing buyer title is returned with Created = false and nothing is
        // rebuilt.
        OperationExecution? existing = (await _operations.ListByTaskAsync(taskId, ct))
            .FirstOrDefault(o => o.Kind == OperationKind.EdoBuyerTitle);
        if (existing is not null)
            return new FrozenOperation(existing, false);

        UpdParty seller = inbox.Document.Seller;
        // Customer returns are planned as ReturnReceived, all other receipts as ReceiptAccepted.
        // The incoming document's seller is passed as the domestic supplier.
        WarehouseEventType eventType = receipt.Type == WarehouseTaskType.ReturnCustomer
            ? WarehouseEventType.ReturnReceived
            : WarehouseEventType.ReceiptAccepted;
        WarehouseEvent receiptEvent = await _planner.ReceiptEventAsync(receipt, eventType,
                new SupplierFacts(
                    new PlanningParty(seller.Name, seller.Inn, null, null),
                    BusinessTransaction.Domestic,
                    "входящий УПД № " + inbox.Document.Number + " (ЭДО)"),
                ct)
            ?? throw new DomainException("edo.not_confirmed", "Приёмка ещё не подтверждена физически.");
        // Only the plan (Item1) is used. The title proceeds only if this plan contains a required
        // EDO action named BuyerTitleOperation.
        RegulatoryPlan plan = (await _planner.PlanAsync(receiptEvent, actor, ct)).Item1;

        PlannedExternalAction? action = plan.Actions.FirstOrDefault(a =>
            a.System == ExternalSystem.Edo && a.Outcome == PlannedActionOutcome.Required && a.Operation == BuyerTitleOperation);
        if (action is null)
        {
            // The error lists the reasons of all EDO actions in the plan. With no EDO actions at
            // all, the message says the receipt has no marked goods.
            List<string> reasons = plan.Actions.Where(a => a.System == ExternalSystem.Edo).Select(a => a.Reason).ToList();
            throw new DomainException("edo.not_planned",
                "Планировщик не требует титул покупателя УПД для этой приёмки. "
                + (reasons.Count > 0 ? string.Join(" | ", reasons) : "В приёмке нет маркированных товаров."));
        }

        EdoSettings settings = _settings.Current;
        // Throws when no signer name is configured. This happens before any file is built.
        UpdPerson signer = Signer(settings);
        // Accepted quantities and codes come from the payload of the acceptance's 1С step (the
        // frozen acceptance facts), not from the task.
        FrozenAcceptanceFacts facts = FrozenAcceptanceFacts.Parse(acceptance.Step(ExternalSystem.OneC).Payload);
        // Each accepted line carries three code lists built from the frozen codes: every code not
        // REJECTED (damaged ones included), the DAMAGED codes, and the REJECTED codes. A missing
        // product name becomes "строка N".
        List<ReceivedLine> received = facts.Lines.Select(l => new ReceivedLine(
            l.LineNo, l.Gtin, l.ProductName ?? $"строка {l.LineNo}",
            l.Accepted, l.Damaged, l.Rejected,
            l.Codes.Where(c => c.State != "REJECTED").Select(Identity).ToList(),
            l.Codes.Where(c => c.State == "DAMAGED").Select(Identity).ToList(),
            l.Codes.Where(c => c.State == "REJECTED").Select(Identity).ToList())).ToList();
        // The acceptance date is the frozen acceptance time taken at UTC+3.
        DateOnly acceptedOn = DateOnly.FromDateTime(facts.OccurredAt.ToOffset(Moscow).DateTime);
        // Compares the supplier's document with what was received. If the caller gave no
        // discrepancy document, a default one is named after the receipt number and dated on the
        // acceptance date.
        UpdAcceptance reconciliation = UpdReconciliation.Compare(inbox.Document, received, acceptedOn,
            discrepancyDocument ?? new UpdDiscrepancyDocument("Акт о расхождении при приёмке", receipt.Number, acceptedOn));

        Guid titleId = Guid.NewGuid();
        // The buyer title references the seller's file id, date and time and the seller signature
        // as Base64. A missing signature is encoded as an empty string. Party ids prefer the
        // participant id over the INN.
        UpdFile file = _format.BuildBuyerTitle(inbox.Document,
            new UpdSellerFileRef(inbox.FileId, inbox.FileDate, inbox.FileTime,
                Convert.ToBase64String(inbox.SellerSignature ?? Array.Empty<byte>())),
            reconciliation,
            new UpdTitleContext(signer, ProgramVersion, _clock.UtcNow, titleId,
                PartyId(settings.ParticipantId, settings.Inn), PartyId(seller.EdoId, seller.Inn), settings.OrganizationName));
        EdoTitleMeta meta = new(EdoTitleMeta.Buyer, inbox.DocflowId, inbox.Id, inbox.Document.Number, inbox.Document.Date,
            seller.Inn, seller.Kpp, seller.EdoId, signer, reconciliation, null);

        // Freezing is done through the coordinator with the acceptance as the parent operation.
        // The consignment defaults to "supplier" when the planned action has none.
        RegulatoryResult<FrozenOperation> frozen = await _coordinator.FreezeAsync(Handler,
            new EdoTitleInput(titleId, taskId, OperationKind.EdoBuyerTitle, acceptance.Id, action.Consignment ?? "supplier",
                file, meta, _clock.UtcNow,
                new
                {
                    receipt = receipt.Number,
                    result = reconciliation.Result.ToString(),
                    discrepancies = reconciliation.Discrepancies.Count,
                    incoming = inbox.Id,
                }),
            actor, ct);
        // A coordinator refusal becomes a DomainException carrying the coordinator's code and
        // message.
        if (!frozen.Succeeded)
            throw new DomainException("edo.invalid_title", frozen.Error!.Code + ": " + frozen.Error.Message);

        // The subject is linked to its plan only after the title is frozen, so a failed freeze
        // leaves no link.
        await _planner.LinkSubjectAsync(taskId, ct);
        return frozen.Value!;
    }

    /// <summary>
    /// Prefers the stored identity, then the key parsed from the raw code, and finally the raw code
    /// itself.
    /// </summary>
    private static string Identity(FrozenAcceptanceFacts.Code c) =>
        c.Identity ?? ScanCodeParser.Parse(c.Raw).IdentityKey ?? c.Raw;

    /// <summary>
    /// Uses SignerName and SignerPosition; a null position becomes an empty string. A blank name
    /// stops any title from being built.
    /// </summary>
    private static UpdPerson Signer(EdoSettings s)
    {
        if (!string.IsNullOrWhiteSpace(s.SignerName))
            return UpdPerson.Parse(s.SignerName, s.SignerPosition ?? "");
        throw new DomainException("edo.signer_required",
            "Укажите подписанта (ФИО и должность) в «Настройка → ЭДО»: он записывается в титул.");
    }

    /// <summary>
    /// Resolution order: trimmed participant id, else trimmed INN, else the literal "0" when both
    /// are blank.
    /// </summary>
    private static string PartyId(string? participantId, string? inn)
    {
        if (!string.IsNullOrWhiteSpace(participantId))
            return participantId.Trim();
        return string.IsNullOrWhiteSpace(inn) ? "0" : inn.Trim();
    }

    /// <summary>УПД продавца по точке рейса: строки и количества — из фактов отгрузки, цены — от вызывающего.</summary>
    public async Task<FrozenOperation> PlanSellerTitleAsync(Guid shipmentId, int stop, IReadOnlyList<EdoLinePrice> prices, string actor, string? recipientParticipantId = null, CancellationToken ct = default)
    {
        // Needs the shipment, its dispatch facts (so the trip must have been dispatched) and the
        // requested stop, each throwing its own code when absent.
        Shipment shipment = await _shipments.FindAsync(shipmentId, ct)
            ?? throw new DomainException("edo.shipment_not_found", "Отгрузка не найдена.");
        ShipmentFacts dispatch = await _shipments.FindDispatchFactsAsync(shipmentId, ct)
            ?? throw new DomainException("edo.not_dispatched", "УПД продавца строится из фактов отгрузки: рейс ещё не отправлен.");
        StopFacts point = dispatch.Stops.FirstOrDefault(x => x.Sequence == stop)
            ?? throw new DomainException("edo.stop_not_found", $"В рейсе нет точки {stop}.");

        // Each stop is its own subject, so one shipment can carry one seller title per stop. The
        // lookup below makes repeated calls for the same stop return the existing operation.
        string subject = $"stop-{stop}";
        OperationExecution? existing = await _operations.FindByTaskAsync(shipmentId, OperationKind.EdoSellerTitle, subject, ct);
        if (existing is not null)
            return new FrozenOperation(existing, false);

        // Makes sure the shipment is planned before reading its current plans. Only the
        // ShipmentDispatched plan is consulted.
        await _planner.EnsurePlannedForShipmentAsync(shipmentId, ct);
        StoredRegulatoryPlan? plan = (await _plans.ListCurrentBySubjectAsync(shipmentId, ct))
            .FirstOrDefault(p => p.EventType == WarehouseEventType.ShipmentDispatched);
        // The required seller-title action must be for exactly this stop. Otherwise the first
        // reason among the EDO actions for this stop is shown, if any.
        if (plan?.Actions.FirstOrDefault(a => a.System == ExternalSystem.Edo && a.Outcome == PlannedActionOutcome.Required
                && a.Operation == SellerTitleOperation && a.Consignment == subject) is null)
        {
            string? reason = plan?.Actions
                .Where(a => a.System == ExternalSystem.Edo && a.Consignment == subject)
                .Select(a => a.Reason)
                .FirstOrDefault();
            throw new DomainException("edo.not_planned",
                $"Планировщик не требует УПД продавца для точки {stop}" + (reason is not null ? ": " + reason : "."));
        }

        EdoSettings settings = _settings.Current;
        // The seller party comes from settings, so the organization name and INN are mandatory
        // here, in addition to the signer.
        if (string.IsNullOrWhiteSpace(settings.Inn) || string.IsNullOrWhiteSpace(settings.OrganizationName))
            throw new DomainException("edo.organization_required",
                "Укажите организацию и ИНН в «Настройка → ЭДО»: они записываются в УПД как продавец.");
        UpdPerson signer = Signer(settings);

        // Prices are keyed by line number; duplicate LineNo values make ToDictionary throw an
        // ArgumentException.
        Dictionary<int, EdoLinePrice> byLine = prices.ToDictionary(p => p.LineNo);
        List<UpdLine> lines = new();
        List<int> missing = new();
        int n = 0;
        // Only lines with a positive shipped quantity are billed, in line-number order. They are
        // renumbered 1, 2, 3… in the document, regardless of their original numbers.
        foreach (ShippedLine line in point.Lines.Where(l => l.ShippedQuantity > 0).OrderBy(l => l.LineNo))
        {
            // Lines without a price are collected rather than thrown at once, so one error reports
            // every missing line.
            if (!byLine.TryGetValue(line.LineNo, out EdoLinePrice price))
            {
                missing.Add(line.LineNo);
                continue;
            }

            // Example: price 10.335 × quantity 3 = 31.005, which rounds away from zero to 31.01.
            // At 20% VAT the tax is 6.202, rounded to 6.20, and the line total is 37.21. With "без
            // НДС" the VAT is null and the total equals the amount.
            decimal amount = Math.Round(price.Price * line.ShippedQuantity, 2, MidpointRounding.AwayFromZero);
            decimal? vat = VatAmount(amount, price.VatRate);
            (string unitCode, string unitName) = Unit(line.Unit);
            // Marking codes are attached only when the stop line has any; otherwise the field is
            // null.
            lines.Add(new UpdLine(++n, line.ProductName, line.Gtin, line.ShippedQuantity, unitCode, unitName,
                price.Price, amount, NormalizeVat(price.VatRate), vat, amount + vat.GetValueOrDefault(),
                line.Codes.Count > 0 ? line.Codes : null));
        }
        if (missing.Count > 0)
            throw new DomainException("edo.prices_required",
                "Нет цены для строк " + string.Join(", ", missing) + ": факты отгрузки не содержат цен.");

        Party destination = point.Destination;
        // The buyer is the stop's destination. Its EDO id is the participant id given by the
        // caller, which may be null. The same buyer party object is passed twice to the document.
        UpdParty buyer = new(destination.Name, destination.Ids.Inn, destination.Ids.Kpp, destination.Address, recipientParticipantId);
        // The document number is "<shipment number>-<stop>" and its date is the dispatch time at
        // UTC+3. The first shipping document of the stop, if any, supplies the last argument.
        DateOnly date = DateOnly.FromDateTime(dispatch.DispatchedAt.ToOffset(Moscow).DateTime);
        UpdDocument document = new("СЧФДОП", $"{shipment.Number}-{stop}", date,
            new UpdParty(settings.OrganizationName, settings.Inn, settings.Kpp, settings.Address, settings.ParticipantId),
            buyer, lines, buyer, date, "643", point.Documents.FirstOrDefault()?.Number);
        // The assembled document is validated before any file is built or frozen.
        document.Validate();

        Guid titleId = Guid.NewGuid();
        // The recipient id falls back from the caller's participant id to the destination INN,
        // then to "0", as in PartyId.
        UpdFile file = _format.BuildSellerTitle(document,
            new UpdTitleContext(signer, ProgramVersion, _clock.UtcNow, titleId,
                PartyId(settings.ParticipantId, settings.Inn), PartyId(recipientParticipantId, destination.Ids.Inn),
                settings.OrganizationName));
        // Seller metadata has no incoming docflow, no incoming document and no acceptance, but
        // does carry the full document.
        EdoTitleMeta meta = new(EdoTitleMeta.Seller, null, null, document.Number, document.Date,
            destination.Ids.Inn, destination.Ids.Kpp, recipientParticipantId, signer, null, document);

        // Seller titles are frozen without a parent operation. The summary records the number of
        // lines and the total with VAT.
        RegulatoryResult<FrozenOperation> frozen = await _coordinator.FreezeAsync(Handler,
            new EdoTitleInput(titleId, shipmentId, OperationKind.EdoSellerTitle, null, subject, file, meta, _clock.UtcNow,
                new { shipment = shipment.Number, stop, lines = lines.Count, total = document.TotalWithVat }),
            actor, ct);
        if (!frozen.Succeeded)
            throw new DomainException("edo.invalid_title", frozen.Error!.Code + ": " + frozen.Error.Message);

        await _planner.LinkSubjectAsync(shipmentId, ct);
        return frozen.Value!;
    }

    /// <summary>
    /// Spaces are removed and a missing percent sign is added, so " 20 " becomes "20%" and "10 %"
    /// becomes "10%". "безНДС" and "none", in any case, become "без НДС". Any other result must be
    /// in Rates or a DomainException is thrown.
    /// </summary>
    private static string NormalizeVat(string rate)
    {
        string normalized = rate.Trim().Replace(" ", "");
        if (normalized.Equals("безНДС", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("none", StringComparison.OrdinalIgnoreCase))
            return "без НДС";
        if (!normalized.EndsWith('%'))
            normalized += "%";
        if (!Rates.Contains(normalized))
            throw new DomainException("edo.vat_rate",
                "Ставка НДС «" + rate + "» не поддерживается (0%, 5%, 7%, 10%, 20%, 22%, без НДС).");
        return normalized;
    }

    /// <summary>
    /// Normalizes again, so an unsupported rate throws here too. The percentage is parsed with the
    /// invariant culture and the tax is rounded to two places away from zero.
    /// </summary>
    private static decimal? VatAmount(decimal amount, string rate)
    {
        string normalized = NormalizeVat(rate);
        if (normalized == "без НДС")
            return null;
        decimal percent = decimal.Parse(normalized.TrimEnd('%'), CultureInfo.InvariantCulture);
        return Math.Round(amount * percent / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Код и наименование единицы измерения по ОКЕИ.</summary>
    internal static (string, string) Unit(string? unit) =>
        (unit ?? "").Trim().ToLowerInvariant().TrimEnd('.') switch
        {
            "кг" => ("166", "кг"),
            "г" => ("163", "г"),
            "л" => ("112", "л"),
            "м" => ("006", "м"),
            "уп" or "упак" => ("778", "упак"),
            "кор" => ("114", "кор"),
            _ => ("796", "шт"),
        };

    // ==================================================================
    // Просмотр.
    // ==================================================================

    public async Task<EdoSubjectView> ForTaskAsync(Guid taskId, CancellationToken ct = default)
    {
        // A task view shows up to 50 incoming documents matched to the task, together with its
        // titles.
        IReadOnlyList<EdoInboxDocument> incoming = await _repo.ListAsync(taskId, 50, ct);
        IReadOnlyList<EdoTitleView> titles = await TitlesAsync(taskId, ct);
        return new EdoSubjectView(taskId, "TASK", incoming, titles);
    }

    public async Task<EdoSubjectView> ForShipmentAsync(Guid shipmentId, CancellationToken ct = default)
    {
        // Shipments never have incoming documents, so only their seller titles are listed.
        IReadOnlyList<EdoInboxDocument> incoming = Array.Empty<EdoInboxDocument>();
        IReadOnlyList<EdoTitleView> titles = await TitlesAsync(shipmentId, ct);
        return new EdoSubjectView(shipmentId, "SHIPMENT", incoming, titles);
    }

    public async Task<IReadOnlyList<EdoTitleView>> TitlesAsync(Guid? subjectId = null, CancellationToken ct = default)
    {
        // With a subject, lists that subject's operations. Without one, lists the first 500
        // operations; in both cases only buyer and seller titles are kept.
        IReadOnlyList<OperationExecution> all = subjectId is { } id
            ? await _operations.ListByTaskAsync(id, ct)
            : await _operations.ListAsync(500, ct);
        return all.Where(o => o.Kind is OperationKind.EdoBuyerTitle or OperationKind.EdoSellerTitle)
                  .Select(View).ToList();
    }

    /// <summary>
    /// Представление титула: по операции и замороженному конверту. Битый конверт — не ошибка
    /// просмотра: титул всё равно показывается, без сведений из конверта.
    /// </summary>
    public static EdoTitleView View(OperationExecution o)
    {
        // Reads the EDO step. State, reference, last error and attempts come from the step, while
        // the number, acceptance result, discrepancies, file name and hash come from the frozen
        // envelope.
        ExternalStep step = o.Step(ExternalSystem.Edo);
        EdoTitleMeta? meta = null;
        FrozenEnvelope? envelope = null;
        // A malformed envelope or metadata is swallowed. The fields taken from it stay null, and
        // the discrepancy count and notes become 0 and an empty list.
        try
        {
            envelope = FrozenEnvelope.Parse(step.Payload);
            meta = JsonSerializer.Deserialize<EdoTitleMeta>(envelope.Metadata, EdoTitleOperation.JsonOptions);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
        }

        return new EdoTitleView(
            o.Id,
            o.Kind == OperationKind.EdoSellerTitle ? EdoTitleMeta.Seller : EdoTitleMeta.Buyer,
            o.Subject ?? "",
            UpperSnake(ExternalActionStates.From(step).ToString()),
            step.ExternalReference,
            step.LastError,
            step.Attempts,
            meta?.Number,
            meta?.Acceptance?.Result.ToString(),
            meta?.Acceptance?.Discrepancies.Count ?? 0,
            meta?.Acceptance?.Discrepancies.Select(d => d.Note).ToList() ?? new List<string>(),
            envelope?.FileName,
            envelope?.BodySha256,
            o.CreatedAt);
    }

    /// <summary>
    /// Inserts an underscore before every capital letter except the first and upper-cases the
    /// result, so "PendingRetry" becomes "PENDING_RETRY".
    /// </summary>
    private static string UpperSnake(string pascal) =>
        string.Concat(pascal.Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + c : c.ToString())).ToUpperInvariant();

    /// <summary>Имя файла и байты титула по операции.</summary>
    public async Task<(string FileName, byte[] Content)?> TitleXmlAsync(Guid operationId, CancellationToken ct = default)
    {
        // Returns null for an unknown id or for any operation that is not a buyer or seller title.
        OperationExecution? o = await _operations.FindAsync(operationId, ct);
        if (o?.Kind is not (OperationKind.EdoBuyerTitle or OperationKind.EdoSellerTitle))
            return null;
        // Unlike View, parsing errors here are not caught. The file name falls back to the
        // operation id in N format plus ".xml", and the body is decoded from Base64.
        FrozenEnvelope envelope = FrozenEnvelope.Parse(o.Step(ExternalSystem.Edo).Payload);
        return (envelope.FileName ?? $"{operationId:N}.xml", Convert.FromBase64String(envelope.Body));
    }

    /// <summary>Запись в журнал от имени ЭДО; сбой журнала работу не прерывает.</summary>
    private async Task AuditAsync(string actor, string action, object details)
    {
        // The event's actor is always "edo". The acting user or system name is kept inside the
        // JSON together with the details.
        try
        {
            // Written with CancellationToken.None so the record is still attempted after the
            // caller's token is cancelled.
            await _audit.WriteAsync(new AuditEvent(
                _clock.UtcNow, AuditActor, action, null,
                JsonSerializer.Serialize(new { actor, details }, AuditJson)), CancellationToken.None);
        }
        catch (Exception) { /* журнал не должен ломать оборот */ }
    }
}
