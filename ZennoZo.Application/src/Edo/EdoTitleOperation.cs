/*
 * Handles ЭДО seller and buyer titles as external operations. Build checks the input and freezes
 * the title XML and its metadata into an envelope, and Thaw turns the stored payload back into a
 * request. Every later step re-reads the metadata from that frozen request: SignRequirementsAsync
 * has the operator prepare the title if needed and decides who signs it, SubmitAsync sends the
 * signed title, LookupAsync checks whether an earlier uncertain send reached the operator, and
 * PollAsync maps docflow status onto poll states. Settings and options are re-read on each call,
 * so changes apply without rebuilding the handler.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Edo;

/// <summary>
/// Выставление УПД покупателям и титулов покупателя через ЭДО — провайдер-независимо.
/// Подготовка и подпись титула, отправка, поиск отправленного после сбоя и опрос статуса документооборота.
/// </summary>
public sealed class EdoTitleOperation : IExternalOperationHandler<EdoTitleInput>
{
    /// <summary>
    /// Build stamps this key into the envelope and Owns checks for it, so changing it would leave
    /// operations already stored without an owner.
    /// </summary>
    public const string HandlerKey = "edo-title";
    public const string Actor = "edo";

    private readonly IEdoOperatorAdapter _adapter;
    private readonly IEdoSettingsStore _settings;
    /// <summary>
    /// A factory rather than a snapshot: Timing calls it on every read.
    /// </summary>
    private readonly Func<EdoOptions> _options;

    public EdoTitleOperation(IEdoOperatorAdapter adapter, IEdoSettingsStore settings, Func<EdoOptions> options)
    {
        _adapter = adapter; _settings = settings; _options = options;
    }

    public string Key => HandlerKey;
    public ExternalSystem System => ExternalSystem.Edo;
    public string AuditActor => Actor;
    public string AuditTopic(OperationExecution operation) => operation.Kind == OperationKind.EdoSellerTitle
        ? "edo.seller-title" : "edo.buyer-title";

    /// <summary>
    /// Both the kind and the payload of the first ЭДО step must match; a title kind whose envelope
    /// carries another handler's key is not owned here.
    /// </summary>
    public bool Owns(OperationExecution operation) =>
        (operation.Kind is OperationKind.EdoSellerTitle or OperationKind.EdoBuyerTitle)
        && FrozenEnvelope.IsOf(operation.Steps.FirstOrDefault(s => s.System == ExternalSystem.Edo)?.Payload, HandlerKey);

    /// <summary>
    /// Needs both a provider in the current settings and a configured adapter; tracking is allowed
    /// under exactly the same conditions.
    /// </summary>
    public bool CanSend => _settings.Current.HasProvider && _adapter.IsConfigured;
    public bool CanTrack => CanSend;

    public ExternalOperationTiming Timing
    {
        get
        {
            // Values are clamped: delays for lookup and polling may drop to zero, while retry
            // intervals stay at least one second, so RetryBaseSeconds = 0 gives 1 s and
            // PollBaseSeconds = -10 gives 0 s.
            var o = _options();
            return new ExternalOperationTiming(
                UncertainLookupDelay: TimeSpan.FromSeconds(Math.Max(0, o.UncertainLookupDelaySeconds)),
                WaitingForSignatureRetry: TimeSpan.FromSeconds(Math.Max(1, o.WaitingForSignatureRetrySeconds)),
                RetryBase: TimeSpan.FromSeconds(Math.Max(1, o.RetryBaseSeconds)),
                RetryMax: TimeSpan.FromSeconds(Math.Max(1, o.RetryMaxSeconds)),
                PollBase: TimeSpan.FromSeconds(Math.Max(0, o.PollBaseSeconds)),
                PollMax: TimeSpan.FromSeconds(Math.Max(0, o.PollMaxSeconds)));
        }
    }

    public RegulatoryResult<BuiltOperation> Build(EdoTitleInput input)
    {
        // Only the two title kinds pass, and a buyer title without a docflow id is refused here,
        // before anything is frozen.
        if (input.Kind is not (OperationKind.EdoSellerTitle or OperationKind.EdoBuyerTitle))
            return new RegulatoryError(RegulatoryErrorKind.Refused, "EDO_KIND", $"{input.Kind} is not an ЭДО title.");
        if (input.Meta.IsBuyer && string.IsNullOrWhiteSpace(input.Meta.DocflowId))
            return new RegulatoryError(RegulatoryErrorKind.Refused, "EDO_NO_DOCFLOW",
                "A buyer title answers an incoming docflow: none given.");
        // The file name is FileId plus ".xml", so "A1" becomes "A1.xml", and the body is labelled
        // as windows-1251 XML.
        var envelope = FrozenEnvelope.Create(HandlerKey, input.File.Xml,
            input.File.FileId + ".xml", "application/xml; charset=windows-1251",
            input.Meta, input.At);
        // The last argument is an audit summary that includes the envelope's body hash alongside
        // the file id and document number.
        return new BuiltOperation(input.OperationId, input.SubjectId, input.Kind, input.ParentId,
            input.Subject, envelope.Serialize(), new { input.File.FileId, envelope.BodySha256,
                input.Meta.Number, input.AuditDetails });
    }

    public FrozenRequest Thaw(OperationExecution operation, ExternalStep step)
        => FrozenEnvelope.Parse(step.Payload).ToRequest();

    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Metadata is read with the same camelCase naming as JsonOptions.
    /// </summary>
    private static EdoTitleMeta Meta(FrozenRequest request)
        => JsonSerializer.Deserialize<EdoTitleMeta>(request.Metadata, JsonOptions)!;

    public async Task<RegulatoryResult<SignatureRequirement>> SignRequirementsAsync(
        OperationExecution operation, FrozenRequest request, PreparedContent? prepared, CancellationToken ct)
    {
        var meta = Meta(request);
        var settings = _settings.Current;
        // The purpose text differs by role and is passed to whichever signing path is chosen
        // below.
        var purpose = meta.IsBuyer
            ? $"ЭДО: титул покупателя к УПД № {meta.Number}"
            : $"ЭДО: УПД № {meta.Number} (титул продавца)";

        // Без готовой подготовки титул сначала готовит оператор.
        var content = prepared;
        if (content is null)
        {
            // With no file name in the request, the fallback is the operation id in "N" format (32
            // hex digits, no hyphens) plus ".xml".
            var fileName = request.FileName ?? $"{operation.Id:N}.xml";
            // A buyer title is built from the incoming docflow, acceptance and signer; a seller
            // title is built from the document, the frozen body and the recipient participant.
            var prepare = meta.IsBuyer
                ? await _adapter.CreateBuyerTitleAsync(
                    new EdoBuyerTitleRequest(meta.DocflowId!, meta.Acceptance, meta.Signer, fileName, request.Body), ct)
                : await _adapter.CreateSellerTitleAsync(
                    new EdoSellerTitleRequest(meta.Document!, fileName, request.Body,
                        meta.RecipientParticipantId), ct);
            // An adapter failure is returned as is, and no signature requirement is produced.
            if (!prepare.Succeeded) return prepare.Error!;
            // The prepared bytes are hashed with SHA-256 and kept together with the operator's
            // reference and file name.
            content = new PreparedContent(prepare.Value!.Content, ExternalHash.Sha256(prepare.Value!.Content),
                prepare.Value!.Reference, prepare.Value!.FileName);
        }

        // Без локальной подписи титул подписывает оператор; локальная подпись — только
        // с выбранным сертификатом.
        if (!settings.LocalSigning)
            return SignatureRequirement.Delegated(purpose, async (bytes, token) =>
                await _adapter.SignTitleAsync(new EdoPreparedTitle(content.Reference ?? "",
                    content.FileName ?? request.FileName ?? "", bytes), token), content);
        // Reached only with local signing on; otherwise the operator signs through a callback that
        // falls back to an empty reference or file name. Any thumbprint whose length is not 40,
        // the hex length of a SHA-1 certificate thumbprint, including an empty one, counts as not
        // configured.
        if (settings.NormalizedThumbprint.Length != 40)
            return new RegulatoryError(RegulatoryErrorKind.NotConfigured, "CERTIFICATE_NOT_SET",
                "ЭДО: не выбран сертификат подписи («Настройка → ЭДО»).") { System = Actor };
        // Подпись отсоединённая: титул отправляется открытым.
        return SignatureRequirement.Cms(settings.NormalizedThumbprint, purpose,
            detached: true, content: content);
    }

    public async Task<RegulatoryResult<ExternalSubmission>> SubmitAsync(
        OperationExecution operation, FrozenRequest request, SignedRequest? signed, CancellationToken ct)
    {
        // Both signing paths must produce a signed request before anything is sent.
        if (signed is null)
            return new RegulatoryError(RegulatoryErrorKind.Refused, "EDO_UNSIGNED", "Титул УПД не подписан.");
        var meta = Meta(request);
        // Only a buyer title carries the docflow id. The reference falls back from the signed
        // reference to the signed file name and then to an empty string, and the file name finally
        // falls back to "title.xml".
        var result = await _adapter.SendTitleAsync(new EdoSendTitleRequest(
            DocflowId: meta.IsBuyer ? meta.DocflowId : null,
            Reference: signed.Reference ?? signed.FileName ?? "",
            FileName: signed.FileName ?? request.FileName ?? "title.xml",
            Content: signed.Content, Signature: signed.Signature,
            RecipientInn: meta.RecipientInn, RecipientKpp: meta.RecipientKpp,
            RecipientParticipantId: meta.RecipientParticipantId), ct);
        if (!result.Succeeded) return result.Error!;
        // Settled is true only when the operator reports Completed at once; any other status
        // leaves the operation to polling.
        return new ExternalSubmission(result.Value!.DocflowId,
            // Сразу принято — терминал уже известен без отдельного опроса.
            Settled: result.Value!.Status == EdoDocflowStatus.Completed);
    }

    /// <summary>
    /// Поиск отправленного после сбоя: ссылка на документооборот или <c>null</c>, если отправки не было.
    /// </summary>
    public async Task<RegulatoryResult<string?>> LookupAsync(
        OperationExecution operation, FrozenRequest request, DateTimeOffset firstSentAt, CancellationToken ct)
    {
        var meta = Meta(request);
        // A buyer title is found when the incoming docflow reports that the answer was sent, and
        // that docflow id is returned.
        if (meta.IsBuyer)
        {
            var status = await _adapter.GetStatusAsync(meta.DocflowId!, ct);
            if (!status.Succeeded) return status.Error!;
            // Титул покупателя отвечает во входящий документооборот: найден, если ответ уже отправлен.
            return status.Value!.AnswerSent ? meta.DocflowId : null;
        }
        // Исходящий ищем по получателю, номеру УПД и файлу — с запасом до первой отправки:
        var found = await _adapter.FindOutgoingAsync(new EdoOutgoingLookup(
            meta.RecipientInn, meta.Number, request.FileName ?? "", firstSentAt.AddMinutes(-5)), ct);
        // The search window opens five minutes before the first send, so a first send at 10:00
        // searches from 09:55. A successful search with no match returns null, which means nothing
        // was sent.
        return found.Succeeded ? found.Value?.DocflowId : found.Error;
    }

    public async Task<RegulatoryResult<ExternalPollResult>> PollAsync(
        OperationExecution operation, FrozenRequest request, string externalReference, CancellationToken ct)
    {
        var meta = Meta(request);
        var status = await _adapter.GetStatusAsync(externalReference, ct);
        if (!status.Succeeded) return status.Error!;
        var docflow = status.Value!;
        // An empty or blank operator message is replaced with a fixed phrase, so rejection texts
        // always carry some detail.
        var detail = string.IsNullOrWhiteSpace(docflow.Message) ? "без пояснений" : docflow.Message!;
        // Rejected and Cancelled end as Rejected, and Failed is marked retryable so the title is
        // sent again; Answering and any unknown status keep the operation Processing.
        return docflow.Status switch
        {
            EdoDocflowStatus.Completed => new ExternalPollResult(ExternalPollState.Succeeded, docflow.ProviderStatus),
            // Ответ покупателя уже отправлен — ждём завершения документооборота:
            EdoDocflowStatus.Answering when meta.IsBuyer && docflow.AnswerSent
                => new ExternalPollResult(ExternalPollState.Processing, docflow.ProviderStatus),
            // Отказ: оператор не принял титул покупателя либо покупатель отказался подписать УПД.
            EdoDocflowStatus.Rejected => new ExternalPollResult(ExternalPollState.Rejected, docflow.ProviderStatus, new[] { detail },
                meta.IsBuyer
                    ? $"Оператор ЭДО не принял титул покупателя ({docflow.ProviderStatus}): {detail}"
                    : $"Покупатель отказался подписать УПД № {meta.Number} (уточнение): {detail}"),
            // Документооборот аннулирован — ждать больше нечего.
            EdoDocflowStatus.Cancelled => new ExternalPollResult(ExternalPollState.Rejected, docflow.ProviderStatus,
                new[] { detail },
                    $"Документооборот аннулирован: {detail}"),
            EdoDocflowStatus.Failed => new ExternalPollResult(ExternalPollState.FailedRetryable, docflow.ProviderStatus,
                new[] { detail }, $"Оператор ЭДО не смог доставить документ ({docflow.ProviderStatus}): {detail} — будет отправлен снова"),
            _ => new ExternalPollResult(ExternalPollState.Processing, docflow.ProviderStatus)
        };
    }

    /// <summary>
    /// Error classes come from the shared ExternalErrors classifier, not from rules specific to
    /// ЭДО.
    /// </summary>
    public ExternalErrorClass ClassifyError(RegulatoryError error) => ExternalErrors.Classify(error);
}
