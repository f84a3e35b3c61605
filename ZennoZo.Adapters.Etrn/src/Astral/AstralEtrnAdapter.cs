/*
 * Implements the electronic waybill operator adapter for the Astral platform on top of one
 * AstralPlatformClient. Every public operation first checks configuration through NotReady and
 * returns that error without any network call when settings are incomplete. Titles are sent by
 * uploading the XML and its detached signature, then publishing epd.doc.send. Status, incoming
 * documents and events are not fetched per document: each method that reads the client's shared
 * event journal first awaits PumpAsync, then filters the journal. StatusOf rebuilds the overall
 * state and per-title states by replaying the journal's events in order.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Etrn;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Adapters.Etrn.Astral;

/// <summary>
/// ЭТрН через оператора «Астрал».
/// </summary>
public sealed partial class AstralEtrnAdapter : IEtrnOperatorAdapter
{
    /// <summary>
    /// Matched case-insensitively against the configured provider in IsConfigured, so "Astral" or
    /// "ASTRAL" also select this adapter.
    /// </summary>
    public const string ProviderName = "astral";
    public const string HttpClientName = "etrn-astral";

    /// <summary>
    /// Options and settings are read through delegates on every use, so changed configuration takes
    /// effect without rebuilding the adapter.
    /// </summary>
    private readonly Func<AstralOptions> _options;
    private readonly Func<EtrnSettings> _settings;
    private readonly AstralPlatformClient _client;
    private readonly IClock _clock;

    public AstralEtrnAdapter(
        Func<AstralOptions> options,
        Func<EtrnSettings> settings,
        HttpClient http,
        IAuditLog audit,
        IClock clock)
    {
        _options = options;
        _settings = settings;
        _clock = clock;
        // The client gets the environment through a lambda, so it sees the current environment on
        // each call instead of the value at construction.
        _client = new AstralPlatformClient(options, () => settings().Environment, http, audit, clock);
    }

    public string System => "etrn";
    public string Provider => ProviderName;

    public bool IsConfigured
    {
        get
        {
            // All four conditions must hold: the provider name matches, a base URI resolves for
            // the current environment, the API key is non-blank and the participant id is
            // non-blank.
            var settings = _settings();
            var options = _options();
            return settings.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase)
                && options.ResolveBaseUri(settings.Environment) is not null
                && !string.IsNullOrWhiteSpace(options.ApiKey)
                && !string.IsNullOrWhiteSpace(settings.ParticipantId);
        }
    }

    /// <summary>
    /// A new list is built on every read; the same list is also reported in each connection test
    /// result.
    /// </summary>
    public IReadOnlyList<string> Capabilities =>
    [
        "create-document", "submit-title", "document-status",
        "incoming-documents", "find-counterparty", "events",
    ];

    /// <summary>ИдАбонента — участник ЭПД.</summary>
    private string Subscriber => _settings().ParticipantId?.Trim() ?? "";

    // ---------- транспорт и организация ----------

    private RegulatoryError? NotReady() => IsConfigured
        ? null
        : RegulatoryError.NotConfigured(System,
            "Астрал: заполните участника ЭПД (ИдАбонента) в «Настройка → ЭТрН», адрес stunnel и ключ API (Etrn:Astral).");

    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
    {
        var settings = _settings();
        // Details are built before the readiness check, so a failed test still shows the
        // environment and participant. Only whether the API key is set is reported, never its
        // value. Any environment other than exactly "production" (case-sensitive) is shown with
        // the demo host.
        var details = new Dictionary<string, string>
        {
            ["environment"] = settings.Environment,
            ["upstream"] = settings.Environment == "production"
                ? "platform.astral.ru:9445" : "demo.platform.astral.ru:9445",
            ["participant"] = Subscriber,
            ["apiKey"] = string.IsNullOrWhiteSpace(_options().ApiKey) ? "не задан" : "задан",
        };
        var notReady = NotReady();
        if (notReady is not null)
        {
            // When configuration is incomplete the test reports failure without calling the
            // platform.
            return new ConnectionTestResult(System, Provider, false, _clock.UtcNow, Capabilities, details, notReady);
        }
        // The test outcome and error come straight from the ping.
        var ping = await _client.PingAsync(ct);
        return new ConnectionTestResult(
            System, Provider, ping.Succeeded, _clock.UtcNow, Capabilities, details, ping.Error);
    }

    public async Task<RegulatoryResult<EtrnOrganization>> GetOrganizationAsync(CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        var settings = _settings();
        // The INN is checked here because NotReady does not require it, and organization lookup
        // needs it.
        if (string.IsNullOrWhiteSpace(settings.Inn))
        {
            return RegulatoryError.NotConfigured(System, "Укажите ИНН организации в «Настройка → ЭТрН».");
        }
        var ids = await FindIdsAsync(settings.Inn.Trim(), settings.Kpp, ct);
        if (!ids.Succeeded) return ids.Error!;
        // The organization counts as its own subscriber when any returned id equals the configured
        // participant, ignoring case. For example, ids ["2AE-X", "2BM-Y"] with participant "2bm-y"
        // give own = true, and the configured participant is returned. Otherwise the first found
        // id is used, or null when none came back.
        var own = ids.Value!.Any(id => id.Equals(Subscriber, StringComparison.OrdinalIgnoreCase));
        return new EtrnOrganization(
            settings.OrganizationName ?? "",
            settings.Inn.Trim(),
            settings.Kpp,
            own ? Subscriber : ids.Value!.FirstOrDefault(),
            own);
    }

    public async Task<RegulatoryResult<EtrnCounterparty?>> FindCounterpartyAsync(
        string inn, string? kpp = null, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        var ids = await FindIdsAsync(inn, kpp, ct);
        if (!ids.Succeeded) return ids.Error!;
        // Only the first id is used. An unknown INN is a successful result with no counterparty,
        // not an error.
        var id = ids.Value!.FirstOrDefault();
        return id is null
            ? RegulatoryResult<EtrnCounterparty?>.Ok(null)
            : RegulatoryResult<EtrnCounterparty?>.Ok(new EtrnCounterparty(inn, inn, kpp, id, OperatorOf(id), true));
    }

    private async Task<RegulatoryResult<IReadOnlyList<string>>> FindIdsAsync(
        string inn, string? kpp, CancellationToken ct)
    {
        // The INN is trimmed, and KPP is sent only when non-blank, so a blank KPP searches by INN
        // alone.
        var data = new JsonObject { ["ИНН"] = inn.Trim() };
        if (!string.IsNullOrWhiteSpace(kpp)) data["КПП"] = kpp.Trim();
        var response = await _client.RequestAsync(
            "epd.counterparty.find.request", data, "epd.counterparty.find.response", ct);
        // On success the id field is read from the response. A JSON array yields all of its
        // non-null entries, a single value yields a one-item list, and a missing field or an
        // object yields an empty list.
        if (!response.Succeeded) return response.Error!;
        // ИдКонтрагента приходит массивом или одним значением.
        return response.Value!.Data["ИдКонтрагента"] switch
        {
            JsonArray array => array.Select(n => n?.ToString()).OfType<string>().ToList(),
            JsonValue value => [value.ToString()],
            _ => new List<string>(),
        };
    }

    /// <summary>Код оператора — первые три символа идентификатора.</summary>
    internal static string? OperatorOf(string participantId)
    {
        // The length must be strictly greater than three. For example, "2BM-ABC" gives "2BM",
        // while a three-character id gives null.
        return participantId.Length > 3 ? participantId[..3] : null;
    }

    // ---------- Т1 при создании ----------

    public async Task<RegulatoryResult<EtrnRemoteDocumentRef>> CreateTransportDocumentAsync(
        EtrnCreateRequest request, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        // A null or empty signature is refused before anything is uploaded, so no orphan files are
        // left on the platform.
        var signature = request.DetachedSignature;
        if (signature is null || signature.Length == 0)
        {
            // Без откреплённой подписи отправить нельзя: подпись на стороне оператора не подключена.
            return AstralPlatformClient.Error(RegulatoryErrorKind.Refused, "NOT_SUPPORTED",
                "Астрал: титул отправляется с откреплённой подписью; подпись на стороне оператора не подключена.");
        }
        // T1 has no parent event and no docflow. Carrier and consignee are addressed as
        // recipients, and a blank id among them is dropped in SendTitleAsync.
        var sent = await SendTitleAsync(
            request.FileName, request.Title1Xml, signature, EtrnTitleKind.T1, parent: null,
            recipients: [(request.CarrierParticipantId, "Перевозчик"), (request.ConsigneeParticipantId, "Грузополучатель")],
            ct: ct);
        if (!sent.Succeeded) return sent.Error!;
        // The published event id serves as both the document id and the title id. DocflowOf and
        // StatusOf later find the document's events as children of this id.
        return new EtrnRemoteDocumentRef(sent.Value!, sent.Value!, EtrnRemoteTitleStatus.Sent, "epd.doc.send");
    }

    public async Task<RegulatoryResult<EtrnTitleReceipt>> SubmitTitleAsync(
        EtrnSignedTitle title, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        // T1 is refused here because it can only be sent through CreateTransportDocumentAsync.
        if (title.Kind == EtrnTitleKind.T1)
        {
            return AstralPlatformClient.Error(RegulatoryErrorKind.Refused, "ASTRAL_T1_VIA_CREATE",
                "Титул 1 отправляется при создании документа.");
        }
        // Донести входящий предыдущего титула, надёжнее чем ждать фоновый опрос.
        var pump = await _client.PumpAsync(false, ct);
        if (!pump.Succeeded) return pump.Error!;
        // The title to answer is the one just before this kind, e.g. T3 answers T2. The enum
        // values are the title numbers, as the "Т{(int)kind}ЭТрН" format in SendTitleAsync relies
        // on.
        var docflow = DocflowOf(title.ProviderDocumentId);
        var previous = title.Kind - 1;
        // This takes the latest incoming event of this docflow whose type is the previous title.
        // An event with a missing or unrecognized type also matches. Without a known docflow there
        // is no incoming event.
        var incoming = docflow is null
            ? null
            : _client.Journal.LastOrDefault(x => x.Code == "epd.incoming" && x.Str("Документооборот") == docflow
                && (TitleOf(DocumentType(x)) is not { } t || t == previous));
        var parent = incoming?.Id;
        // Fallback when no incoming title is found: if the document itself has an epd.docflow
        // child, the reply is parented to the document id. In that case the recipient list is
        // empty.
        if (parent is null && docflow is not null
            && _client.ChildrenOf(title.ProviderDocumentId).Any(x => x.Code == "epd.docflow"))
        {
            parent = title.ProviderDocumentId;
        }
        // Reported as Unavailable rather than Refused, because the incoming title this reply needs
        // has not reached the journal yet.
        if (parent is null)
        {
            return AstralPlatformClient.Error(RegulatoryErrorKind.Unavailable, "ASTRAL_NO_INCOMING",
                $"Астрал: входящий титул для ответа ({title.Kind}) ещё не получен.");
        }
        // Получатель ответа — отправитель входящего титула.
        var sent = await SendTitleAsync(
            title.FileName, title.Xml, title.DetachedSignature, title.Kind, parent,
            incoming is null
                ? []
                : [(incoming.Str("ИдОтправителя")!, incoming.Str("ТипОтправителя") ?? "Грузоотправитель")],
            ct, docflow);
        return sent.Succeeded
            ? new EtrnTitleReceipt(sent.Value!, EtrnRemoteTitleStatus.Sent, "epd.doc.send")
            : sent.Error!;
    }

    public async Task<RegulatoryResult<EtrnLookupResult>> LookupSubmissionAsync(
        EtrnSubmissionLookup lookup, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        // The journal is refreshed first, so a response that arrived since the last call can be
        // matched.
        var pump = await _client.PumpAsync(false, ct);
        if (!pump.Succeeded) return pump.Error!;
        // Поиска по полю идемпотентности платформа не даёт, поэтому ищем событие по имени файла.
        var outbound = _client.Journal.FirstOrDefault(
            x => x.Parent is not null && (SameFile(x.Str("ИмяФайла"), lookup.FileName) || SameFile(x.Str("ИдФайл"), lookup.FileName)));
        // Only events with a parent are considered, and either ИмяФайла or ИдФайл may match. The
        // first match wins, and the caller's document id is preferred over the event's parent.
        if (outbound is not null)
        {
            return new EtrnLookupResult(EtrnLookupOutcome.Found,
                lookup.ProviderDocumentId ?? outbound.Parent, outbound.Parent,
                $"{outbound.Code} ({outbound.Id})");
        }
        // Unknown rather than not-found, because absence from the journal does not show that
        // nothing was sent.
        return new EtrnLookupResult(EtrnLookupOutcome.Unknown, null, null,
            "Астрал не даёт поиска отправленного титула по файлу, а ответов с этим файлом в событиях нет — проверьте в кабинете Астрал.");
    }

    /// <summary>
    /// Сравнивает имена файлов без расширения .xml и без учёта регистра.
    /// </summary>
    private static bool SameFile(string? reported, string fileName)
    {
        // Trims the name and removes one trailing ".xml" in any case. This matters because
        // SendTitleAsync uploads under fileName + ".xml".
        static string Strip(string n)
        {
            var value = n.Trim();
            return value.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                ? value[..^4] : value;
        }
        // A blank reported name never matches. For example, " Doc.XML" and "doc" both strip to
        // "doc" ignoring case and so match.
        return !string.IsNullOrWhiteSpace(reported) && Strip(reported).Equals(Strip(fileName), StringComparison.OrdinalIgnoreCase);
    }

    public async Task<RegulatoryResult<EtrnTitleFileContent?>> GetTitleFileAsync(
        string providerDocumentId, EtrnTitleKind kind, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        var pump = await _client.PumpAsync(false, ct);
        if (!pump.Succeeded) return pump.Error!;
        // When no docflow is found, the id itself is treated as the docflow, so an incoming
        // docflow id can be passed directly.
        var docflow = DocflowOf(providerDocumentId) ?? providerDocumentId;
        // Unlike SubmitTitleAsync, this requires the exact title kind; events with missing or
        // unrecognized types do not match. The latest such event wins.
        var incoming = _client.Journal.LastOrDefault(x =>
            x.Code == "epd.incoming" && x.Str("Документооборот") == docflow && TitleOf(DocumentType(x)) == kind);
        // No incoming event or no file id gives a successful null result, not an error.
        var fileId = incoming?.Data["Документ"]?["Файл"]?.ToString();
        if (fileId is null) return RegulatoryResult<EtrnTitleFileContent?>.Ok(null);
        var xml = await _client.DownloadAsync(fileId, ct);
        if (!xml.Succeeded) return xml.Error!;
        byte[]? signature = null;
        // Only the first signature id is downloaded. With no Подписи array the content has no
        // signature.
        if (incoming!.Data["Подписи"] is JsonArray signs && signs.FirstOrDefault()?.ToString() is { } signId)
        {
            var signatureFile = await _client.DownloadAsync(signId, ct);
            if (!signatureFile.Succeeded) return signatureFile.Error!;
            signature = signatureFile.Value;
        }
        // The file id in the result comes from the downloaded XML; when no reference is produced,
        // FileId is null while the XML is still returned.
        var titleReference = EtrnTitleReference.From(xml.Value!, [1]);
        return RegulatoryResult<EtrnTitleFileContent?>.Ok(new EtrnTitleFileContent(titleReference?.FileId, xml.Value!, signature));
    }

    private static string? DocumentType(AstralEvent e)
    {
        // The top-level ТипДокумента is preferred; otherwise the one nested under Документ is
        // used.
        return e.Str("ТипДокумента") ?? e.Data["Документ"]?["ТипДокумента"]?.ToString();
    }

    /// <summary>
    /// An unconfigured adapter reports NotReady's error; otherwise operator-side signing is refused
    /// as NOT_SUPPORTED.
    /// </summary>
    public Task<RegulatoryResult<EtrnTitleReceipt>> SignAndSubmitTitleAsync(
        EtrnUnsignedTitle title, CancellationToken ct = default)
    {
        // Подпись на стороне оператора не подключена, поэтому отказываем явно.
        return Task.FromResult(RegulatoryResult<EtrnTitleReceipt>.Fail(NotReady()
            ?? AstralPlatformClient.Error(RegulatoryErrorKind.Refused, "NOT_SUPPORTED",
                "Астрал: подпись на стороне оператора (DSS / Госключ) не подключена в СкладСкан.")));
    }

    // ---------- отправка и разбор ответов ----------

    /// <summary>Загружает файл титула и подпись и публикует epd.doc.send.</summary>
    private async Task<RegulatoryResult<string>> SendTitleAsync(
        string fileName, byte[] xml, byte[] signature, EtrnTitleKind kind, string? parent,
        IEnumerable<(string Id, string Kind)> recipients, CancellationToken ct, string? docflow = null)
    {
        // The XML is uploaded before the signature, and the signature file is named fileName +
        // ".xml.sig". Any failed upload stops the method before publishing, though an XML already
        // uploaded stays on the platform.
        var xmlFile = await _client.UploadAsync(fileName + ".xml", xml, "application/xml", ct);
        if (!xmlFile.Succeeded) return xmlFile.Error!;
        var sigFile = await _client.UploadAsync(fileName + ".xml.sig", signature, "application/pkcs7-signature", ct);
        if (!sigFile.Succeeded) return sigFile.Error!;
        var addressed = new JsonArray();
        // Recipients with blank ids are skipped; an empty Получатели array is still sent.
        foreach (var (id, type) in recipients.Where(r => !string.IsNullOrWhiteSpace(r.Id)))
        {
            addressed.Add(new JsonObject { ["ИдПолучателя"] = id, ["ТипПолучателя"] = type });
        }
        // ТипДокумента is built from the enum number, e.g. T3 becomes "Т3ЭТрН", the same string
        // TitleOf maps back.
        var data = new JsonObject
        {
            ["ИдАбонента"] = Subscriber,
            ["ТипДО"] = "ЭТрН",
            ["Получатели"] = addressed,
            ["Документ"] = new JsonObject { ["Файл"] = xmlFile.Value, ["ТипДокумента"] = $"Т{(int)kind}ЭТрН" },
            ["Подписи"] = new JsonArray(sigFile.Value),
        };
        // Документооборот is only set for reply titles; T1 has none yet.
        if (docflow is not null) data["Документооборот"] = docflow;
        // The returned value is the new event's id, which callers keep as the document or title
        // id.
        return await _client.PublishAsync("epd.doc.send", data, parent, ct);
    }

    public async Task<RegulatoryResult<EtrnRemoteStatus>> GetStatusAsync(
        string providerDocumentId, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        var pump = await _client.PumpAsync(false, ct);
        if (!pump.Succeeded) return pump.Error!;
        // Status comes only from events already in the journal after the pump.
        var status = StatusOf(providerDocumentId, _client.Journal);
        // When nothing is known and a docflow exists, a status request is published and its result
        // is ignored. The current call still returns Unknown; the answer can only show up in a
        // later call, once an epd.docflow.status.response event is in the journal.
        if (status.Status == EtrnRemoteDocumentStatus.Unknown)
        {
            // Событий по документу нет — запрашиваем статус документооборота.
            var docflow = DocflowOf(providerDocumentId);
            if (docflow is not null)
            {
                await _client.PublishAsync("epd.docflow.status.request",
                    new JsonObject { ["ИдАбонента"] = Subscriber, ["Документооборот"] = docflow }, null, ct);
            }
        }
        return status;
    }

    public async Task<RegulatoryResult<EtrnRemoteDocument?>> GetDocumentAsync(
        string providerDocumentId, CancellationToken ct = default)
    {
        var status = await GetStatusAsync(providerDocumentId, ct);
        if (!status.Succeeded) return status.Error!;
        // Only the id and status are filled; the other fields stay null.
        return new EtrnRemoteDocument(providerDocumentId, null, null, status.Value!, null, null, null);
    }

    private string? DocflowOf(string providerDocumentId)
    {
        // The docflow id is first taken from the document's epd.docflow child event.
        var docflow = _client.ChildrenOf(providerDocumentId)
            .FirstOrDefault(x => x.Code == "epd.docflow")?.Str("Документооборот");
        // Otherwise the id is accepted as a docflow only if some incoming event carries it as
        // Документооборот, in which case the same id is returned. If neither holds, the result is
        // null.
        if (docflow is null)
        {
            var incoming = _client.Journal.FirstOrDefault(
                x => x.Code == "epd.incoming" && x.Str("Документооборот") == providerDocumentId);
            return incoming?.Str("Документооборот"); // если задан providerDocumentId — это и есть документооборот
        }
        return docflow;
    }

    /// <summary>
    /// Состояние документооборота по журналу событий.
    /// </summary>
    internal static EtrnRemoteStatus StatusOf(
        string providerDocumentId, IReadOnlyList<AstralEvent> journal)
    {
        // The epd.docflow event whose parent is the document marks the document as created on the
        // platform and gives the T1 document id.
        var created = journal.FirstOrDefault(x => x.Code == "epd.docflow" && x.Parent == providerDocumentId);
        // For incoming documents there is no created event, so the id itself counts as the docflow
        // when any event carries it as Документооборот.
        var docflow = created?.Str("Документооборот")
            ?? (journal.Any(x => x.Str("Документооборот") == providerDocumentId) ? providerDocumentId : null);
        string? t1DocumentId = created?.Str("ИдДокумента");
        var titles = new Dictionary<EtrnTitleKind, EtrnRemoteTitle>();
        string? lastRaw = null;
        string? lastError = null;
        var overall = EtrnRemoteDocumentStatus.Unknown;

        // Документ не создался асинхронно — ответ несёт клиентский ключ.
        var failure = journal.LastOrDefault(x => x.Parent == providerDocumentId && x.Code.EndsWith(".error")
            && x.Str("Документооборот") is null);
        if (failure is not null)
        {
            // A Refused error rejects T1; any other error leaves T1 Processing. The code and both
            // messages are kept, with the message joined and trimmed.
            var error = AstralPlatformClient.AsyncError(failure);
            titles[EtrnTitleKind.T1] = new EtrnRemoteTitle(EtrnTitleKind.T1,
                error.Kind == RegulatoryErrorKind.Refused ? EtrnRemoteTitleStatus.Rejected : EtrnRemoteTitleStatus.Processing,
                null, error.Code, $"{error.Message} {error.ProviderMessage}".Trim(), failure.Created);
            lastRaw = error.Code;
            lastError = error.ProviderMessage ?? error.Message;
            // Only a refused error ends the document as Rejected; any other error leaves the
            // overall status Unknown, so a later epd.docflow event can still move it to InProgress.
            overall = error.Kind == RegulatoryErrorKind.Refused
                ? EtrnRemoteDocumentStatus.Rejected : EtrnRemoteDocumentStatus.Unknown;
        }
        // The docflow event marks the document InProgress only while no rejection has been recorded
        // above.
        if (created is not null && overall == EtrnRemoteDocumentStatus.Unknown)
        {
            // Here T1 is Processing with the document id from the docflow event, and this entry
            // replaces one set by a non-refused failure.
            overall = EtrnRemoteDocumentStatus.InProgress;
            titles[EtrnTitleKind.T1] = new EtrnRemoteTitle(
                EtrnTitleKind.T1, EtrnRemoteTitleStatus.Processing, t1DocumentId, "epd.docflow", null, created.Created);
        }
        // Статус документа титула (epd.doc.status.info).
        foreach (var item in journal.Where(x =>
            x.Code == "epd.doc.status.info"
            && (x.Parent == providerDocumentId
                || (t1DocumentId is not null && x.Str("ИдДокумента") == t1DocumentId)
                || (docflow is not null && x.Str("Документооборот") == docflow))))
        {
            // An unrecognized or missing document type is treated as T1.
            var kind = TitleOf(DocumentType(item)) ?? EtrnTitleKind.T1;
            var raw = item.Str("ТекущийСтатус");
            var status = MapDocumentStatus(raw);
            // Unknown raw statuses are skipped, so they never overwrite a known title state. Among
            // the rest, a later event of the same kind replaces an earlier one, so the last event
            // in journal order wins.
            if (status == EtrnRemoteTitleStatus.Unknown) continue;
            titles[kind] = new EtrnRemoteTitle(kind, status, kind == EtrnTitleKind.T1 ? t1DocumentId : item.Str("ИдДокумента"),
                raw, item.Str("Описание") ?? item.Str("Комментарий"), item.Created);
            lastRaw = raw;
            // The overall status follows T1 document statuses only while it is still Unknown or
            // InProgress; a Rejected value set earlier is kept.
            if (kind == EtrnTitleKind.T1 && overall is EtrnRemoteDocumentStatus.Unknown or EtrnRemoteDocumentStatus.InProgress)
            {
                // Only Rejected ends the document; every other T1 status, Accepted included, gives
                // InProgress.
                overall = status switch
                {
                    EtrnRemoteTitleStatus.Rejected => EtrnRemoteDocumentStatus.Rejected,
                    EtrnRemoteTitleStatus.Accepted => EtrnRemoteDocumentStatus.InProgress,
                    _ => EtrnRemoteDocumentStatus.InProgress,
                };
            }
        }
        // Ошибки по титулам документооборота.
        if (docflow is not null)
        {
            // Docflow errors replace whatever state the same title had from the status events
            // above. Refused errors mark the title Rejected, all other errors Processing.
            foreach (var item in journal.Where(x => IsDocflowError(x, docflow)))
            {
                var kind = TitleOf(DocumentType(item)).Value;
                var error = AstralPlatformClient.AsyncError(item);
                titles[kind] = new EtrnRemoteTitle(kind,
                    error.Kind == RegulatoryErrorKind.Refused ? EtrnRemoteTitleStatus.Rejected : EtrnRemoteTitleStatus.Processing,
                    null, error.Code, $"{error.Message} {error.ProviderMessage}".Trim(), item.Created);
            }
        }
        // Статус документооборота: принятые титулы и отказ.
        if (docflow is not null)
        {
            // Both pushed status info and responses to requests published by GetStatusAsync are
            // applied, in journal order.
            foreach (var item in journal.Where(x =>
                x.Code is "epd.docflow.status.info" or "epd.docflow.status.response" && x.Str("Документооборот") == docflow))
            {
                // For example, "ПринятГрузополучателем" gives accepted = T3, so T1, T2 and T3
                // become Accepted and the overall status InProgress.
                var (accepted, rejected, docStatus) = MapDocflowStatus(item.Str("Статус"));
                var raw = item.Str("Статус");
                lastRaw = raw;
                if (accepted is { } kind)
                {
                    // Accepting a title also marks every earlier title Accepted:
                    // "ПринятКПеревозке" completes T1 and T2, keeping any title id already known.
                    for (var k = EtrnTitleKind.T1; k <= kind; k++)
                    {
                        titles[k] = new EtrnRemoteTitle(k, EtrnRemoteTitleStatus.Accepted,
                            titles.GetValueOrDefault(k)?.ProviderTitleId, raw, null, item.Created);
                    }
                }
                // "ОтказаноВПриемке" yields both a T1 acceptance and a T2 rejection, so T1 ends
                // Accepted and T2 Rejected.
                if (rejected is { } rejectedKind)
                {
                    titles[rejectedKind] = new EtrnRemoteTitle(rejectedKind, EtrnRemoteTitleStatus.Rejected,
                        null, raw, item.Str("Комментарий"), item.Created);
                }
                // An Unknown mapping keeps the previous overall status. Any other mapping replaces
                // it, even an earlier Rejected; a later "ДОЗавершен", for instance, sets
                // Completed.
                if (docStatus != EtrnRemoteDocumentStatus.Unknown) overall = docStatus;
                // A status without a comment keeps the previous error text.
                lastError = item.Str("Комментарий") ?? lastError;
            }
        }
        // Последний УИД ТрН из событий документооборота.
        var waybillUid = docflow is null ? null
            : journal.Where(x => x.Str("Документооборот") == docflow || x.Parent == providerDocumentId)
                .Select(x => x.Str("УИДТрН") ?? x.Str("УИД_ТрН") ?? x.Str("УИД"))
                .LastOrDefault(v => !string.IsNullOrWhiteSpace(v));
        // Titles are returned ordered by kind. The waybill uid is the last non-blank value among
        // three field names, and is null when no docflow is known.
        return new EtrnRemoteStatus(providerDocumentId, overall,
            titles.Values.OrderBy(t => t.Kind).ToList(), lastRaw, lastError, waybillUid);
    }

    /// <summary>Статус документа титула (epd.doc.status.info.ТекущийСтатус).</summary>
    internal static EtrnRemoteTitleStatus MapDocumentStatus(string? status) => status switch
    {
        "ПолученОператором" or "ВыполняетсяПроверка" or "ПринятОператором" or "ОтправленВГИС" => EtrnRemoteTitleStatus.Processing,
        "ОтправленПолучателю" or "ДоставленПолучателю" or "ПринятВГИС" => EtrnRemoteTitleStatus.Accepted,
        "ОшибкаПоДокументу" => EtrnRemoteTitleStatus.Rejected,
        _ => EtrnRemoteTitleStatus.Unknown,
    };

    /// <summary>Статус документооборота: последний принятый титул, отклонённый титул и состояние документа.</summary>
    internal static (EtrnTitleKind? Accepted, EtrnTitleKind? Rejected, EtrnRemoteDocumentStatus Status) MapDocflowStatus(string? status) => status switch
    {
        "Обработка" => (null, null, EtrnRemoteDocumentStatus.InProgress),
        "ОжидаетОтгрузкиОтправителем" => (EtrnTitleKind.T1, null, EtrnRemoteDocumentStatus.InProgress),
        "ПринятКПеревозке" or "ПринятКПеревозкеСЗамечаниями" => (EtrnTitleKind.T2, null, EtrnRemoteDocumentStatus.InProgress),
        "ОтказаноВПриемке" => (EtrnTitleKind.T1, EtrnTitleKind.T2, EtrnRemoteDocumentStatus.Rejected),
        "ПринятГрузополучателем" or "ПринятГрузополучателемСЗамечаниями" => (EtrnTitleKind.T3, null, EtrnRemoteDocumentStatus.InProgress),
        "ВыданГрузополучателю" or "ВыданГрузополучателюСЗамечаниями" => (EtrnTitleKind.T4, null, EtrnRemoteDocumentStatus.InProgress),
        "ДОЗавершен" => (EtrnTitleKind.T4, null, EtrnRemoteDocumentStatus.Completed),
        "ОшибкаПоДокументообороту" => (null, null, EtrnRemoteDocumentStatus.Rejected),
        "СППринята" or "ТребуетсяИсправление" or "ЗаменаВодителя" or "ЗаменаТС" or "Переадресовка" or "УОУ" or "ОтправленРСП" => (null, null, EtrnRemoteDocumentStatus.InProgress),
        _ => (null, null, EtrnRemoteDocumentStatus.Unknown),
    };

    // ---------- входящие ЭТрН (назначен получателем) ----------

    public async Task<RegulatoryResult<IReadOnlyList<EtrnRemoteDocument>>> GetIncomingAsync(
        DateTimeOffset since, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        var pump = await _client.PumpAsync(false, ct);
        if (!pump.Succeeded) return pump.Error!;
        var journal = _client.Journal;
        // Incoming events from since onward (inclusive) are grouped by docflow, and only docflows
        // that include a T1 are returned. Each status is built by StatusOf with the docflow id
        // over the whole journal. The sender becomes a party only when the group's first event
        // names it as the shipper.
        var newIncoming = journal.Where(x => x.Code == "epd.incoming" && x.Created >= since && x.Str("Документооборот") is not null);
        return newIncoming.GroupBy(x => x.Str("Документооборот")!)
            .Where(g => g.Any(x => TitleOf(DocumentType(x)) == EtrnTitleKind.T1))
            .Select(g => new EtrnRemoteDocument(
                g.Key, null, null, StatusOf(g.Key, journal),
                g.First().Str("ТипОтправителя") == "Грузоотправитель"
                    ? new RegulatoryParty(null, g.First().Str("ИдОтправителя") ?? "", null, g.First().Str("ИдОтправителя")) : null, null, null))
            .ToList();
    }

    /// <summary>
    /// An unconfigured adapter reports NotReady's error; otherwise cancellation is refused as
    /// NOT_SUPPORTED.
    /// </summary>
    public Task<RegulatoryResult<EtrnRemoteStatus>> CancelAsync(
        string providerDocumentId, string reason, CancellationToken ct = default)
    {
        // Аннулирования ЭТрН в API нет.
        return Task.FromResult(RegulatoryResult<EtrnRemoteStatus>.Fail(NotReady() ?? AstralPlatformClient.Error(
            RegulatoryErrorKind.Refused, "NOT_SUPPORTED",
            "Астрал: в API нет аннулирования ЭТрН. Используйте уведомление об уточнении (УОУ) / отказ в подписании или соглашение сторон.")));
    }

    public async Task<RegulatoryResult<EtrnEventBatch>> SubscribeEventsAsync(
        string? cursor, CancellationToken ct = default)
    {
        var notReady = NotReady();
        if (notReady is not null) return notReady;
        // This is the only caller that pumps with true; all other methods pass false.
        var pump = await _client.PumpAsync(true, ct);
        if (!pump.Succeeded) return pump.Error!;
        // A null or non-numeric cursor reads as 0 and returns every event with a positive Seq. The
        // next cursor is the Seq of the last returned event, or the old value when nothing is new.
        // For example, cursor "41" with events 42 and 43 returns both, and the next cursor is
        // "43".
        var after = long.TryParse(cursor, out var value) ? value : 0;
        var fresh = _client.Journal.Where(x => x.Seq > after).ToList();
        return new EtrnEventBatch(
            fresh.Select(x => new EtrnRemoteEvent(
                x.Id, x.Str("Документооборот") ?? x.Parent ?? "", x.Code,
                TitleOf(DocumentType(x)), x.Created,
                x.Str("ТекущийСтатус") ?? x.Str("Статус"))).ToList(),
            (fresh.Count > 0 ? fresh[^1].Seq : after).ToString());
    }

    /// <summary>
    /// Only these four exact strings map to a title; any other value, null included, gives null.
    /// Callers either skip such events or default them to T1.
    /// </summary>
    private static EtrnTitleKind? TitleOf(string? type) => type switch
    {
        "Т1ЭТрН" => EtrnTitleKind.T1,
        "Т2ЭТрН" => EtrnTitleKind.T2,
        "Т3ЭТрН" => EtrnTitleKind.T3,
        "Т4ЭТрН" => EtrnTitleKind.T4,
        _ => null,
    };
}
