/*
 * Sends acceptance documents to Chestny ZNAK and tracks them. Build asks the adapter to prepare
 * the document, freezes it with the operation ids, a document date and the accepted and rejected
 * codes, then stores it as JSON payload. Thaw parses that payload back and carries it as the
 * FrozenRequest metadata. Signing, submitting, lookup and polling each recover the frozen document
 * from that metadata through Frozen. Settings come from a delegate that is called on each use, so
 * current values are read every time.
 */
using System.Text.Json;
using ZennoZo.Application.External;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation;

public sealed class ChestnyZnakOperation :
    IExternalOperationHandler<ChestnyZnakOperationInput>
{
    /// <summary>
    /// Serves as both Key and AuditActor.
    /// </summary>
    public const string HandlerKey = "chestny-znak";

    private IChestnyZnakAdapter _chestnyZnak;
    private Func<ChestnyZnakSubmissionSettings> _settings;

    public ChestnyZnakOperation(IChestnyZnakAdapter chestnyZnak, Func<ChestnyZnakSubmissionSettings> settings)
    {
        _chestnyZnak = chestnyZnak;
        _settings = settings;
    }

    public string Key => HandlerKey;
    public ExternalSystem System => ExternalSystem.ChestnyZnak;
    public string AuditActor => HandlerKey;

    /// <summary>
    /// For example, an acceptance operation yields "regulatory.chestny-znak.acceptance"; any other
    /// kind uses its enum name in lower case.
    /// </summary>
    public string AuditTopic(OperationExecution operation) =>
        "regulatory.chestny-znak."
        + (operation.Kind == OperationKind.ChestnyZnakAcceptance ? "acceptance" : operation.Kind.ToString().ToLowerInvariant());

    public bool Owns(OperationExecution operation)
    {
        // Only the first Chestny ZNAK step is checked. A missing step or a null payload means the
        // operation is not owned; otherwise it needs an ordinal match of the quoted marker.
        var payload = operation.Steps.FirstOrDefault(s => s.System == ExternalSystem.ChestnyZnak)?.Payload;
        return payload is not null && payload.Contains("\"zennozo.chestny-znak.v1\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sending needs both adapter configuration and the SubmitAcceptance setting, while tracking
    /// needs only configuration, so sent operations can still be tracked when submission is turned
    /// off.
    /// </summary>
    public bool CanSend => _chestnyZnak.IsConfigured && _settings().SubmitAcceptance;
    public bool CanTrack => _chestnyZnak.IsConfigured;

    public ExternalOperationTiming Timing
    {
        get
        {
            // Settings are read once so every value comes from one snapshot; a negative lookup
            // delay becomes 0 s and a retry of 0 becomes 1 s.
            var s = _settings();
            return new ExternalOperationTiming(
                UncertainLookupDelay: TimeSpan.FromSeconds(Math.Max(0, s.UncertainLookupDelaySeconds)),
                WaitingForSignatureRetry: TimeSpan.FromSeconds(Math.Max(1, s.WaitingForSignatureRetrySeconds)),
                RetryBase: TimeSpan.FromSeconds(30),
                RetryMax: TimeSpan.FromMinutes(15),
                PollBase: TimeSpan.Zero,
                PollMax: TimeSpan.Zero);
        }
    }

    public RegulatoryResult<BuiltOperation> Build(ChestnyZnakOperationInput input)
    {
        var prepared = _chestnyZnak.PrepareDocument(input.Request);
        // A failed preparation returns its error before anything is frozen.
        if (!prepared.Succeeded) return prepared.Error!;

        // The document date falls back from SourceDocumentDate to OccurredAt to the current UTC
        // time.
        var frozen = ChestnyZnakAcceptanceService.FrozenDocument.From(
            prepared.Value!, input.OperationId, input.TaskId, input.ParentOperationId,
            input.Request.SourceDocumentDate ?? input.Request.OccurredAt ?? DateTimeOffset.UtcNow,
            input.AcceptedCodes, input.RejectedCodes);
        // The payload is the serialized frozen document; the audit details carry its type and body
        // hash.
        return new BuiltOperation(
            input.OperationId,
            input.TaskId,
            OperationKind.ChestnyZnakAcceptance,
            input.ParentOperationId,
            input.ProductGroup,
            JsonSerializer.Serialize(frozen, ChestnyZnakAcceptanceService.JsonOptions),
            new { frozen.DocumentType, DocumentSha256 = frozen.BodySha256, input.AuditDetails });
    }

    public FrozenRequest Thaw(OperationExecution operation, ExternalStep step)
    {
        var frozen = ChestnyZnakAcceptanceService.FrozenDocument.Parse(step.Payload!);
        // Re-serialized with the shared options so that Frozen can read it back.
        var metadata = JsonSerializer.SerializeToElement(frozen, ChestnyZnakAcceptanceService.JsonOptions);
        return new FrozenRequest(frozen.Body, frozen.BodySha256, null, "application/json", metadata);
    }

    private static ChestnyZnakAcceptanceService.FrozenDocument Frozen(FrozenRequest request) =>
        JsonSerializer.Deserialize<ChestnyZnakAcceptanceService.FrozenDocument>(request.Metadata, ChestnyZnakAcceptanceService.JsonOptions)!;

    public Task<RegulatoryResult<SignatureRequirement>> SignRequirementsAsync(
        OperationExecution operation,
        FrozenRequest request,
        PreparedContent? prepared,
        CancellationToken ct)
    {
        // The signing callback signs the frozen document with its body replaced by whatever
        // content the signer passes in; the task is already completed.
        var document = Frozen(request).ToDocument();
        return Task.FromResult<RegulatoryResult<SignatureRequirement>>(
            SignatureRequirement.Delegated(
                "Честный ЗНАК: " + document.DocumentType,
                (content, token) => _chestnyZnak.SignDocumentAsync(document with { Body = content }, token)));
    }

    public async Task<RegulatoryResult<ExternalSubmission>> SubmitAsync(
        OperationExecution operation,
        FrozenRequest request,
        SignedRequest? signed,
        CancellationToken ct)
    {
        // Without a signed request, an empty signature is sent.
        var result = await _chestnyZnak.SubmitPreparedAsync(
            Frozen(request).ToDocument(), signed?.Signature ?? [], operation.Id, ct);
        // A success is not settled; its outcome comes from later polling.
        return result.Succeeded
            ? new ExternalSubmission(result.Value!.OperationId, Settled: false)
            : result.Error!;
    }

    public async Task<RegulatoryResult<string?>> LookupAsync(
        OperationExecution operation,
        FrozenRequest request,
        DateTimeOffset firstSentAt,
        CancellationToken ct)
    {
        var frozen = Frozen(request);
        // The search starts one day before the earlier of the document date and the first send;
        // for example, a document dated the 10th and first sent the 12th gives the 9th.
        var from = (frozen.DocumentDate < firstSentAt ? frozen.DocumentDate : firstSentAt).AddDays(-1);
        var result = await _chestnyZnak.FindSubmittedAsync(new RegulatoryDocumentLookup(
            frozen.OperationKind, frozen.ProductGroup,
            frozen.RelatedDocumentId ?? "", from, frozen.DocumentType), ct);
        // A successful search with no match yields a null reference.
        return result.Succeeded ? result.Value?.OperationId : result.Error!;
    }

    public async Task<RegulatoryResult<ExternalPollResult>> PollAsync(
        OperationExecution operation,
        FrozenRequest request,
        string externalReference,
        CancellationToken ct)
    {
        var result = await _chestnyZnak.GetOperationStatusAsync(externalReference, operation.Subject, ct);
        if (!result.Succeeded) return result.Error!;
        var status = result.Value!;
        // Falls back to a fixed text when the provider gives no errors.
        var errorText = status.Errors.Count > 0 ? string.Join("; ", status.Errors) : "без пояснений";
        // Completed succeeds, rejected or cancelled rejects, technical errors are retried, and any
        // other state counts as still processing.
        return status.State switch
        {
            RegulatoryOperationState.Completed => new ExternalPollResult(
                ExternalPollState.Succeeded, status.ProviderStatus),
            RegulatoryOperationState.Rejected or RegulatoryOperationState.Cancelled => new ExternalPollResult(
                ExternalPollState.Rejected, status.ProviderStatus, Errors: status.Errors,
                Note: $"Честный ЗНАК отклонил документ ({status.ProviderStatus}): {errorText}"),
            RegulatoryOperationState.TechnicalError => new ExternalPollResult(
                ExternalPollState.FailedRetryable, status.ProviderStatus, Errors: status.Errors,
                Note: $"Техническая ошибка Честного ЗНАКа ({status.ProviderStatus}): {errorText} — будет отправлен снова"),
            _ => new ExternalPollResult(ExternalPollState.Processing, status.ProviderStatus)
        };
    }

    /// <summary>
    /// Classification is delegated to the shared ExternalErrors rules.
    /// </summary>
    public ExternalErrorClass ClassifyError(RegulatoryError error) => ExternalErrors.Classify(error);
}
