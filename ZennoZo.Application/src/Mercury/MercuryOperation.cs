/*
 * Runs veterinary-document operations of four kinds against an external system through an adapter.
 * Build freezes the application XML and its metadata into an envelope, and Thaw turns the stored
 * step payload back into a request whose metadata drives every later call. SubmitAsync yields an
 * "app:" reference. If a send was never acknowledged, LookupAsync reads back documents and stock
 * entries and returns a "found:" reference, null, or an error. PollAsync resolves either kind of
 * reference into an outcome and passes completed or rejected outcomes to the result sink. Options
 * and the sink come from delegates, so each call reads the current values.
 */
using System.Text.Json;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Меркурий operations as an <see cref="IExternalOperationHandler{TInput}"/>: outgoing shipment отгрузка
/// (PrepareOutgoingConsignment), withdraw аннулирование (WithdrawVetDocument), incoming приёмка
/// (ProcessIncomingConsignment) and local inventory apply.
/// <list type="bullet">
///   <item>Build freezes the MercuryApplication XML and its metadata into an envelope.</item>
///   <item>An unacknowledged send is looked up by read-after-write: incoming by the document's
///     status, withdraw by the document's status, outgoing in the consignor's outbox since shortly
///     before the first send, narrowed by consignee, waybill number and source GUIDs, local
///     inventory by changed stock entries. Anything else stays uncertain.</item>
/// </list>
/// </summary>
public sealed class MercuryOperation :
    IExternalOperationHandler<MercuryOperationInput>
{
    public const string HandlerKey = "mercury";
    public const string Actor = "mercury";

    /// <summary>Reference prefixes: a submitted application id, or a result found by lookup.</summary>
    public const string AppPrefix = "app:";
    public const string FoundPrefix = "found:";

    private readonly IMercuryAdapter _adapter;
    private readonly IMercurySettingsStore _settings;
    private readonly Func<MercuryOptions> _options;
    private readonly Abstractions.IClock _clock;
    private readonly Func<IMercuryResultSink> _sink;

    /// <summary>
    /// Camel-case naming, so a property named LocalTransactionId is written as localTransactionId.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public MercuryOperation(
        IMercuryAdapter adapter,
        IMercurySettingsStore settings,
        Func<MercuryOptions> options,
        Abstractions.IClock clock,
        Func<IMercuryResultSink> sink)
    {
        _adapter = adapter;
        _settings = settings;
        _options = options;
        _clock = clock;
        _sink = sink;
    }

    public string Key => HandlerKey;
    public ExternalSystem System => ExternalSystem.Mercury;
    public string AuditActor => Actor;

    /// <summary>
    /// Any kind not listed, MercuryInventory included, falls to the inventory topic.
    /// </summary>
    public string AuditTopic(OperationExecution operation) => operation.Kind switch
    {
        OperationKind.MercuryIncomingVsd => "mercury.incoming",
        OperationKind.MercuryOutgoingVsd => "mercury.outgoing",
        OperationKind.MercuryWithdrawVsd => "mercury.withdraw",
        _ => "mercury.inventory",
    };

    /// <summary>
    /// Both checks must hold: the kind is one of the four handled here, and the first step bound to
    /// this system carries an envelope created under this handler's key.
    /// </summary>
    public bool Owns(OperationExecution operation) =>
        operation.Kind is OperationKind.MercuryIncomingVsd or OperationKind.MercuryOutgoingVsd
            or OperationKind.MercuryInventory or OperationKind.MercuryWithdrawVsd
        && FrozenEnvelope.IsOf(operation.Steps.FirstOrDefault(s => s.System == ExternalSystem.Mercury)?.Payload, Key);

    /// <summary>
    /// Sending needs both a provider in the current settings and a configured adapter; tracking
    /// uses the same condition.
    /// </summary>
    public bool CanSend => _settings.Current.HasProvider && _adapter.IsConfigured;
    public bool CanTrack => CanSend;

    public ExternalOperationTiming Timing
    {
        get
        {
            // The options delegate is read on every access, and each value is clamped. For
            // example, RetryBaseSeconds 0 gives a 1-second base, and UncertainLookupDelaySeconds
            // -5 gives zero.
            var o = _options();
            return new ExternalOperationTiming(
                UncertainLookupDelay: TimeSpan.FromSeconds(Math.Max(0, o.UncertainLookupDelaySeconds)),
                WaitingForSignatureRetry: TimeSpan.FromSeconds(60),
                RetryBase: TimeSpan.FromSeconds(Math.Max(1, o.RetryBaseSeconds)),
                RetryMax: TimeSpan.FromSeconds(Math.Max(1, o.RetryMaxSeconds)),
                PollBase: TimeSpan.FromSeconds(Math.Max(0, o.PollBaseSeconds)),
                PollMax: TimeSpan.FromSeconds(Math.Max(0, o.PollMaxSeconds)));
        }
    }

    public RegulatoryResult<BuiltOperation> Build(MercuryOperationInput input)
    {
        // Refuses other kinds before reading the data. It then compares the kind read from the XML
        // with the kind in the metadata, so a body and a label that disagree are never frozen.
        if (input.Kind is not (OperationKind.MercuryOutgoingVsd or OperationKind.MercuryIncomingVsd
            or OperationKind.MercuryWithdrawVsd or OperationKind.MercuryInventory))
            return new RegulatoryError(RegulatoryErrorKind.Refused, "MERCURY_KIND", $"{input.Kind} is not a Mercury operation.");
        if (VetIsApplicationXml.KindOf(input.Data) != input.Meta.Kind)
            return new RegulatoryError(RegulatoryErrorKind.Refused, "MERCURY_DATA", "The application data does not match its kind.");

        // The attachment is named after the metadata kind, for example
        // PrepareOutgoingConsignment.xml.
        var envelope = FrozenEnvelope.Create(
            Key, input.Data, $"{input.Meta.Kind}.xml", "application/xml; charset=utf-8", input.Meta, input.At);
        // The anonymous object is the audit record: application kind, local transaction id, the
        // frozen body's SHA-256 and the caller's details.
        return new BuiltOperation(input.OperationId, input.SubjectId, input.Kind, input.ParentId, input.Subject,
            envelope.Serialize(), new
            {
                application = input.Meta.Kind.ToString(),
                input.Meta.LocalTransactionId,
                bodySha256 = envelope.BodySha256,
                details = input.AuditDetails,
            });
    }

    public FrozenRequest Thaw(OperationExecution operation, ExternalStep step) =>
        FrozenEnvelope.Parse(step.Payload).ToRequest();

    /// <summary>
    /// Metadata is read with the envelope's serializer options, and the null-forgiving operator
    /// means a null result is not checked here.
    /// </summary>
    public static MercuryOperationMeta Meta(FrozenRequest request) =>
        JsonSerializer.Deserialize<MercuryOperationMeta>(request.Metadata, FrozenEnvelope.Json)!;

    /// <summary>
    /// No signature is ever requested, so SubmitAsync gets no signed content it relies on.
    /// </summary>
    public Task<RegulatoryResult<SignatureRequirement>> SignRequirementsAsync(
        OperationExecution operation, FrozenRequest request, PreparedContent prepared, CancellationToken ct) =>
        Task.FromResult<RegulatoryResult<SignatureRequirement>>(SignatureRequirement.NotRequired);

    public async Task<RegulatoryResult<ExternalSubmission>> SubmitAsync(
        OperationExecution operation, FrozenRequest request, SignedRequest? signed, CancellationToken ct)
    {
        var meta = Meta(request);
        // The frozen body is sent byte for byte, together with the kind and local transaction id
        // from the metadata.
        var submitted = await _adapter.SubmitApplicationAsync(
            new MercurySubmission(meta.Kind, meta.LocalTransactionId, request.Body), ct);
        if (!submitted.Succeeded) return submitted.Error!;
        // The application id is stored behind "app:" so PollAsync knows to ask for the application
        // result directly.
        return new ExternalSubmission(AppPrefix + submitted.Value!.ApplicationId, false);
    }

    public async Task<RegulatoryResult<string?>> LookupAsync(
        OperationExecution operation, FrozenRequest request, DateTimeOffset firstSentAt, CancellationToken ct)
    {
        var meta = Meta(request);
        // For a withdrawal, only the document's status is evidence. Withdrawn proves it.
        // Otherwise, within UncertainProofMinutes of the first send (never under one minute) an
        // Unavailable MERCURY_NOT_YET error defers the decision without a resend, and after that
        // the case is left inconclusive for a person.
        if (meta.Kind == MercuryApplicationKind.WithdrawVetDocument)
        {
            var found = await _adapter.GetVetDocumentAsync(meta.VetDocumentUuid!, meta.EnterpriseGuid!, ct);
            if (!found.Succeeded) return found.Error!;
            if (found.Value?.Status == MercuryVetDocumentStatus.Withdrawn)
                return FoundPrefix + "withdraw:" + meta.VetDocumentUuid;
            if (_clock.UtcNow - firstSentAt < TimeSpan.FromMinutes(Math.Max(1, _options().UncertainProofMinutes)))
                return new RegulatoryError(RegulatoryErrorKind.Unavailable, "MERCURY_NOT_YET",
                    "Заявка на аннулирование могла ещё не обработаться в Меркурии — проверим позже, повторно не отправляем.") { System = Key };
            return ExternalErrors.Inconclusive(
                "Меркурий не подтверждает аннулирование: эВСД всё ещё действует. " +
                "Проверьте в Меркурии; повторная отправка — только решением человека.", Key);
        }

        if (meta.Kind == MercuryApplicationKind.ProcessIncomingConsignment)
        {
            // An incoming consignment counts as processed only when its document is Utilized. Any
            // other status, or a missing document, returns null rather than an error.
            var vsd = await _adapter.GetVetDocumentAsync(meta.VetDocumentUuid!, meta.EnterpriseGuid!, ct);
            if (!vsd.Succeeded) return vsd.Error!;
            return vsd.Value?.Status == MercuryVetDocumentStatus.Utilized
                ? FoundPrefix + "vsd:" + meta.VetDocumentUuid
                : null;
        }

        if (meta.Kind == MercuryApplicationKind.PrepareOutgoingConsignment)
        {
            // Our outgoing eVSD in the consignor's outbox, narrowed by consignee, waybill number
            // and source stock entries.
            var listed = await _adapter.ListOutgoingVetDocumentsAsync(meta.EnterpriseGuid!, firstSentAt.AddMinutes(-5), ct);
            if (!listed.Succeeded) return listed.Error!;
            // A document matches when its consignee GUID equals ours (ignoring case), its waybill
            // equals ours if we have one, and its source entry GUID (if it has one) is among our
            // sources. At least one of waybill or source GUID must anchor the match. So with no
            // waybill, a document without a source GUID is rejected.
            var found = listed.Value.Where(v =>
                    string.Equals(v.Consignee.EnterpriseGuid, meta.ConsigneeEnterpriseGuid, StringComparison.OrdinalIgnoreCase)
                    && (meta.WaybillNumber is not { Length: > 0 } waybill || v.WaybillNumber == waybill)
                    && (v.SourceStockEntryGuid is not { } sg || meta.SourceList.Any(s => s.Guid == sg))
                    && (meta.WaybillNumber is { Length: > 0 } || v.SourceStockEntryGuid is not null))
                .ToList();
            if (found.Count > 0)
                return FoundPrefix + "out:" + string.Join(',', found.Select(v => v.Uuid));
            return await SourcesUnchangedAsync(meta, firstSentAt, ct);
        }

        // Local inventory apply: a changed source stock entry proves the application.
        var changed = await AnySourceChangedAsync(meta, ct);
        if (!changed.Succeeded) return changed.Error!;
        if (changed.Value) return FoundPrefix + "inventory";
        // SourcesUnchangedAsync reads the stock entries a second time. Here that read decides
        // between deferring and holding.
        return await SourcesUnchangedAsync(meta, firstSentAt, ct);
    }

    /// <summary>No document found: either the stock entries moved (undecidable, left to a person)
    /// or nothing moved (wait, then hold).</summary>
    private async Task<RegulatoryResult<string?>> SourcesUnchangedAsync(
        MercuryOperationMeta meta, DateTimeOffset firstSentAt, CancellationToken ct)
    {
        // A change found here means something happened but could not be tied to our document, so
        // it is handed to a person rather than claimed as success.
        var changed = await AnySourceChangedAsync(meta, ct);
        if (!changed.Succeeded) return changed.Error!;
        if (changed.Value)
            return ExternalErrors.Inconclusive(
                "Записи складского журнала изменились, но эВСД к нашему получателю не найден — " +
                "проверьте в Меркурии и решите вручную.", Key);
        // Same window as for withdrawals: before UncertainProofMinutes (at least one) have passed
        // since the first send, the answer is "not yet"; after that the operation is held as
        // inconclusive.
        if (_clock.UtcNow - firstSentAt < TimeSpan.FromMinutes(Math.Max(1, _options().UncertainProofMinutes)))
            return new RegulatoryError(RegulatoryErrorKind.Unavailable, "MERCURY_NOT_YET",
                "Заявка могла ещё не обработаться в Меркурии — проверим позже, повторно не отправляем.") { System = Key };
        return ExternalErrors.Inconclusive(
            "Меркурий не подтверждает и не опровергает заявку: записи журнала не изменились. " +
            "Проверьте в Меркурии; повторная отправка — только решением человека (те же байты).", Key);
    }

    /// <summary>
    /// A source counts as changed when its current entry is gone, or when the entry's UUID
    /// (compared ignoring case) differs from the one recorded at build time. The first fetch
    /// failure aborts with that error, and an empty source list yields false.
    /// </summary>
    private async Task<RegulatoryResult<bool>> AnySourceChangedAsync(MercuryOperationMeta meta, CancellationToken ct)
    {
        foreach (var source in meta.SourceList)
        {
            var current = await _adapter.GetStockEntryAsync(source.Guid, meta.EnterpriseGuid!, ct);
            if (!current.Succeeded) return current.Error!;
            if (current.Value is null || !string.Equals(current.Value.StockEntryUuid, source.Uuid, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public async Task<RegulatoryResult<ExternalPollResult>> PollAsync(
        OperationExecution operation, FrozenRequest request, string externalReference, CancellationToken ct)
    {
        var meta = Meta(request);
        MercuryApplicationOutcome outcome;
        // Only "app:" references have an application id to poll. "found:" references get an
        // outcome rebuilt from what is currently visible.
        if (externalReference.StartsWith(AppPrefix, StringComparison.Ordinal))
        {
            var result = await _adapter.ReceiveApplicationResultAsync(externalReference[AppPrefix.Length..], ct);
            if (!result.Succeeded) return result.Error!;
            outcome = result.Value!;
        }
        else
        {
            var observed = await ObserveAsync(meta, externalReference, ct);
            if (!observed.Succeeded) return observed.Error!;
            outcome = observed.Value!;
        }

        switch (outcome.Status)
        {
            case MercuryApplicationStatus.Completed:
                // The sink factory is called for each apply, and results are applied before the
                // success is reported.
                await _sink().ApplyAsync(operation, meta, outcome, ct);
                return new ExternalPollResult(ExternalPollState.Succeeded, "COMPLETED");
            case MercuryApplicationStatus.Rejected:
                // Each error becomes "code: message", and the joined list is also used in the
                // rejection text after the sink has recorded the outcome.
                var errors = outcome.Errors.Select(e => e.Code + ": " + e.Message).ToList();
                await _sink().ApplyAsync(operation, meta, outcome, ct);
                return new ExternalPollResult(ExternalPollState.Rejected, "REJECTED", errors,
                    "Меркурий отклонил заявку: " + string.Join("; ", errors));
            default:
                // Every other status keeps the operation processing; Accepted is reported
                // separately from the rest.
                return new ExternalPollResult(ExternalPollState.Processing,
                    outcome.Status == MercuryApplicationStatus.Accepted ? "ACCEPTED" : "IN_PROCESS");
        }
    }

    /// <summary>The application's result, synthesised from read-after-write of the documents and
    /// stock entries it touched.</summary>
    private async Task<RegulatoryResult<MercuryApplicationOutcome>> ObserveAsync(
        MercuryOperationMeta meta, string reference, CancellationToken ct)
    {
        // Lookups that return nothing are skipped, so the lists hold only entries and documents
        // that currently exist.
        var entries = new List<MercuryStockEntry>();
        var documents = new List<MercuryVetDocument>();

        if (meta.Kind == MercuryApplicationKind.WithdrawVetDocument)
        {
            var vsd = await _adapter.GetVetDocumentAsync(meta.VetDocumentUuid!, meta.EnterpriseGuid!, ct);
            if (!vsd.Succeeded) return vsd.Error!;
            if (vsd.Value is not null) documents.Add(vsd.Value);
            foreach (var source in meta.SourceList)
            {
                var entry = await _adapter.GetStockEntryAsync(source.Guid, meta.EnterpriseGuid!, ct);
                if (!entry.Succeeded) return entry.Error!;
                if (entry.Value is not null) entries.Add(entry.Value);
            }
        }
        else if (meta.Kind == MercuryApplicationKind.ProcessIncomingConsignment)
        {
            var vsd = await _adapter.GetVetDocumentAsync(meta.VetDocumentUuid!, meta.EnterpriseGuid!, ct);
            if (!vsd.Succeeded) return vsd.Error!;
            if (vsd.Value is not null) documents.Add(vsd.Value);
            var stock = await _adapter.ListStockEntriesAsync(meta.EnterpriseGuid!, ct);
            if (!stock.Succeeded) return stock.Error!;
            // For an incoming consignment, the stock entries of interest are all entries at the
            // enterprise whose source document is ours, compared ignoring case.
            entries.AddRange(stock.Value.Where(e =>
                string.Equals(e.SourceVetDocumentUuid, meta.VetDocumentUuid, StringComparison.OrdinalIgnoreCase)));
        }
        else
        {
            foreach (var source in meta.SourceList)
            {
                var entry = await _adapter.GetStockEntryAsync(source.Guid, meta.EnterpriseGuid!, ct);
                if (!entry.Succeeded) return entry.Error!;
                if (entry.Value is not null) entries.Add(entry.Value);
            }
            // The slice skips the ten characters of "found:out:", so "found:out:u1,u2" gives u1
            // and u2. RemoveEmptyEntries drops the empty item a trailing comma would leave.
            if (reference.StartsWith("found:out:", StringComparison.Ordinal))
                foreach (var uuid in reference[("found:".Length + "out:".Length)..].Split(
                    ',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var vsd = await _adapter.GetVetDocumentAsync(uuid, meta.EnterpriseGuid!, ct);
                    if (!vsd.Succeeded) return vsd.Error!;
                    if (vsd.Value is not null) documents.Add(vsd.Value);
                }
        }

        // The outcome is always Completed with no errors, so a "found:" reference that is observed
        // without a read failure ends in success in PollAsync.
        return new MercuryApplicationOutcome(reference, MercuryApplicationStatus.Completed, entries, documents, Array.Empty<MercuryApplicationError>());
    }

    public ExternalErrorClass ClassifyError(RegulatoryError error) => ExternalErrors.Classify(error);
}
