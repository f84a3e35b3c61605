/*
 * Adapts the application's electronic document exchange interface to the operator's HTTP API. Each
 * public operation builds a path and an optional JSON or multipart body, passes it through
 * SendAsync, and turns the JSON reply into domain records or RegulatoryError values. SendAsync
 * checks configuration, gets a bearer token from AccessTokenAsync, applies the timeout, audits
 * every outcome and maps failures through Classify. In certificate mode the token comes from
 * signing a server challenge with the local signer. The access and refresh pair is cached in
 * _tokens behind a one-slot semaphore, and a 401 clears that cache and repeats the call once.
 * Outgoing titles either create a multipart docflow with a detached signature or attach a
 * signature to an existing docflow.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Edo;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Edo;

namespace ZennoZo.Adapters.Edo.Astral;

/// <summary>
/// Адаптер оператора ЭДО «Астрал-Экстерн» — API v3 / v2 (документация
/// https://astral.ru/api/edo_c/edo_external_openapi.yaml).
///
/// Модель «оператор рисует — клиент подписывает»:
/// <para>
/// • исходящий УПД/УКД уходит <b>сырым XML + detached-подписью</b> (<c>POST /api/v2/docflows</c>,
/// multipart: <c>DocumentFile</c> + <c>SignDocumentFile</c>); подпись к уже созданному
/// документообороту прикрепляется отдельно (<c>AttachActionSign</c>);</para>
/// <para>
/// • <b>титул покупателя</b> — встроенный конструктор Астрала по нашему ответу об акцепте
/// (<c>PATCH /api/v3/docflows</c>); мы подписываем его файл;</para>
/// <para>
/// • облачная подпись Астрала не подключена — подпись только локальным КЭП.</para>
/// <para>Авторизация — HTTP Bearer: либо API-токен абонента, либо токен с CMS-подписью
/// challenge'а сертификата (<c>/api/v2/auth/byCertificate</c>).</para>
/// <para>Единственное состояние адаптера — кэш токена доступа.</para>
/// </summary>
public sealed class AstralEdoAdapter(
    Func<AstralEdoOptions> options,
    Func<EdoSettings> settings,
    HttpClient http,
    Func<ISignatureProvider?> signer,
    IAuditLog audit,
    IClock clock) : IEdoOperatorAdapter
{
    public const string ProviderName = "astral";
    public const string HttpClientName = "edo-astral";
    /// <summary>
    /// Every audit event written by AuditAsync carries these actor and action values, including the
    /// calls made during login.
    /// </summary>
    public const string AuditActor = "astral-edo";
    public const string AuditAction = "edo.astral.call";

    /// <summary>Содержимое запроса с флагом «запрос уже ушёл» — для решения ретрая.</summary>
    private sealed class SendTrackingContent : HttpContent
    {
        /// <summary>
        /// The wrapped body. Serialization copies from it, and it is disposed together with this
        /// wrapper.
        /// </summary>
        private readonly HttpContent _inner;
        /// <summary>
        /// Becomes true once the HTTP stack starts writing the body. SendAsync reads it after a
        /// transport failure to decide whether the request may have reached the server.
        /// </summary>
        public bool Started { get; private set; }

        /// <summary>
        /// Copies the inner headers so that the content type and disposition survive the wrapping.
        /// For multipart bodies this includes the boundary parameter.
        /// </summary>
        public SendTrackingContent(HttpContent inner)
        {
            _inner = inner;
            foreach (var h in inner.Headers) Headers.TryAddWithoutValidation(h.Key, h.Value);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // The flag is set before the copy begins, so a failure partway through the upload
            // still counts as started.
            Started = true;
            await _inner.CopyToAsync(stream);
        }

        protected override async Task SerializeToStreamAsync(
            Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            Started = true;
            await _inner.CopyToAsync(stream, cancellationToken);
        }

        /// <summary>
        /// Forwards the inner Content-Length when it is known. Otherwise it returns false and
        /// leaves the length unknown to the transport.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            if (_inner.Headers.ContentLength is { } n) { length = n; return true; }
            length = 0; return false;
        }

        protected override void Dispose(bool disposing)
        {
            // The request owns the wrapper and disposes it, so the wrapper has to pass that on to
            // the real body.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Lets only one caller at a time check, refresh or obtain the certificate token, so concurrent
    /// calls do not each start their own challenge.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1);

    /// <summary>
    /// Null until the first certificate login succeeds. It is cleared after a 401 or a failed
    /// refresh, which forces a fresh login on the next call.
    /// </summary>
    private (string Access, string Refresh, DateTimeOffset ValidUntil)? _tokens;

    public string System => "edo";
    public string Provider => ProviderName;

    /// <summary>
    /// Stricter than the guard at the top of SendAsync, because certificate mode here also needs
    /// the normalized thumbprint to be exactly 40 characters.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            var o = options();
            return o.ResolveBaseUri(settings().Environment) is not null
                && Guid.TryParse(o.AbonentId, out _)
                && (o.CertificateAuth
                    ? settings().NormalizedThumbprint is { Length: 40 }
                    : !string.IsNullOrWhiteSpace(o.ApiToken));
        }
    }

    /// <summary>
    /// Reported unchanged by both TestConnectionAsync and GetCapabilitiesAsync.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; } =
    [
        "organization", "counterparty-search", "incoming-documents", "buyer-title",
        "seller-title", "status", "reject", "cancel", "correct", "operator-drafts-buyer-title"
    ];

    /// <summary>
    /// Every adapter error is tagged with the system "edo". mayHaveBeenApplied tells the caller
    /// that the server may already have acted, so repeating the call could create a duplicate.
    /// </summary>
    private static RegulatoryError Error(RegulatoryErrorKind kind, string code, string message,
        string? providerMessage = null, bool mayHaveBeenApplied = false)
        => new(kind, code, message, providerMessage) { System = "edo", MayHaveBeenApplied = mayHaveBeenApplied };

    /// <summary>
    /// Uses the subscriber lookup as a probe. On success the details hold the organization name and
    /// INN; on failure they are empty and the error is passed through.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
    {
        var org = await GetOrganizationAsync(ct);
        return new ConnectionTestResult("edo", Provider, org.Succeeded, clock.UtcNow, Capabilities,
            org.Succeeded
                ? new Dictionary<string, string> { ["organization"] = org.Value!.Name, ["inn"] = org.Value.Inn }
                : new Dictionary<string, string>(),
            org.Error);
    }

    /// <summary>
    /// Makes no network call and only reflects the configuration check. An unconfigured adapter
    /// yields the NotConfigured error.
    /// </summary>
    public Task<RegulatoryResult<EdoOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default)
        => Task.FromResult(IsConfigured
            ? RegulatoryResult<EdoOperatorCapabilities>.Ok(
                new EdoOperatorCapabilities(Provider, Capabilities, "5.03",
                    "Титул покупателя формирует Астрал (PATCH /api/v3/docflows), мы подписываем его файл. " +
                    "Облачная подпись — не подключена."))
            : NotConfigured());

    /// <summary>
    /// One idempotent GET. The name falls back from fullName to shortName to an empty string, and
    /// the INN falls back to an empty string.
    /// </summary>
    public async Task<RegulatoryResult<EdoOrganization>> GetOrganizationAsync(CancellationToken ct = default)
    {
        var r = await SendAsync("abonent", HttpMethod.Get, $"api/v1/abonents/{options().AbonentId}", null, true, ct);
        if (!r.Succeeded) return r.Error!;
        var j = Json(r.Value!.Text);
        return RegulatoryResult<EdoOrganization>.Ok(new EdoOrganization(
            Str(j, "fullName") ?? Str(j, "shortName") ?? "",
            Str(j, "inn") ?? "",
            Str(j, "kpp"), Str(j, "globalId"), Str(j, "status")));
    }

    /// <summary>
    /// Works in two steps. The global-id lookup by INN, with an optional KPP, decides whether a
    /// counterparty exists at all. The contacts search then adds the name, KPP, operator and
    /// connection flag when a matching contact is found.
    /// </summary>
    public async Task<RegulatoryResult<EdoCounterparty?>> FindCounterpartyAsync(string inn, string? kpp = null,
        CancellationToken ct = default)
    {
        var r = await SendAsync("counterparty.globalIds", HttpMethod.Get,
            $"api/v1/counterparties/globalIds?inn={Uri.EscapeDataString(inn)}" +
            (string.IsNullOrWhiteSpace(kpp) ? "" : $"&kpp={Uri.EscapeDataString(kpp)}"), null, true, ct);
        if (!r.Succeeded) return r.Error!;
        var list = Json(r.Value!.Text)?["data"] as JsonArray;
        // Takes the first element of the data array as text. An empty or missing array gives null,
        // and the method then returns Ok(null).
        var first = list?.FirstOrDefault()?.ToString();
        if (string.IsNullOrWhiteSpace(first)) return RegulatoryResult<EdoCounterparty?>.Ok(null);

        // Оператор и реквизиты — по контактам абонента.
        var connected = await SendAsync("counterparty.contacts", HttpMethod.Get,
            $"api/v1/counterparties/contacts?filter={Uri.EscapeDataString(inn)}&count=15", null, true, ct);
        // A failed contacts call is not reported. The contact is simply null, and the result is
        // built from the INN alone. For example, INN 1234567890 with no contact gives the name
        // "ИНН 1234567890", the first global id, and false for the contact flag.
        var contact = connected.Succeeded
            ? (Json(connected.Value!.Text)?["data"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(c => Str(c["counterparty"], "inn") == inn)
            : null;
        // Only contacts whose nested counterparty INN equals the requested INN exactly are used.
        // The search filter alone can return other matches among its 15 results.
        var counterparty = contact?["counterparty"];
        return RegulatoryResult<EdoCounterparty?>.Ok(new EdoCounterparty(
            Str(counterparty, "organizationName") ?? $"ИНН {inn}",
            inn,
            Str(counterparty, "kpp") ?? kpp,
            Str(counterparty, "globalId") ?? first,
            contact is not null,
            Str(contact?["operator"], "name")));
    }

    /// <summary>
    /// Reads at most 20 pages. The page size is clamped to 1..1000; with PageSize 100 the offsets
    /// run 0, 100 … 1900, so at most 2000 documents. A page shorter than the page size ends the
    /// loop early. Any failed page discards everything collected so far and returns that error.
    /// </summary>
    public async Task<RegulatoryResult<IReadOnlyList<EdoDocumentSummary>>> GetIncomingDocumentsAsync(
        DateTimeOffset since, CancellationToken ct = default)
    {
        var o = options();
        var page = Math.Clamp(o.PageSize, 1, 1000);
        var result = new List<EdoDocumentSummary>();
        for (var p = 0; p < 20; p++)
        {
            var r = await SendAsync("docflows.incoming", HttpMethod.Get,
                $"api/v2/docflows/incoming?From={Uri.EscapeDataString(since.ToString("O", CultureInfo.InvariantCulture))}" +
                $"&offset={p * page}&count={page}", null, true, ct);
            if (!r.Succeeded) return r.Error!;
            var list = (Json(r.Value!.Text)?["data"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            foreach (var d in list)
            {
                // The raw status is kept next to the mapped value, because statuses that Map does
                // not know become Unknown.
                var status = Str(d, "status");
                // A missing or unparsable creationDate is replaced with the current clock time,
                // and the document type falls back from primaryDocumentType to type.
                result.Add(new EdoDocumentSummary(
                    Str(d, "id") ?? "",
                    Str(d, "primaryDocumentId"),
                    Str(d, "primaryDocumentType") ?? Str(d, "type") ?? "",
                    Str(d, "primaryDocumentFunction"),
                    Str(d, "name") ?? "",
                    Str(d["counterparty"], "inn"),
                    Str(d["counterparty"], "name"),
                    Date(d, "creationDate") ?? clock.UtcNow,
                    Map(status), status));
            }
            // A full page means more may follow. A short page, including an empty one, is the
            // last.
            if (list.Count < page) break;
        }
        return RegulatoryResult<IReadOnlyList<EdoDocumentSummary>>.Ok(result);
    }

    /// <summary>
    /// Makes up to three calls: docflow metadata, the primary document file, and an optional
    /// signature file. Only the first two can fail the method.
    /// </summary>
    public async Task<RegulatoryResult<EdoDocumentContent>> GetDocumentAsync(string docflowId, CancellationToken ct = default)
    {
        var r = await SendAsync("docflow", HttpMethod.Get, $"api/v1/docflows/{Uri.EscapeDataString(docflowId)}", null, true, ct);
        if (!r.Succeeded) return r.Error!;
        var j = Json(r.Value!.Text);
        var documentId = Str(j, "primaryDocumentId");
        // Without a primary document id there is nothing to download, so the method refuses
        // instead of making the second call.
        if (string.IsNullOrWhiteSpace(documentId))
            return Error(RegulatoryErrorKind.Refused, "ASTRAL_NO_DOCUMENT",
                "Астрал не вернул первичный документ документооборота.");

        var file = await SendAsync("document.download", HttpMethod.Get,
            $"api/v1/docflows/documents/{Uri.EscapeDataString(documentId)}", null, true, ct);
        if (!file.Succeeded) return file.Error!;

        byte[]? signature = null;
        var signatureId = Str(j, "primaryDocumentSignatureId");
        // A failed signature download leaves the signature null and does not fail the method.
        if (!string.IsNullOrEmpty(signatureId))
        {
            var s = await SendAsync("signature.download", HttpMethod.Get,
                $"api/v1/docflows/documents/{Uri.EscapeDataString(signatureId)}", null, true, ct);
            if (s.Succeeded) signature = s.Value!.Bytes;
        }

        var status = Str(j, "status");
        // When the response carries no Content-Disposition file name, the name becomes the
        // document id plus ".xml".
        return RegulatoryResult<EdoDocumentContent>.Ok(new EdoDocumentContent(
            docflowId, documentId, file.Value!.FileName ?? $"{documentId}.xml",
            file.Value.Bytes, signature, Map(status), status));
    }

    /// <summary>
    /// Calls no operator. The caller's XML is returned unchanged as the prepared title, and its
    /// file name fills both name fields.
    /// </summary>
    public Task<RegulatoryResult<EdoPreparedTitle>> CreateSellerTitleAsync(EdoSellerTitleRequest request,
        CancellationToken ct = default)
        => Task.FromResult(IsConfigured
            ? RegulatoryResult<EdoPreparedTitle>.Ok(
                new EdoPreparedTitle(request.FileName, request.FileName, request.Xml))
            : NotConfigured());

    /// <summary>
    /// The operator builds the buyer title from this JSON answer and returns the file. The caller
    /// then signs those returned bytes and sends them through SendTitleAsync.
    /// </summary>
    public async Task<RegulatoryResult<EdoPreparedTitle>> CreateBuyerTitleAsync(EdoBuyerTitleRequest request,
        CancellationToken ct = default)
    {
        var acceptance = request.Acceptance;
        // resultCode is the numeric value of the acceptance enum. documentOnDisagreements stays
        // null when the result is Accepted or no discrepancy document is given.
        var body = new JsonObject
        {
            ["action"] = "Sign",
            ["answerTitleInfo"] = new JsonObject
            {
                ["resultCode"] = (int)acceptance.Result,
                // Дату принятия покупатель сам указывает московским временем.
                ["acceptanceDate"] = new DateTimeOffset(acceptance.AcceptedOn.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(3))
                    .ToString("O", CultureInfo.InvariantCulture),
                ["contentOperation"] = acceptance.Operation,
                ["documentOnDisagreements"] = acceptance.Result == UpdAcceptanceResult.Accepted || acceptance.DiscrepancyDocument is null
                    ? null
                    : new JsonObject
                    {
                        ["name"] = acceptance.DiscrepancyDocument.Name,
                        ["number"] = acceptance.DiscrepancyDocument.Number,
                        ["date"] = new DateTimeOffset(acceptance.DiscrepancyDocument.Date.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(3))
                            .ToString("O", CultureInfo.InvariantCulture)
                    },
                ["disagreementAdditionalInfoList"] = new JsonArray(acceptance.Discrepancies.Select((x, i) => (JsonNode)new JsonObject
                {
                    // Ids are 1-based and follow list order: the first discrepancy is
                    // "Расхождение1". Each note is cut to its first 2000 characters; no note gives "".
                    ["id"] = $"Расхождение{i + 1}",
                    ["value"] = x.Note is { Length: > 2000 } note ? note[..2000] : x.Note ?? ""
                }).ToArray())
            },
            ["signers"] = new JsonArray(
            [
                new JsonObject
                {
                    // Exactly one signer is declared. The signature type and authority fields are
                    // fixed strings, whoever the signer is.
                    ["surname"] = request.Signer.Surname,
                    ["name"] = request.Signer.Name,
                    ["patronymic"] = request.Signer.Patronymic,
                    ["position"] = request.Signer.Position,
                    ["signatureType"] = "QualifiedElectronicSignature",
                    ["confirmationAuthorityType"] = "ElectronicSignatureData"
                }
            ])
        };
        // Sent as idempotent, so it carries an idempotency key, and a 409 or 5xx reply is not
        // marked as possibly applied.
        var r = await SendAsync("docflow.answer-title", HttpMethod.Patch,
            $"api/v3/docflows/{Uri.EscapeDataString(request.DocflowId)}",
            () => new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), true, ct);
        if (!r.Succeeded) return r.Error!;
        // A successful reply with no body has no title to sign, so it is treated as unavailable,
        // not refused.
        if (r.Value!.Bytes.Length == 0)
            return Error(RegulatoryErrorKind.Unavailable, "ASTRAL_EMPTY_TITLE",
                "Астрал не вернул файл титула покупателя.");

        // The Content-Disposition name wins over the requested one, and the short name drops the
        // extension, so "title.xml" gives "title".
        var fileName = r.Value.FileName ?? request.FileName;
        return RegulatoryResult<EdoPreparedTitle>.Ok(
            new EdoPreparedTitle(Path.GetFileNameWithoutExtension(fileName), fileName, r.Value.Bytes));
    }

    /// <summary>
    /// Always refuses. Titles must be signed with the local certificate before they reach
    /// SendTitleAsync.
    /// </summary>
    public Task<RegulatoryResult<byte[]>> SignTitleAsync(EdoPreparedTitle title, CancellationToken ct = default)
        => Task.FromResult<RegulatoryResult<byte[]>>(Error(RegulatoryErrorKind.Refused,
            "ASTRAL_OPERATOR_SIGNATURE_UNSUPPORTED",
            "Подпись на стороне Астрал не подключена: выберите подпись КЭП на этом компьютере («Настройка → ЭДО»)."));

    /// <summary>
    /// With a DocflowId, the signature is attached to the existing docflow, and the path uses
    /// request.Reference rather than DocflowId. Without one, a new docflow is created.
    /// </summary>
    public async Task<RegulatoryResult<EdoSendReceipt>> SendTitleAsync(EdoSendTitleRequest request,
        CancellationToken ct = default)
    {
        if (request.DocflowId is not null)
        {
            // The boundary is fixed outside the factory. If the call is repeated after a 401, the
            // rebuilt body then uses the same boundary.
            var boundary = Boundary();
            // Not idempotent. Any failure after the upload has started is flagged as possibly
            // applied.
            var r = await SendAsync("docflow.attach-sign", HttpMethod.Post,
                $"api/v2/docflows/AttachActionSign/{Uri.EscapeDataString(request.Reference)}",
                () => new MultipartFormDataContent(boundary) { File(request.Signature, "documentSign", request.FileName + ".sig", "application/octet-stream") },
                false, ct);
            // The receipt assumes the Answering status and does not read the reply.
            return r.Succeeded
                ? RegulatoryResult<EdoSendReceipt>.Ok(new EdoSendReceipt(request.DocflowId, request.Reference, EdoDocflowStatus.Answering))
                : r.Error!;
        }
        return await CreateDocflowAsync("docflow.create", request, ct);
    }

    /// <summary>
    /// Shared by SendTitleAsync and CorrectAsync. The XML and its detached signature go as two
    /// parts of one multipart request.
    /// </summary>
    private async Task<RegulatoryResult<EdoSendReceipt>> CreateDocflowAsync(
        string operation, EdoSendTitleRequest request, CancellationToken ct)
    {
        // Успех — массив результатов; берётся первый документооборот.
        var boundary = Boundary();
        // The body is passed as a factory because the first request disposes its content, and the
        // one retry after a 401 needs a fresh body.
        var r = await SendAsync(operation, HttpMethod.Post, "api/v2/docflows",
            () => new MultipartFormDataContent(boundary)
            {
                File(request.Content, "DocumentFile", request.FileName, "application/xml"),
                File(request.Signature, "SignDocumentFile", request.FileName + ".sig", "application/octet-stream")
            }, false, ct);
        if (!r.Succeeded) return r.Error!;
        // Parsed through Json, so a non-JSON 2xx body yields no docflow id and is reported
        // below as possibly applied.
        var docflow = (Json(r.Value!.Text) as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        var docflowId = Str(docflow, "docflowId");
        if (string.IsNullOrWhiteSpace(docflowId))
            // 201 без id/ошибки — НЕИЗВЕСТНО, применилось ли действие: не предлагаем
            // повторять (риск дубля), требуем сверку на сервере.
            return Error(RegulatoryErrorKind.Unavailable, "ASTRAL_NO_DOCFLOW_ID",
                "Астрал принял документ, но не вернул идентификатор документооборота.",
                Str(docflow, "description") ?? Short(r.Value.Text), mayHaveBeenApplied: true);
        // A docflow that has an id but was not sent is a definite refusal. It is not marked as
        // possibly applied.
        if (Str(docflow, "sendStatus") == "IsNotSent")
            return Error(RegulatoryErrorKind.Refused, "ASTRAL_NOT_SENT",
                "Астрал не отправил документ.", Str(docflow, "description"));
        // Без docflowStatus документооборот считается созданным.
        var status = Str(docflow, "docflowStatus");
        // The draft id is returned as the reference.
        return RegulatoryResult<EdoSendReceipt>.Ok(
            new EdoSendReceipt(docflowId, Str(docflow, "draftId"), status is null ? EdoDocflowStatus.Sent : Map(status)));
    }

    /// <summary>
    /// replySigned is true when the reply holds an answer object, or when the raw status shows the
    /// other side has acted. For example, "Rejected" with no answer maps to Rejected with
    /// replySigned true.
    /// </summary>
    public async Task<RegulatoryResult<EdoStatus>> GetStatusAsync(string docflowId, CancellationToken ct = default)
    {
        var r = await SendAsync("docflow.status", HttpMethod.Get,
            $"api/v1/docflows/{Uri.EscapeDataString(docflowId)}", null, true, ct);
        if (!r.Succeeded) return r.Error!;
        var j = Json(r.Value!.Text);
        var raw = Str(j, "status");
        var status = Map(raw);
        var answer = j?["answer"] as JsonObject;
        // This list is separate from Map. "CreatingClarification" maps to Rejected but is not in
        // this list, so it does not set the flag.
        var replySigned = answer is not null || raw is "CreatingAnswerTitle" or "Signed" or "Completed"
                                              or "Rejected" or "CreatingRejection";
        return RegulatoryResult<EdoStatus>.Ok(new EdoStatus(
            docflowId, status, raw,
            Str(answer, "clarificationRequestMessage") ?? Str(j, "sendingError"),
            replySigned));
    }

    /// <summary>
    /// Checks only the first 50 search hits. A match needs a case-insensitive number in the name,
    /// the recipient INN when one is given, and a creation date not before Since when the date can
    /// be parsed.
    /// </summary>
    public async Task<RegulatoryResult<EdoSendReceipt>> FindOutgoingAsync(EdoOutgoingLookup lookup,
        CancellationToken ct = default)
    {
        // Страховка идемпотентного повтора: исходящее по номеру документа и окну.
        var r = await SendAsync("docflows.outgoing", HttpMethod.Get,
            $"api/v2/docflows/outgoing?From={Uri.EscapeDataString(lookup.Since.ToString("O", CultureInfo.InvariantCulture))}" +
            $"&Search={Uri.EscapeDataString(lookup.DocumentNumber)}&offset=0&count=50", null, true, ct);
        if (!r.Succeeded) return r.Error!;
        var doc = (Json(r.Value!.Text)?["data"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(d => (Str(d, "name") ?? "").Contains(lookup.DocumentNumber, StringComparison.OrdinalIgnoreCase)
                && (lookup.RecipientInn is null || Str(d["counterparty"], "inn") == lookup.RecipientInn)
                && (Date(d, "creationDate") is not { } created || created >= lookup.Since));
        // Returns Ok(null) when nothing matches, so the caller can tell "not found" apart from a
        // failed lookup.
        return RegulatoryResult<EdoSendReceipt>.Ok(doc is null
            ? null
            : new EdoSendReceipt(Str(doc, "id")!, Str(doc, "primaryDocumentId"), Map(Str(doc, "status"))));
    }

    /// <summary>
    /// PUT to actions/rejection with the reason as the message. The result reports Rejected without
    /// reading the reply.
    /// </summary>
    public Task<RegulatoryResult<EdoStatus>> RejectAsync(string docflowId, string reason, CancellationToken ct = default)
        => ActionAsync("docflow.reject", docflowId, "actions/rejection", reason, EdoDocflowStatus.Rejected, ct);

    /// <summary>
    /// Sends the correction as a brand-new docflow through the multipart create path. DocflowId is
    /// cleared so that no signature is attached to an existing one.
    /// </summary>
    public Task<RegulatoryResult<EdoSendReceipt>> CorrectAsync(string docflowId, EdoSendTitleRequest correction,
        CancellationToken ct = default)
        => CreateDocflowAsync("docflow.correct", correction with { DocflowId = null }, ct);

    /// <summary>
    /// Records only a cancellation request. The status reported is CancellationRequested, not
    /// Cancelled.
    /// </summary>
    public Task<RegulatoryResult<EdoStatus>> CancelAsync(string docflowId, string reason, CancellationToken ct = default)
        => ActionAsync("docflow.cancel", docflowId, "actions/cancellation/request", reason,
            EdoDocflowStatus.CancellationRequested, ct);

    /// <summary>
    /// Actions are not idempotent. On success the returned status is built from the expected state:
    /// the enum name as raw text, the message echoed back, and replySigned true.
    /// </summary>
    private async Task<RegulatoryResult<EdoStatus>> ActionAsync(string operation, string docflowId,
        string action, string message, EdoDocflowStatus after, CancellationToken ct)
    {
        var body = new JsonObject { ["message"] = message }.ToJsonString();
        var r = await SendAsync(operation, HttpMethod.Put,
            $"api/v1/docflows/{Uri.EscapeDataString(docflowId)}/{action}",
            () => new StringContent(body, Encoding.UTF8, "application/json"), false, ct);
        return r.Succeeded
            ? RegulatoryResult<EdoStatus>.Ok(new EdoStatus(docflowId, after, after.ToString(), message, true))
            : r.Error!;
    }

    /// <summary>
    /// Null and any unlisted status map to Unknown. For example, "WaitingResponseSignature" maps to
    /// AwaitingAnswer and "FailedToSend" maps to Failed.
    /// </summary>
    internal static EdoDocflowStatus Map(string? status) => status switch
    {
        "Created" or "AwaitingOperatorConfirmation" or "WaitingReceiptConfirmation" => EdoDocflowStatus.Sent,
        "AwaitingRecipientResponse" or "ResponseSignatureRequired" or "WaitingResponseSignature"
            or "NeedToSignReceiptConfirmation" => EdoDocflowStatus.AwaitingAnswer,
        "CreatingAnswerTitle" or "CreatingReceiptConfirmation" => EdoDocflowStatus.Answering,
        "Completed" or "Signed" => EdoDocflowStatus.Completed,
        "Rejected" or "CreatingRejection" or "CreatingClarification" => EdoDocflowStatus.Rejected,
        "CancellationResponseRequired" or "CreatingCancellationProposal" or "WaitingCancellationResponse"
            or "CreatingCancellationAcceptance" => EdoDocflowStatus.CancellationRequested,
        "Revoked" or "Cancelled" => EdoDocflowStatus.Cancelled,
        "FailedToSend" => EdoDocflowStatus.Failed,
        _ => EdoDocflowStatus.Unknown
    };

    /// <summary>
    /// The message lists the configuration keys that IsConfigured and SendAsync check.
    /// </summary>
    private RegulatoryError NotConfigured()
        => RegulatoryError.NotConfigured("edo", "Астрал.ЭДО не настроен: адрес API (Edo:Astral:" +
            "ProductionBaseUrl / TestBaseUrl), идентификатор абонента (Edo:Astral:AbonentId) и " +
            "токен (Edo:Astral:ApiToken) или сертификат.");

    /// <summary>
    /// The single path for all business calls. retriedAuth limits the 401 token retry to one extra
    /// attempt.
    /// </summary>
    private async Task<RegulatoryResult<Answer>> SendAsync(string operation, HttpMethod method, string path,
        Func<HttpContent?>? content, bool idempotent, CancellationToken ct, bool retriedAuth = false)
    {
        var o = options();
        var baseUri = o.ResolveBaseUri(settings().Environment);
        // Returns NotConfigured before any token work or network use. Certificate mode needs no
        // API token here.
        if (baseUri is null || !Guid.TryParse(o.AbonentId, out _)
            || (!o.CertificateAuth && string.IsNullOrWhiteSpace(o.ApiToken)))
            return NotConfigured();

        // The factory is called once per attempt, so each attempt gets a body that has not been
        // consumed.
        var tracked = content is null ? null : new SendTrackingContent(content());
        // A call without a body counts as started. A GET that fails in transport is therefore
        // reported as possibly applied.
        bool Started() => tracked?.Started ?? true;
        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        if (tracked is not null) request.Content = tracked;
        // Абонент определяется сертификатом в запросе; x-client-id — явная диагностика.
        request.Headers.TryAddWithoutValidation("x-client-id", o.AbonentId);

        // The elapsed time written to the audit includes any token acquisition done inside the
        // try.
        var sw = global::System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var token = await AccessTokenAsync(o, baseUri, ct);
            if (!token.Succeeded) return token.Error!;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            // A new key is generated on every call, including the single 401 retry, so it does not
            // link separate calls to each other.
            if (idempotent) request.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString("N"));

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is linked to the caller's token, so whichever fires first cancels the
            // send.
            cts.CancelAfter(o.ResolveTimeout());
            using var response = await http.SendAsync(request, cts.Token);
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            var text = Encoding.UTF8.GetString(bytes);

            // Only certificate mode retries. A rejected API token falls through to Classify and
            // becomes AuthRequired.
            if ((int)response.StatusCode == 401 && o.CertificateAuth && !retriedAuth)
            {
                // Clearing the cache makes the recursive call run a full refresh or login inside
                // AccessTokenAsync.
                _tokens = null;
                await AuditAsync(operation, method, path, 401, sw.ElapsedMilliseconds, "TOKEN_STALE");
                return await SendAsync(operation, method, path, content, idempotent, ct, retriedAuth: true);
            }
            if (!response.IsSuccessStatusCode)
            {
                await AuditAsync(operation, method, path, (int)response.StatusCode, sw.ElapsedMilliseconds, null);
                // Non-success replies are audited with their status and classified. The idempotent
                // flag decides whether a 409 or 5xx may have been applied.
                return Classify(response.StatusCode, text, idempotent);
            }
            await AuditAsync(operation, method, path, (int)response.StatusCode, sw.ElapsedMilliseconds, null);
            // The decoded FileNameStar wins. Otherwise the plain file name is used with its
            // surrounding quotes removed.
            return RegulatoryResult<Answer>.Ok(new Answer(text, bytes,
                response.Content.Headers.ContentDisposition?.FileNameStar
                    ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A TaskCanceledException covers both the timeout and the caller's own cancellation.
            // Either way the error is Unavailable, and it is marked as possibly applied once the
            // body started sending.
            var error = Error(RegulatoryErrorKind.Unavailable, "ASTRAL_EDO_UNAVAILABLE",
                "Астрал.ЭДО сейчас недоступен. Пакет сохранён и будет отправлен позже.", ex.Message,
                mayHaveBeenApplied: Started());
            await AuditAsync(operation, method, path, null, sw.ElapsedMilliseconds, error.Code);
            return error;
        }
    }

    /// <summary>
    /// Builds the error text from the JSON body when it can. The code comes from "code" or "type",
    /// and the detail joins "message", "data.detail" and each validation error as "name: reason",
    /// separated by "; ".
    /// </summary>
    internal static RegulatoryError Classify(HttpStatusCode status, string body, bool idempotent)
    {
        string? code = null;
        string? detail = null;
        try
        {
            // A body that is valid JSON but not an object, or that is not JSON at all, leaves the
            // code and detail empty.
            if (JsonNode.Parse(body) is JsonObject j)
            {
                code = Str(j, "code") ?? Str(j, "type");
                var validation = (j["data"]?["validationErrors"] as JsonArray)?
                    .OfType<JsonObject>().Select(v => $"{Str(v, "name")}: {Str(v, "reason")}").ToList();
                detail = string.Join("; ", new[] { Str(j, "message"), Str(j["data"], "detail") }
                    .Concat(validation ?? []).Where(s => !string.IsNullOrWhiteSpace(s)));
            }
        }
        catch (JsonException) { }
        // With no usable detail, the raw body is used, cut to 300 characters.
        detail = string.IsNullOrWhiteSpace(detail) ? Short(body) : detail;

        // Only the final arm uses the parsed code. A 422 with code "Invalid" gives
        // "ASTRAL_Invalid", and with no code it gives "ASTRAL_422".
        return (int)status switch
        {
            401 => RegulatoryError.AuthRequired("edo",
                "Нужен вход: Астрал.ЭДО не принял токен доступа (API-токен или вход по сертификату) — " +
                "проверьте токен / сертификат в «Настройка → ЭДО».", detail),
            403 => RegulatoryError.Forbidden("edo",
                "Нет прав у пользователя/ключа Астрал.ЭДО (абонент или права пользователя). " +
                "Повтор не поможет, пока права не выданы.", detail),
            409 => Error(RegulatoryErrorKind.Refused, "ASTRAL_CONFLICT",
                "Астрал.ЭДО: конфликт (действие уже выполнено или документ уже есть).", detail,
                mayHaveBeenApplied: !idempotent),
            429 => Error(RegulatoryErrorKind.Unavailable, "ASTRAL_RATE_LIMIT",
                "Астрал.ЭДО: слишком много запросов, повтор позже.", detail),
            >= 500 => Error(RegulatoryErrorKind.Unavailable, $"ASTRAL_{(int)status}",
                "Астрал.ЭДО временно недоступен.", detail, mayHaveBeenApplied: !idempotent),
            404 => Error(RegulatoryErrorKind.Refused, "ASTRAL_NOT_FOUND",
                "Астрал.ЭДО: не найдено.", detail),
            _ => Error(RegulatoryErrorKind.Refused, code is null ? $"ASTRAL_{(int)status}" : $"ASTRAL_{code}",
                "Астрал.ЭДО отклонил запрос.", detail)
        };
    }

    /// <summary>
    /// Токен доступа: API-токен абонента — как есть; иначе — Bearer с CMS-подписью
    /// challenge'а сертификата (с обновлением по ValidUntil и по refreshToken).
    /// </summary>
    private async Task<RegulatoryResult<string>> AccessTokenAsync(AstralEdoOptions o, Uri baseUri, CancellationToken ct)
    {
        // In API-token mode the configured token is used on every call, with no caching or network
        // work.
        if (!o.CertificateAuth)
            return o.ApiToken;

        // Uses the caller's cancellation token. A cancelled wait throws without entering the try,
        // so the semaphore is not released for a wait that never acquired it.
        await _authGate.WaitAsync(ct);
        try
        {
            // A cached token is reused while more than one minute of validity is left. With
            // validity until 12:10 and the time now 12:09:30, the refresh runs.
            if (_tokens is { } cached && cached.ValidUntil > clock.UtcNow.AddMinutes(1))
                return cached.Access;

            // The refresh token is sent as a JSON string literal. If the refresh fails, the cache
            // is dropped and a full certificate login follows.
            if (_tokens is { } expired)
            {
                var refreshed = await TokenCallAsync("auth.refresh", baseUri, "api/v2/auth/refresh",
                    new StringContent(JsonSerializer.Serialize(expired.Refresh), Encoding.UTF8, "application/json"), ct);
                if (refreshed.Succeeded) return refreshed.Value!;
                _tokens = null;
            }

            // The challenge reply is read as text. The surrounding quotes of a JSON string are
            // trimmed before the UTF-8 bytes are signed.
            var challenge = await RawAsync("auth.challenge", HttpMethod.Get, baseUri, "api/v2/auth/byCertificate", null, ct);
            if (!challenge.Succeeded) return challenge.Error!;
            var provider = signer();
            // A missing signer is reported as unavailable, not as an authorization error.
            if (provider is null)
                return Error(RegulatoryErrorKind.Unavailable, "WAITING_FOR_SIGNATURE",
                    "[SIGNER_UNAVAILABLE] Нет подписывающего модуля для входа в Астрал.");
            SignatureResult cms;
            // The purpose label is active only while the CMS signature is being made.
            using (SigningPurpose.Use("Астрал.ЭДО: вход по сертификату"))
            {
                cms = await provider.SignCmsAsync(settings().NormalizedThumbprint,
                    Encoding.UTF8.GetBytes(challenge.Value!.Trim('"')), false, ct);
            }
            // Any failed or refused signature becomes a RegulatoryError here, before cms.Signature
            // is used.
            var rejection = SignatureErrors.ToRegulatoryError(cms, "edo");
            if (rejection is not null)
                return rejection;

            // The CMS signature goes as the single multipart part "signedData". TokenCallAsync
            // then caches the token it receives.
            var content = new MultipartFormDataContent
            {
                File(cms.Signature!, "signedData", "signedData.sig", "application/octet-stream")
            };
            return await TokenCallAsync("auth.byCertificate", baseUri, "api/v2/auth/byCertificate", content, ct);
        }
        finally { _authGate.Release(); }
    }

    /// <summary>
    /// Called only from within the gate in AccessTokenAsync, so writes to _tokens happen while the
    /// semaphore is held.
    /// </summary>
    private async Task<RegulatoryResult<string>> TokenCallAsync(string operation, Uri baseUri, string path,
        HttpContent content, CancellationToken ct)
    {
        var r = await RawAsync(operation, HttpMethod.Post, baseUri, path, content, ct);
        if (!r.Succeeded) return r.Error!;
        var j = Json(r.Value!);
        var access = Str(j, "accessToken");
        if (string.IsNullOrWhiteSpace(access))
            return Error(RegulatoryErrorKind.Unauthorized, "ASTRAL_NO_TOKEN", "Астрал не выдал токен доступа.");
        // A missing refreshToken is stored as an empty string. A missing or unparsable validBefore
        // gives five minutes from now.
        _tokens = (access, Str(j, "refreshToken") ?? "", Date(j, "validBefore") ?? clock.UtcNow.AddMinutes(5));
        return access;
    }

    /// <summary>Сырой вызов без вложенного входа и ретрая (для самого входа).</summary>
    private async Task<RegulatoryResult<string>> RawAsync(string operation, HttpMethod method, Uri baseUri,
        string path, HttpContent? content, CancellationToken ct)
    {
        // Sends no bearer token, no idempotency key and no client id, and never retries. Errors
        // are classified as idempotent, and transport exceptions are returned without an audit
        // entry.
        var o = options();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(o.ResolveTimeout());
        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        // The request takes over the content, so disposing the request also disposes the body
        // built by the caller.
        if (content is not null) request.Content = content;
        var sw = global::System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var response = await http.SendAsync(request, cts.Token);
            var body = await response.Content.ReadAsStringAsync(ct);
            await AuditAsync(operation, method, path, (int)response.StatusCode, sw.ElapsedMilliseconds, null);
            return response.IsSuccessStatusCode ? body : Classify(response.StatusCode, body, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Error(RegulatoryErrorKind.Unavailable, "ASTRAL_EDO_UNAVAILABLE",
                "Астрал.ЭДО сейчас недоступен. Пакет сохранён и будет отправлен позже.", ex.Message);
        }
    }

    /// <summary>
    /// A fresh random boundary per call, prefixed so that it is recognizable.
    /// </summary>
    private static string Boundary() => $"zennozo-{Guid.NewGuid():N}";

    /// <summary>
    /// Builds one multipart file part. The field name and file name are quoted by hand in the
    /// disposition header.
    /// </summary>
    private static ByteArrayContent File(byte[] bytes, string name, string fileName, string mediaType)
        => new(bytes)
        {
            Headers =
            {
                ContentType = new MediaTypeHeaderValue(mediaType),
                ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = $"\"{name}\"", FileName = $"\"{fileName}\"" }
            }
        };

    /// <summary>
    /// Returns null for invalid JSON instead of throwing, so callers can chain null-tolerant
    /// lookups.
    /// </summary>
    private static JsonNode? Json(string text)
    {
        try { return JsonNode.Parse(text); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Reads only scalar properties. Objects, arrays, JSON null and missing names give null,
    /// strings come back without quotes, and numbers come back as their text.
    /// </summary>
    private static string? Str(JsonNode? node, string name)
        => node is JsonObject o && o.TryGetPropertyValue(name, out var v) && v is JsonValue jv ? jv.ToString() : null;

    /// <summary>
    /// Values without an offset are taken as UTC. Missing or unparsable text gives null.
    /// </summary>
    private static DateTimeOffset? Date(JsonNode? node, string name)
        => DateTimeOffset.TryParse(Str(node, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>
    /// Keeps error text short. A 500-character body becomes its first 300 characters plus an
    /// ellipsis.
    /// </summary>
    private static string Short(string body) => body.Length > 300 ? body[..300] + "…" : body;

    /// <summary>
    /// The query string is stripped from the path, giving for example "docflows.incoming: GET
    /// /api/v2/docflows/incoming → 200 (120 мс)". The failure code appears only when there is no
    /// status, and CancellationToken.None lets the entry be written even after the caller cancels.
    /// </summary>
    private Task AuditAsync(string operation, HttpMethod method, string path, int? status, long ms, string? failure)
        => audit.WriteAsync(new AuditEvent(clock.UtcNow, AuditActor, AuditAction, null,
            $"{operation}: {method} /{path.Split('?')[0]} → {status?.ToString(CultureInfo.InvariantCulture) ?? failure} ({ms} мс)"),
            CancellationToken.None);

    /// <summary>
    /// The successful reply as both UTF-8 text and raw bytes, plus the file name taken from
    /// Content-Disposition.
    /// </summary>
    private sealed record Answer(string Text, byte[] Bytes, string? FileName);
}
