using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Application.Sync;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// <see cref="IExternalOperationHandler{TInput}"/> для ЭТрН — операция, через которую
/// Агент <b>подписывает и отправляет</b> титул накладной оператору.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><b>идемпотентность по месту потери</b>: перед повтором отправки сначала выясняется,
/// не принят ли титул уже (<see cref="LookupAsync"/>), — упала сеть после приёма титула → один титул,
/// не два;</description></item>
/// <item><description><b>файл титула замораживается</b> (<see cref="FrozenEnvelope"/>) ещё <i>до</i> первой
/// попытки: повтор и восстановление не «пересобирают» документ, а отправляют ровно то, что было
/// запланировано.</description></item>
/// </list>
/// Сетевая часть (завести накладную, подписать и отправить титул, найти отправленное и получить состояние) —
/// <see cref="IEtrnOperatorAdapter"/>; этот класс знает только
/// <b>порядок</b>: титул → подпись → отправка → ожидание ответа оператора.
/// </remarks>
public sealed class EtrnTitleOperation(
    IEtrnOperatorAdapter adapter,
    IEtrnSettingsStore settings,
    IEtrnRepository repository,
    Func<ISignatureProvider?> signatureProvider,
    Func<EtrnWorkerOptions> options) : IExternalOperationHandler<EtrnTitleInput>
{
    /// <summary>Ключ обработчика.</summary>
    public const string HandlerKey = "etrn-title";

    public const string Actor = "etrn";

    /// <summary>Тип тела отправки оператору.</summary>
    public const string ContentType = "application/xml; charset=windows-1251";

    public string Key => HandlerKey;
    public ExternalSystem System => ExternalSystem.Etrn;
    public string AuditActor => Actor;
    public string AuditTopic(OperationExecution operation) => "etrn.title";

    /// <summary>
    /// An operation belongs to this handler only when its Etrn step payload is a frozen envelope
    /// tagged with HandlerKey. This keeps other regulatory submissions on the same system away from
    /// it.
    /// </summary>
    public bool Owns(OperationExecution operation) =>
        operation.Kind == OperationKind.EtrnTitle &&
        FrozenEnvelope.IsOf(operation.Steps.FirstOrDefault(s => s.System == ExternalSystem.Etrn)?.Payload, HandlerKey);

    public bool CanSend => settings.Current.HasProvider && adapter.IsConfigured;
    public bool CanTrack => CanSend;

    public ExternalOperationTiming Timing
    {
        get
        {
            var o = options();
            // Zero is allowed for the lookup delay and the poll base; the other intervals are
            // clamped to at least one second so a zero or negative setting cannot make a tight
            // loop.
            return new ExternalOperationTiming(
                TimeSpan.FromSeconds(Math.Max(0, o.LookupDelaySeconds)),
                TimeSpan.FromSeconds(Math.Max(1, o.SignatureRetrySeconds)),
                TimeSpan.FromSeconds(Math.Max(1, o.RetryBaseSeconds)),
                TimeSpan.FromSeconds(Math.Max(1, o.PollMaxSeconds)),
                TimeSpan.FromSeconds(Math.Max(0, o.PollBaseSeconds)),
                TimeSpan.FromSeconds(Math.Max(1, o.PollMaxSeconds)));
        }
    }

    /// <summary>
    /// Титул — только наш и только по необходимости.
    /// </summary>
    /// <remarks>
    /// Стадия накладной, роль, происхождение титула и порядок титулов останавливают отправку ещё до сети.
    /// Отменённую накладную титулы не касаются.
    /// </remarks>
    public static RegulatoryError? Gate(EtrnDocument doc, EtrnTitleKind kind)
    {
        // Cancelled is a final Refused. CancelRequested is Unavailable instead, so the title can
        // be retried once the operator answers the cancellation.
        if (doc.Stage == EtrnDocumentStage.Cancelled)
            return Refused("ETRN_CANCELLED", $"{doc.Number} аннулирована — титул {kind} не отправляется.");
        // накладная, для которой запрошено аннулирование: титул ждёт ответа оператора
        if (doc.Stage == EtrnDocumentStage.CancelRequested)
            return new RegulatoryError(RegulatoryErrorKind.Unavailable, "ETRN_CANCEL_PENDING",
                $"{doc.Number}: запрошено аннулирование — титул {kind} ждёт ответа оператора.")
            { System = Actor };

        var role = EtrnStateMachine.RoleOf(kind);
        if (!doc.Holds(role))
            return Refused("ETRN_ROLE_NOT_OURS",
                $"{doc.Number}: титул {kind} подписывает {role}; СкладСкан в этой роли не выступает.");

        var title = doc.Title(kind);
        // Only titles produced here with XML present are ours to sign. A counterparty's title or
        // one without XML is refused before any network call.
        if (title is not { Origin: EtrnTitleOrigin.Ours, Xml: not null })
            return Refused("ETRN_NOT_OURS",
                $"{doc.Number}: титул {kind} не сформирован СкладСканом (или его подписывает контрагент) — не подписывается и не отправляется.");

        // Titles follow the state machine's order. Each one waits until its predecessor is
        // Succeeded, not merely sent; the first title has no predecessor and skips this check.
        if (EtrnStateMachine.Previous(kind) is { } before &&
            doc.Title(before) is not { Status: EtrnTitleStatus.Succeeded })
            return Refused("ETRN_TITLE_ORDER",
                $"{doc.Number}: титул {kind} отправляется только после того, как {before} принят.");

        // Every title except T1 refers to an existing operator document. T1 is the one that
        // creates the document, so it is exempt.
        if (kind != EtrnTitleKind.T1 && doc.ProviderDocumentId is null)
            return Refused("ETRN_NO_DOCUMENT",
                $"{doc.Number}: у оператора нет накладной, к которой относится титул {kind}.");

        return null;
    }

    private static RegulatoryError Refused(string code, string message) =>
        new(RegulatoryErrorKind.Refused, code, message) { System = Actor };

    public RegulatoryResult<BuiltOperation> Build(EtrnTitleInput input)
    {
        var doc = input.Document;
        var kind = input.Kind;
        var title = doc.Title(kind);
        // именно «свой» титул: чужой и без XML не отправляется
        if (title is not { Origin: EtrnTitleOrigin.Ours, Xml: { } xml })
            return Refused("ETRN_NOT_OURS", $"{doc.Number}: титул {kind} не сформирован СкладСканом.");

        // Prepared means the title was never queued for sending; planning it anyway would send
        // a title nobody asked for.
        if (title.Status == EtrnTitleStatus.Prepared)
            return Refused("ETRN_NOT_REQUESTED", $"{doc.Number}: титул {kind} ещё не поставлен в отправку.");
        // Build checks its own preconditions first and then repeats the full Gate. Gate runs again
        // at sign and submit time, because the document can change while the operation waits.
        if (Gate(doc, kind) is { } gateError) return gateError;

        var meta = new EtrnTitleMeta(
            doc.Id, doc.Number, kind, EtrnStateMachine.RoleOf(kind), title.FileName, title.XmlSha256,
            kind == EtrnTitleKind.T1 ? null : doc.ProviderDocumentId,
            doc.Draft.Date,
            doc.Draft.Shipper.ParticipantId, doc.Draft.Consignee.ParticipantId, doc.Draft.Carrier?.ParticipantId,
            input.LocalSigning);

        // файл титула замораживается до первой отправки: и для повтора, и для восстановления
        // после перезапуска документ — ровно один и тот же конверт.
        var envelope = FrozenEnvelope.Create(HandlerKey, xml, title.FileName, ContentType, meta, input.At);
        // The envelope body is hashed again and compared with the hash stored on the title. A
        // mismatch means the XML and its recorded SHA-256 disagree, so nothing is planned. The
        // comparison ignores case because hex digests can come in either case.
        if (!envelope.BodySha256.Equals(title.XmlSha256, StringComparison.OrdinalIgnoreCase))
            return Refused("INTEGRITY", $"{doc.Number}: титул {kind} не совпадает со своим SHA-256 — не планируется.");

        return new BuiltOperation(
            Guid.NewGuid(), doc.Id, OperationKind.EtrnTitle, input.ParentOperationId,
            kind.ToString(), envelope.Serialize(),
            new { Number = doc.Number, Kind = kind.ToString(), Role = meta.Role.ToString(), title.FileName, title.XmlSha256 });
    }

    public FrozenRequest Thaw(OperationExecution operation, ExternalStep step) =>
        FrozenEnvelope.Parse(step.Payload).ToRequest();

    private static EtrnTitleMeta Meta(FrozenRequest request) =>
        JsonSerializer.Deserialize<EtrnTitleMeta>(request.Metadata, FrozenEnvelope.Json)
        ?? throw new InvalidOperationException("Empty ЭТрН title metadata.");

    private async Task<(EtrnDocument? Doc, RegulatoryError? Gate)> GatedAsync(EtrnTitleMeta meta, CancellationToken ct)
    {
        var doc = await repository.FindAsync(meta.DocumentId, ct);
        if (doc is null)
            return (null, Refused("ETRN_NOT_FOUND", $"ЭТрН {meta.Number} ({meta.DocumentId}) не найдена."));
        if (Gate(doc, meta.Kind) is { } gate) return (doc, gate);

        // ЭТрН переформирована после планирования — не тот документ, его не подписывают и не отправляют
        if (!string.Equals(doc.Title(meta.Kind)!.XmlSha256, meta.XmlSha256, StringComparison.OrdinalIgnoreCase))
            return (doc, Refused("INTEGRITY", $"{doc.Number}: титул {meta.Kind} не тот, что был запланирован."));

        return (doc, null);
    }

    public async Task<RegulatoryResult<SignatureRequirement>> SignRequirementsAsync(
        OperationExecution operation, FrozenRequest request, PreparedContent prepared, CancellationToken ct)
    {
        var meta = Meta(request);
        // The gate is rerun before a signature is requested, so a cancelled or regenerated title
        // is never signed.
        if ((await GatedAsync(meta, ct)).Gate is { } error) return error;

        // оператор, который подписывает сам, просит только отправку
        if (!meta.LocalSigning) return SignatureRequirement.NotRequired;

        var provider = signatureProvider();
        if (provider is null)
            return new RegulatoryError(RegulatoryErrorKind.Unavailable, "WAITING_FOR_SIGNATURE",
                "Подпись недоступна: модуль подписи (ISignatureProvider) не установлен в Агенте.") { System = Actor };

        // без выбранного сертификата подписывать нечем
        var thumbprint = settings.Current.NormalizedThumbprint;
        // An empty normalized thumbprint means no certificate was chosen. This is reported as
        // NotConfigured rather than Unavailable.
        if (thumbprint.Length == 0)
            return new RegulatoryError(RegulatoryErrorKind.NotConfigured, "WAITING_FOR_SIGNATURE",
                "Не выбран сертификат подписи (отпечаток) в «Настройка → ЭТрН».") { System = Actor };

        return SignatureRequirement.Cms(thumbprint,
            $"ЭТрН: титул {meta.Kind} накладной № {meta.Number}", detached: true, provider);
    }

    public async Task<RegulatoryResult<ExternalSubmission>> SubmitAsync(
        OperationExecution operation, FrozenRequest request, SignedRequest? signed, CancellationToken ct)
    {
        var meta = Meta(request);
        var (doc, gate) = await GatedAsync(meta, ct);
        if (gate is not null) return gate;

        // A locally signed title cannot be sent without its signature. The check guards the
        // signed! dereference below.
        if (meta.LocalSigning && signed is null)
            return Refused("ETRN_UNSIGNED", $"{meta.Number}: титул {meta.Kind} не подписан.");

        // документ у оператора могли уже завести (предыдущий титул) — его ссылка приходит вместе с
        // титулом; первый титул ссылки на документ ещё не знает, тогда документ заводит адаптер.
        var providerDocumentId = meta.ProviderDocumentId ?? doc?.ProviderDocumentId ??
            EtrnOperationReference.DocumentOf(operation.Step(ExternalSystem.Etrn).ExternalReference);

        // No document id means this is the first title, so the whole waybill is created in one
        // request. Later titles must never reach this branch, which Gate enforces by refusing a
        // title other than T1 without ProviderDocumentId.
        if (providerDocumentId is null)
        {
            // первый титул — это накладная целиком, она заводится у оператора одним запросом
            var created = await adapter.CreateTransportDocumentAsync(new EtrnCreateRequest(
                meta.DocumentId, meta.Number, meta.Date, meta.FileName, request.Body,
                meta.ConsigneeParticipantId, meta.CarrierParticipantId,
                // подпись уходит вместе с документом, если титул подписан на месте
                DetachedSignature: signed?.Signature,
                ShipperParticipantId: meta.ShipperParticipantId), ct);
            if (!created.Succeeded) return created.Error!;

            var remote = created.Value!;
            return new ExternalSubmission(
                EtrnOperationReference.Format(remote.ProviderDocumentId, remote.ProviderTitleId),
                remote.Status == EtrnRemoteTitleStatus.Accepted);
        }

        // LocalSigning chooses the adapter call. A locally signed title goes with its CMS
        // signature; otherwise the operator signs, and the thumbprint is passed only when one is
        // set, so an empty string is never sent.
        var submitted = meta.LocalSigning
            ? await adapter.SubmitTitleAsync(new EtrnSignedTitle(
                meta.DocumentId, providerDocumentId, meta.Kind, meta.FileName, request.Body, signed!.Signature), ct)
            : await adapter.SignAndSubmitTitleAsync(new EtrnUnsignedTitle(
                meta.DocumentId, providerDocumentId, meta.Kind, meta.FileName, request.Body,
                // отпечаток сертификата, если он выбран
                settings.Current.NormalizedThumbprint is { Length: > 0 } t ? t : null), ct);
        if (!submitted.Succeeded) return submitted.Error!;

        return new ExternalSubmission(
            EtrnOperationReference.Format(providerDocumentId, submitted.Value!.ProviderTitleId),
            submitted.Value.Status == EtrnRemoteTitleStatus.Accepted);
    }

    public async Task<RegulatoryResult<string?>> LookupAsync(
        OperationExecution operation, FrozenRequest request, DateTimeOffset firstSentAt, CancellationToken ct)
    {
        var meta = Meta(request);
        // The lookup deliberately does not run Gate. Whether the title was already received must
        // be answered even if the waybill's stage changed after the first send.
        var known = meta.ProviderDocumentId ??
            EtrnOperationReference.DocumentOf(operation.Step(System).ExternalReference);

        var found = await adapter.LookupSubmissionAsync(new EtrnSubmissionLookup(
            meta.DocumentId, known, meta.Kind, meta.FileName, meta.XmlSha256, firstSentAt), ct);
        if (!found.Succeeded) return found.Error!;

        var result = found.Value!;
        // Found is accepted only when a document id is known from the operator or from earlier
        // state. Absent returns null, which lets the caller send again. Every other case is
        // reported as inconclusive, so a doubtful lookup never leads to a duplicate title.
        return result.Outcome switch
        {
            EtrnLookupOutcome.Found when (result.ProviderDocumentId ?? known) is { } documentId =>
                EtrnOperationReference.Format(documentId, result.ProviderTitleId),
            EtrnLookupOutcome.Absent => (string?)null,
            // не смогли прочитать/сопоставить или ссылки под рукой нет — не выдумываем «нет»
            _ => ExternalErrors.Inconclusive(
                ("Оператор не может подтвердить, получен ли титул — проверьте в кабинете оператора и укажите " +
                 "результат. " + result.Detail).Trim(), Actor),
        };
    }

    public async Task<RegulatoryResult<ExternalPollResult>> PollAsync(
        OperationExecution operation, FrozenRequest request, string externalReference, CancellationToken ct)
    {
        var meta = Meta(request);
        // The reference was written by SubmitAsync or LookupAsync as a document id plus title id,
        // so the whole waybill's status is fetched by document id and this title's verdict is
        // picked out of the snapshot below.
        var adapted = await adapter.GetStatusAsync(EtrnOperationReference.Parse(externalReference).DocumentId, ct);
        if (!adapted.Succeeded) return adapted.Error!;

        var snapshot = adapted.Value!;
        // статус накладной в целом — только для отчёта; судьба этого титула в линии титула
        var ourTitle = snapshot.Title(meta.Kind);
        var status = ourTitle?.ProviderStatus ?? snapshot.ProviderStatus;
        // The message falls back from the title's message to the waybill's message, then to the
        // status text, then to a fixed word, so a rejection always carries some reason.
        var message = ourTitle?.Message ?? snapshot.Message ?? status ?? "Отклонено";

        // Only this title's own status decides the outcome; if the snapshot has no line for this
        // kind yet, the poll stays Processing rather than reading the waybill-wide status as the
        // title's fate.
        return ourTitle?.Status switch
        {
            EtrnRemoteTitleStatus.Accepted => new ExternalPollResult(ExternalPollState.Succeeded, status),
            EtrnRemoteTitleStatus.Rejected => new ExternalPollResult(
                ExternalPollState.Rejected, status, [message], message),
            EtrnRemoteTitleStatus.Processing => new ExternalPollResult(
                ExternalPollState.Processing, status ?? "Processing"),
            _ => new ExternalPollResult(ExternalPollState.Processing),
        };
    }

    public ExternalErrorClass ClassifyError(RegulatoryError error) => ExternalErrors.Classify(error);
}
