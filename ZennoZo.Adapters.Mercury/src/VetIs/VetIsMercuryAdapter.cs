/*
 * Works with the veterinary registry's SOAP application service, where every action, including
 * each read, is an application. SubmitAsync files an application and ResultAsync polls it, and
 * both go through CallAsync, which builds the envelope, sends it with Basic authentication and
 * maps HTTP statuses and SOAP faults to RegulatoryError. ReadAsync chains the two, polling until
 * the application is completed or rejected or the attempts run out; ListAsync pages through the
 * results, GetAsync takes a single item, and VetDocumentOf and StockEntryOf map the XML to domain
 * records. Settings, credentials and options are read through delegates on every call, and Ready
 * checks them before each public operation. The applies flag marks errors where a write may
 * already have reached the service.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Mercury;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Adapters.Mercury.VetIs;

/// <summary>
/// Меркурий через ВетИС.API: сервис управления заявками (ApplicationManagementService, SOAP 1.1)
/// по адресу окружения и пути из <see cref="MercurySettings"/>. Каждое действие — заявка:
/// submitApplicationRequest возвращает её номер, receiveApplicationResultRequest — состояние
/// (ACCEPTED и IN_PROCESS — ещё не готово, COMPLETED — результат, REJECTED — ошибки). Чтение ВСД
/// и журнала продукции — тоже заявки; их результат адаптер дожидается сам.
/// </summary>
/// <remarks>
/// Конверт, пространства имён и имена элементов — по публичному описанию ВетИС.API
/// (ws-definitions, application, Меркурий g2b applications v2): apiKey — в теле запроса, логин и
/// пароль пользователя API — HTTP Basic, serviceId <c>mercury-g2b.service:2.1</c>, issuerId —
/// GUID хозяйствующего субъекта, инициатор заявок на чтение — логин пользователя ВетИС.
/// </remarks>
public sealed class VetIsMercuryAdapter : IMercuryAdapter
{
    /// <summary>
    /// Compared case-insensitively with settings.Provider in Problems; any other provider makes the
    /// adapter unconfigured.
    /// </summary>
    public const string ProviderName = "vetis";

    /// <summary>Больше записей ВетИС.API в одном ответе не отдаёт.</summary>
    private const int PageSize = 1000;

    /// <summary>
    /// Building and the qualified Element lookups use these names exactly. List and item searches
    /// in ListAsync, GetAsync and ReceiveApplicationResultAsync match on LocalName only.
    /// </summary>
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/",
        Ws = "http://api.vetrf.ru/schema/cdm/application/ws-definitions",
        App = "http://api.vetrf.ru/schema/cdm/application",
        Merc = "http://api.vetrf.ru/schema/cdm/mercury/g2b/applications/v2",
        Vd = "http://api.vetrf.ru/schema/cdm/mercury/vet-document/v2",
        Bs = "http://api.vetrf.ru/schema/cdm/base",
        Dt = "http://api.vetrf.ru/schema/cdm/dictionary/v2";

    /// <summary>
    /// Read on each use, so new settings, credentials or options apply without recreating the
    /// adapter.
    /// </summary>
    private readonly Func<MercurySettings> _settings;
    private readonly Func<VetIsCredentials?> _credentials;
    private readonly HttpClient _http;
    private readonly IClock _clock;
    private readonly Func<VetIsOptions> _options;

    public VetIsMercuryAdapter(Func<MercurySettings> settings, Func<VetIsCredentials?> credentials,
        HttpClient http, IClock clock, Func<VetIsOptions> options)
    {
        _settings = settings;
        _credentials = credentials;
        _http = http;
        _clock = clock;
        _options = options;
    }

    public string System => "mercury";
    public string Provider => ProviderName;

    /// <summary>Провайдер выбран, настройки полны и ключ с паролем читаются.</summary>
    public bool IsConfigured => Problems(_settings()).Count == 0 && _credentials() is not null;

    /// <summary>
    /// The same fixed list is reported by every connection test.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; } =
    [
        MercuryCapabilities.Applications,
        MercuryCapabilities.IncomingVsd,
        MercuryCapabilities.OutgoingVsd,
        MercuryCapabilities.StockEntries,
        MercuryCapabilities.Inventory,
    ];

    // ----------------------------------------------------------------- adapter

    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
    {
        // Credentials are read only when the settings pass. Otherwise the credential check is
        // recorded as skipped rather than failed.
        var settings = _settings();
        var problems = Problems(settings);
        var credentials = problems.Count == 0 ? _credentials() : null;
        var checks = new List<DiagnosticCheck>
        {
            new("settings", "Настройки ВетИС.API заполнены", problems.Count == 0, problems.Count > 0 ? string.Join(" ", problems) : null),
            new("credentials", "Ключ API и пароль доступны", credentials is not null,
                credentials is null ? CredentialsProblem : null, Skipped: problems.Count > 0),
        };
        // The error reported is the first found: settings problems, then unreadable credentials,
        // then the first enterprise read that failed.
        var error = problems.Count > 0 ? NotConfigured(problems) : credentials is null ? NotConfigured([CredentialsProblem]) : null;
        // Enterprises without a GUID are skipped. With none left, the test succeeds on
        // configuration alone without calling the service.
        if (error is null)
            foreach (var enterprise in settings.Enterprises.Where(e => !string.IsNullOrWhiteSpace(e.Guid)))
            {
                // Одна запись журнала площадки проверяет разом адрес, вход, apiKey, субъект, инициатора и площадку.
                var read = await ReadAsync(settings, credentials!, ReadRequest("getStockEntryListRequest", settings,
                    ListOptions(0, 1), new XElement(Dt + "enterpriseGuid", enterprise.Guid)), ct);
                // Each enterprise gets its own check. Because error uses ??=, later enterprises
                // are still tried after a failure, but only the first error is kept.
                checks.Add(new("enterprise:" + enterprise.Guid, $"Площадка «{enterprise.Name ?? enterprise.Guid}»: журнал продукции читается",
                    read.Succeeded, read.Error?.Message));
                error ??= read.Error;
            }
        // The endpoint and environment are reported as empty strings when unset, so the details
        // dictionary never holds null.
        return new ConnectionTestResult(System, Provider, error is null, _clock.UtcNow, Capabilities,
            new Dictionary<string, string>
            {
                ["endpoint"] = Endpoint(settings) ?? "",
                ["serviceId"] = MercurySettings.ServiceId,
                ["environment"] = settings.Environment ?? "",
            },
            error, checks);
    }

    /// <summary>
    /// ApplicationData must be one XML document. Its root is embedded as app:data, and non-XML
    /// input is refused with MERCURY_DATA before any call is made.
    /// </summary>
    public async Task<RegulatoryResult<MercuryApplicationTicket>> SubmitApplicationAsync(
        MercurySubmission submission, CancellationToken ct = default)
    {
        var ready = Ready();
        if (!ready.Succeeded) return ready.Error!;
        XElement data;
        try
        {
            using var stream = new MemoryStream(submission.ApplicationData);
            data = XDocument.Load(stream).Root!;
        }
        catch (XmlException e)
        {
            return new RegulatoryError(RegulatoryErrorKind.Refused, "MERCURY_DATA", "Данные заявки — не XML: " + e.Message) { System = System };
        }
        // applies: true marks network, timeout and server-side errors as possibly applied, since
        // this application changes data.
        return await SubmitAsync(ready.Value.Settings, ready.Value.Credentials, data, applies: true, ct);
    }

    /// <summary>
    /// Polls once and does not wait. A not-ready application comes back with its status and empty
    /// lists.
    /// </summary>
    public async Task<RegulatoryResult<MercuryApplicationOutcome>> ReceiveApplicationResultAsync(
        string applicationId, CancellationToken ct = default)
    {
        var ready = Ready();
        if (!ready.Succeeded) return ready.Error!;
        var application = await ResultAsync(ready.Value.Settings, ready.Value.Credentials, applicationId, ct);
        if (!application.Succeeded) return application.Error!;
        var status = StatusOf(application.Value!);
        // Записи и ВСД берутся только из готового результата; не готовая заявка их не несёт.
        var result = status == MercuryApplicationStatus.Completed ? application.Value!.Element(App + "result") : null;
        // Descendants are searched at any depth by local name. Requiring a bs:guid or
        // vd:vetDStatus child keeps out nested references that share the element name but lack
        // those fields.
        var all = result?.Descendants().ToList() ?? [];
        return new MercuryApplicationOutcome(applicationId, status,
            // Площадку записи из результата заявки дополняет MercuryService по своей заявке.
            all.Where(e => e.Name.LocalName == "stockEntry" && e.Element(Bs + "guid") is not null).Select(e => StockEntryOf(e, "")).ToList(),
            all.Where(e => e.Name.LocalName == "vetDocument" && e.Element(Vd + "vetDStatus") is not null).Select(VetDocumentOf).ToList(),
            ErrorsOf(application.Value!));
    }

    public Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListIncomingVetDocumentsAsync(
        string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default) =>
        ChangedVetDocumentsAsync(enterpriseGuid, since, MercuryVetDocumentType.Incoming, ct);

    public Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListOutgoingVetDocumentsAsync(
        string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default) =>
        ChangedVetDocumentsAsync(enterpriseGuid, since, MercuryVetDocumentType.Outgoing, ct);

    public async Task<RegulatoryResult<MercuryVetDocument>> GetVetDocumentAsync(
        string uuid, string enterpriseGuid, CancellationToken ct = default)
    {
        // The first vetDocument found in the read result is mapped. If there is none, GetAsync's
        // error is returned.
        var found = await GetAsync("getVetDocumentByUuidRequest", new XElement(Bs + "uuid", uuid), enterpriseGuid, "vetDocument", ct);
        if (!found.Succeeded) return found.Error!;
        return VetDocumentOf(found.Value!);
    }

    public async Task<RegulatoryResult<MercuryStockEntry>> GetStockEntryAsync(
        string guid, string enterpriseGuid, CancellationToken ct = default)
    {
        // The enterprise GUID passed in is stamped on the entry, since the entry XML is not read
        // for it.
        var found = await GetAsync("getStockEntryByGuidRequest", new XElement(Bs + "guid", guid), enterpriseGuid, "stockEntry", ct);
        if (!found.Succeeded) return found.Error!;
        return StockEntryOf(found.Value!, enterpriseGuid);
    }

    public Task<RegulatoryResult<IReadOnlyList<MercuryStockEntry>>> ListStockEntriesAsync(
        string enterpriseGuid, CancellationToken ct = default) =>
        ListAsync("getStockEntryListRequest", enterpriseGuid, null, "stockEntry", e => StockEntryOf(e, enterpriseGuid), ct);

    // ----------------------------------------------------------------- reads

    /// <summary>ВСД площадки, изменённые с <paramref name="since"/> (getVetDocumentChangesList), нужного вида.</summary>
    private async Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ChangedVetDocumentsAsync(
        string enterpriseGuid, DateTimeOffset since, MercuryVetDocumentType type, CancellationToken ct)
    {
        // Incoming and outgoing lists fetch the same change list and keep only the requested type.
        // Each call therefore reads every change since the given time.
        var listed = await ListAsync("getVetDocumentChangesListRequest", enterpriseGuid,
            new XElement(Bs + "updateDateInterval", new XElement(Bs + "beginDate", Iso(since))), "vetDocument", VetDocumentOf, ct);
        if (!listed.Succeeded) return listed;
        // The type filter runs after all pages are loaded, so the count can be lower than the
        // total the service reported.
        return RegulatoryResult<IReadOnlyList<MercuryVetDocument>>.Ok(listed.Value!.Where(d => d.Type == type).ToList());
    }

    /// <summary>Все страницы списка (<c>{item}List</c> с атрибутом total).</summary>
    private async Task<RegulatoryResult<IReadOnlyList<T>>> ListAsync<T>(string request, string enterpriseGuid, XElement? filter,
        string item, Func<XElement, T> read, CancellationToken ct)
    {
        var ready = Ready();
        if (!ready.Succeeded) return ready.Error!;
        var list = new List<T>();
        // The offset advances by PageSize, and each page is a separate read application with its
        // own polling.
        for (var offset = 0; ; offset += PageSize)
        {
            var result = await ReadAsync(ready.Value.Settings, ready.Value.Credentials, ReadRequest(request, ready.Value.Settings,
                ListOptions(offset, PageSize), filter, new XElement(Dt + "enterpriseGuid", enterpriseGuid)), ct);
            if (!result.Succeeded) return result.Error!;
            // The list is the first descendant named item + "List", in any namespace.
            var page = result.Value!.Descendants().FirstOrDefault(e => e.Name.LocalName == item + "List");
            var items = page?.Elements().Where(e => e.Name.LocalName == item).ToList() ?? [];
            list.AddRange(items.Select(read));
            // Paging stops on an empty page or once offset plus page size reaches total. With
            // total 2350 the pages hold 1000, 1000 and 350, and 2000 + 350 ≥ 2350 ends the loop. A
            // missing total counts as 0, so only one page is read.
            if (items.Count == 0 || offset + items.Count >= ((int?)page!.Attribute("total") ?? 0))
                return RegulatoryResult<IReadOnlyList<T>>.Ok(list);
        }
    }

    /// <summary>Одна запись по её id на площадке: первый элемент <paramref name="item"/> результата.</summary>
    private async Task<RegulatoryResult<XElement>> GetAsync(string request, XElement id, string enterpriseGuid, string item, CancellationToken ct)
    {
        var ready = Ready();
        if (!ready.Succeeded) return ready.Error!;
        var result = await ReadAsync(ready.Value.Settings, ready.Value.Credentials,
            ReadRequest(request, ready.Value.Settings, id, new XElement(Dt + "enterpriseGuid", enterpriseGuid)), ct);
        if (!result.Succeeded) return result;
        // The first matching descendant at any depth is returned. If none exists, the response is
        // treated as invalid, with nothing applied.
        if (result.Value!.Descendants().FirstOrDefault(e => e.Name.LocalName == item) is { } found) return found;
        return Invalid($"В результате {request} нет {item}.", false);
    }

    /// <summary>Заявка на чтение: подаётся и опрашивается, пока не будет готова; готовая — её app:result.</summary>
    private async Task<RegulatoryResult<XElement>> ReadAsync(MercurySettings settings, VetIsCredentials credentials, XElement data, CancellationToken ct)
    {
        // Reads never change data, so applies is false and lost responses are not marked as
        // possibly applied.
        var ticket = await SubmitAsync(settings, credentials, data, applies: false, ct);
        if (!ticket.Succeeded) return ticket.Error!;
        var options = _options();
        // At least one poll is made. Each poll waits first, for a delay never below zero, so the
        // total wait is about attempts × delay plus call time. Accepted and in-process statuses
        // fall through to the next attempt.
        for (var attempt = 0; attempt < Math.Max(1, options.ResultPollAttempts); attempt++)
        {
            await Task.Delay(Math.Max(0, options.ResultPollMilliseconds), ct);
            var application = await ResultAsync(settings, credentials, ticket.Value!.ApplicationId, ct);
            if (!application.Succeeded) return application;
            switch (StatusOf(application.Value!))
            {
                case MercuryApplicationStatus.Completed:
                    // A completed application without a result gives an empty result element, so
                    // callers find no items rather than null.
                    return application.Value!.Element(App + "result") ?? new XElement(App + "result");
                case MercuryApplicationStatus.Rejected:
                    var errors = ErrorsOf(application.Value!);
                    // The error code is that of the first reported error, or REJECTED when there
                    // are none. All messages are joined with "; ".
                    return new RegulatoryError(RegulatoryErrorKind.Refused, errors.FirstOrDefault()?.Code ?? "REJECTED",
                        "Меркурий отклонил запрос: " + string.Join("; ", errors.Select(e => e.Message))) { System = System };
            }
        }
        // The application id is not returned here, so a retry submits a new read application.
        return new RegulatoryError(RegulatoryErrorKind.Unavailable, "VETIS_RESULT_PENDING",
            "ВетИС.API ещё обрабатывает запрос — повторим позже.") { System = System };
    }

    /// <summary>Данные заявки на чтение: localTransactionId, инициатор (логин пользователя ВетИС) и условия.</summary>
    private static XElement ReadRequest(string name, MercurySettings settings, params object?[] content) =>
        new(Merc + name,
            new XElement(Merc + "localTransactionId", "read-" + Guid.NewGuid().ToString("N")),
            new XElement(Merc + "initiator", new XElement(Vd + "login", settings.InitiatorLogin)),
            content);

    /// <summary>
    /// count is written before offset inside listOptions.
    /// </summary>
    private static XElement ListOptions(int offset, int count) =>
        new(Bs + "listOptions", new XElement(Bs + "count", count), new XElement(Bs + "offset", offset));

    // ----------------------------------------------------------------- the two SOAP operations

    private async Task<RegulatoryResult<MercuryApplicationTicket>> SubmitAsync(
        MercurySettings settings, VetIsCredentials credentials, XElement data, bool applies, CancellationToken ct)
    {
        // The application carries the service id, the business entity GUID as issuer, the clock's
        // current time as issue date, and the given data.
        var application = await CallAsync(settings, credentials, "submitApplicationRequest", new XElement(Ws + "submitApplicationRequest",
            new XElement(Ws + "apiKey", credentials.ApiKey),
            new XElement(App + "application",
                new XElement(App + "serviceId", MercurySettings.ServiceId),
                new XElement(App + "issuerId", settings.BusinessEntityGuid),
                new XElement(App + "issueDate", Iso(_clock.UtcNow)),
                new XElement(App + "data", data))), applies, ct);
        if (!application.Succeeded) return application.Error!;
        // The application id is read from the application element in the response.
        var id = Text(application.Value, App + "applicationId");
        // Без номера заявку не отследить, а принята она могла быть.
        if (string.IsNullOrEmpty(id)) return Invalid("ВетИС.API не вернул номер заявки.", applies);
        // The ticket's status is whatever the submit response reports, usually not yet completed.
        return new MercuryApplicationTicket(id, StatusOf(application.Value!));
    }

    /// <summary>
    /// The SOAPAction name differs from the body element name, and applies is false because polling
    /// changes nothing.
    /// </summary>
    private Task<RegulatoryResult<XElement>> ResultAsync(MercurySettings settings, VetIsCredentials credentials, string applicationId, CancellationToken ct) =>
        CallAsync(settings, credentials, "receiveApplicationResult", new XElement(Ws + "receiveApplicationResultRequest",
            new XElement(Ws + "apiKey", credentials.ApiKey),
            new XElement(Ws + "issuerId", settings.BusinessEntityGuid),
            new XElement(Ws + "applicationId", applicationId)), false, ct);

    /// <summary>
    /// Один SOAP-вызов; ответ — его app:application. <paramref name="applies"/>: запрос меняет
    /// данные Меркурия, так что ответ, потерянный в пути, помечается «могло примениться».
    /// </summary>
    private async Task<RegulatoryResult<XElement>> CallAsync(MercurySettings settings, VetIsCredentials credentials, string action,
        XElement request, bool applies, CancellationToken ct)
    {
        // Declaring the prefixes on the envelope makes the nested ws and app elements use them.
        // Other namespaces are declared by XElement where they first appear.
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soapenv", Soap),
            new XAttribute(XNamespace.Xmlns + "ws", Ws),
            new XAttribute(XNamespace.Xmlns + "app", App),
            new XElement(Soap + "Header"),
            new XElement(Soap + "Body", request));
        // The endpoint is trimmed and any trailing slash removed before ServicePath is appended.
        // Endpoint! relies on Ready having rejected a blank endpoint.
        using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint(settings)!.Trim().TrimEnd('/') + MercurySettings.ServicePath)
        {
            Content = new StringContent("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting),
                Encoding.UTF8, "text/xml"),
        };
        // The SOAPAction value is sent inside double quotes.
        message.Headers.TryAddWithoutValidation("SOAPAction", $"\"{action}\"");
        // Basic authentication carries login:password encoded as UTF-8 and then Base64.
        message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.Login}:{credentials.Password}")));

        HttpStatusCode status;
        string text;
        try
        {
            // The timeout is at least one second and covers both sending and reading the body. The
            // linked source still honours the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _options().TimeoutSeconds)));
            using var response = await _http.SendAsync(message, timeout.Token);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (HttpRequestException e)
        {
            // A network failure keeps the applies flag, because the request may have been
            // processed before the connection dropped.
            return RegulatoryError.NetworkFailure(System, e.Message) with { MayHaveBeenApplied = applies };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new RegulatoryError(RegulatoryErrorKind.Unavailable, "TIMEOUT", "ВетИС.API не ответил вовремя.")
                { System = System, MayHaveBeenApplied = applies };
        }

        // 401 and 403 are mapped before the body is parsed, and neither is marked as possibly
        // applied.
        if (status == HttpStatusCode.Unauthorized)
            return RegulatoryError.AuthRequired(System, "ВетИС.API не принял логин и пароль пользователя API.");
        if (status == HttpStatusCode.Forbidden)
            return RegulatoryError.Forbidden(System, "ВетИС.API: у пользователя API нет доступа к сервису.");
        XElement? body;
        try
        {
            // The body is the first child of soap:Body. Text that is not XML gives null, and the
            // status checks below handle that case.
            body = XDocument.Parse(text).Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
        }
        catch (XmlException)
        {
            body = null;
        }
        // The fault check comes before the status checks, so a fault sent with a 500 is mapped by
        // its detail. Only faults of kind Unavailable carry the applies flag.
        if (body?.Name == Soap + "Fault")
        {
            var fault = Fault(body);
            return fault.Kind == RegulatoryErrorKind.Unavailable ? fault with { MayHaveBeenApplied = applies } : fault;
        }
        // 5xx responses are Unavailable and may have been applied, while other 4xx responses are
        // Refused and are not.
        if ((int)status >= 500)
            return new RegulatoryError(RegulatoryErrorKind.Unavailable, $"VETIS_{(int)status}", $"ВетИС.API ответил {(int)status}.")
                { System = System, MayHaveBeenApplied = applies };
        if ((int)status >= 400)
            return new RegulatoryError(RegulatoryErrorKind.Refused, $"VETIS_{(int)status}", $"ВетИС.API отклонил запрос ({(int)status}).") { System = System };
        // A successful response must contain app:application; anything else is an invalid
        // response.
        if (body?.Element(App + "application") is { } application) return application;
        return Invalid("Ответ ВетИС.API не содержит заявки.", applies);
    }

    /// <summary>SOAP Fault: вид ошибки — по элементу detail (accessDeniedFault, applicationNotFoundFault…).</summary>
    private RegulatoryError Fault(XElement fault)
    {
        // The faultstring and the first child of detail are found by local name. Access denied
        // maps to Forbidden, not found to Refused, no detail or an internal error to Unavailable,
        // and any other detail to Refused using the detail name as the code.
        var message = fault.Elements().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value.Trim() ?? "SOAP Fault";
        var kind = fault.Elements().FirstOrDefault(e => e.Name.LocalName == "detail")?.Elements().FirstOrDefault()?.Name.LocalName;
        return kind switch
        {
            "accessDeniedFault" => RegulatoryError.Forbidden(System, "ВетИС.API отказал в доступе: " + message, message),
            "applicationNotFoundFault" => new RegulatoryError(RegulatoryErrorKind.Refused, "APPLICATION_NOT_FOUND",
                "Заявка не найдена (applicationNotFoundFault)", message) { System = System },
            null or "internalServiceErrorFault" => new RegulatoryError(RegulatoryErrorKind.Unavailable, "VETIS_INTERNAL",
                "Внутренняя ошибка ВетИС.API: " + message, message) { System = System },
            _ => new RegulatoryError(RegulatoryErrorKind.Refused, kind, "ВетИС.API отклонил запрос: " + message, message) { System = System },
        };
    }

    // ----------------------------------------------------------------- vd:VetDocument, vd:StockEntry

    private static MercuryVetDocument VetDocumentOf(XElement vetDocument)
    {
        // Missing parts give nulls or empty strings rather than errors, so a sparse document still
        // maps.
        var consignment = vetDocument.Element(Vd + "certifiedConsignment");
        var batch = consignment?.Element(Vd + "batch");
        var item = batch?.Element(Vd + "productItem");
        // Товарно-транспортная накладная — referencedDocument вида 1.
        var waybill = vetDocument.Elements(Vd + "referencedDocument").FirstOrDefault(r => Text(r, Vd + "type") == "1");
        // Enum parsing ignores case. An unrecognised type becomes Incoming and an unrecognised
        // status becomes Created, and a missing volume reads as 0.
        return new MercuryVetDocument(
            Uuid: Text(vetDocument, Bs + "uuid") ?? "",
            Type: Enum.TryParse<MercuryVetDocumentType>(Text(vetDocument, Vd + "vetDType"), true, out var type) ? type : MercuryVetDocumentType.Incoming,
            Status: Enum.TryParse<MercuryVetDocumentStatus>(Text(vetDocument, Vd + "vetDStatus"), true, out var status) ? status : MercuryVetDocumentStatus.Created,
            Number: Text(vetDocument, Vd + "issueNumber") ?? "",
            IssueDate: Day(Text(vetDocument, Vd + "issueDate")),
            Consignor: PartyOf(consignment?.Element(Vd + "consignor")),
            Consignee: PartyOf(consignment?.Element(Vd + "consignee")),
            ProductGuid: GuidOf(batch?.Element(Vd + "product")),
            SubProductGuid: GuidOf(batch?.Element(Vd + "subProduct")),
            ProductItemGuid: GuidOf(item),
            ProductItemGtin: Text(item, Dt + "globalID"),
            ProductName: Text(item, Dt + "name"),
            Volume: Number(Text(batch, Vd + "volume")),
            Unit: Text(batch?.Element(Vd + "unit"), Dt + "name") ?? "",
            UnitGuid: GuidOf(batch?.Element(Vd + "unit")),
            ProductionDate: ComplexDate(batch?.Element(Vd + "dateOfProduction")),
            ExpiryDate: ComplexDate(batch?.Element(Vd + "expiryDate")),
            BatchId: Text(batch, Vd + "batchID"),
            WaybillNumber: Text(waybill, Vd + "issueNumber"),
            WaybillDate: Day(Text(waybill, Vd + "issueDate")),
            SourceStockEntryGuid: GuidOf(vetDocument.Element(Vd + "sourceStockEntry")));
    }

    private MercuryStockEntry StockEntryOf(XElement entry, string enterpriseGuid)
    {
        // This is an instance method because UpdatedAt falls back to the clock's current time.
        var batch = entry.Element(Vd + "batch");
        var item = batch?.Element(Vd + "productItem");
        // Неактивная версия: последняя — запись израсходована, не последняя — заменена новой.
        var status = Text(entry, Bs + "active") != "false" ? MercuryStockEntryStatus.Active
            : Text(entry, Bs + "last") == "false" ? MercuryStockEntryStatus.Superseded : MercuryStockEntryStatus.Consumed;
        // An entry is active unless bs:active is exactly "false". An inactive entry with last
        // "false" is Superseded; one with last missing or "true" is Consumed.
        // SourceVetDocumentGuid is always null here.
        return new MercuryStockEntry(
            EnterpriseGuid: enterpriseGuid,
            StockEntryGuid: Text(entry, Bs + "guid") ?? "",
            StockEntryUuid: Text(entry, Bs + "uuid") ?? "",
            ProductGuid: GuidOf(batch?.Element(Vd + "product")) ?? "",
            SubProductGuid: GuidOf(batch?.Element(Vd + "subProduct")),
            ProductItemGuid: GuidOf(item),
            Quantity: Number(Text(batch, Vd + "volume")),
            Unit: Text(batch?.Element(Vd + "unit"), Dt + "name") ?? "",
            ProductionDate: ComplexDate(batch?.Element(Vd + "dateOfProduction")),
            ExpiryDate: ComplexDate(batch?.Element(Vd + "expiryDate")),
            SourceVetDocumentGuid: null,
            SourceVetDocumentUuid: Text(entry.Element(Vd + "vetDocument"), Bs + "uuid"),
            Status: status,
            UpdatedAt: Stamp(Text(entry, Bs + "updateDate")) ?? _clock.UtcNow,
            EntryNumber: Text(entry, Vd + "entryNumber"),
            BatchId: Text(batch, Vd + "batchID"),
            ProductName: Text(item, Dt + "name"),
            UnitGuid: GuidOf(batch?.Element(Vd + "unit")),
            CreatedAt: Stamp(Text(entry, Bs + "createDate")));
    }

    /// <summary>
    /// A missing party, entity or enterprise yields empty strings, never null fields.
    /// </summary>
    private static MercuryParty PartyOf(XElement? party)
    {
        var entity = party?.Element(Dt + "businessEntity");
        return new MercuryParty(Text(entity, Dt + "name") ?? "", GuidOf(entity) ?? "", Text(entity, Dt + "inn") ?? "",
            GuidOf(party?.Element(Dt + "enterprise")) ?? "");
    }

    // ----------------------------------------------------------------- helpers

    private static MercuryApplicationStatus StatusOf(XElement application) => Text(application, App + "status") switch
    {
        "COMPLETED" => MercuryApplicationStatus.Completed,
        "REJECTED" => MercuryApplicationStatus.Rejected,
        "ACCEPTED" => MercuryApplicationStatus.Accepted,
        _ => MercuryApplicationStatus.InProcess,
    };

    /// <summary>
    /// Each error keeps its code attribute, or "" if absent, and its trimmed text. A missing errors
    /// element gives an empty list.
    /// </summary>
    private static List<MercuryApplicationError> ErrorsOf(XElement application) =>
        application.Element(App + "errors")?.Elements(App + "error")
            .Select(e => new MercuryApplicationError((string?)e.Attribute("code") ?? "", e.Value.Trim())).ToList() ?? [];

    private const string CredentialsProblem =
        "Ключ API или пароль ВетИС не удалось прочитать — сохраните их заново в «Настройка → Меркурий».";

    /// <summary>
    /// Checks run in order: provider mismatch, then settings.Validate, then the endpoint for the
    /// chosen environment. IsConfigured, TestConnectionAsync and Ready all rely on this list.
    /// </summary>
    private static List<string> Problems(MercurySettings settings)
    {
        var problems = new List<string>();
        if (!string.Equals(settings.Provider, ProviderName, StringComparison.OrdinalIgnoreCase))
            problems.Add("Выбран другой провайдер Меркурия.");
        problems.AddRange(settings.Validate());
        if (string.IsNullOrWhiteSpace(Endpoint(settings)))
            problems.Add("Укажите адрес ВетИС.API для окружения «" + settings.Environment + "».");
        return problems;
    }

    /// <summary>Адрес окружения: production — боевой, иначе тестовый.</summary>
    private static string? Endpoint(MercurySettings settings) =>
        string.Equals(settings.Environment, "production", StringComparison.OrdinalIgnoreCase) ? settings.ProductionEndpoint : settings.TestEndpoint;

    /// <summary>
    /// Settings are read once and passed along, so one operation uses a single consistent snapshot,
    /// including across all its pages.
    /// </summary>
    private RegulatoryResult<(MercurySettings Settings, VetIsCredentials Credentials)> Ready()
    {
        var settings = _settings();
        var problems = Problems(settings);
        if (problems.Count > 0) return NotConfigured(problems);
        if (_credentials() is not { } credentials) return NotConfigured([CredentialsProblem]);
        return RegulatoryResult<(MercurySettings, VetIsCredentials)>.Ok((settings, credentials));
    }

    private RegulatoryError NotConfigured(IEnumerable<string> problems) =>
        RegulatoryError.NotConfigured(System, "ВетИС.API не настроен: " + string.Join(" ", problems));

    /// <summary>
    /// Invalid responses are Unavailable. The caller decides whether the request may have been
    /// applied.
    /// </summary>
    private RegulatoryError Invalid(string message, bool mayHaveBeenApplied) =>
        new(RegulatoryErrorKind.Unavailable, "VETIS_INVALID_RESPONSE", message) { System = System, MayHaveBeenApplied = mayHaveBeenApplied };

    /// <summary>
    /// The value is trimmed, and a missing parent or child gives null.
    /// </summary>
    private static string? Text(XElement? parent, XName name) => parent?.Element(name)?.Value.Trim();

    private static string? GuidOf(XElement? reference) => Text(reference, Bs + "guid");

    /// <summary>
    /// Missing or unparsable text reads as 0, not null.
    /// </summary>
    private static decimal Number(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// Text longer than ten characters is cut to its first ten, the date part of a timestamp,
    /// before parsing.
    /// </summary>
    private static DateOnly? Day(string? s) =>
        DateOnly.TryParse(s is { Length: > 10 } ? s[..10] : s, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Missing or unparsable text gives null, and StockEntryOf then falls back as needed.
    /// </summary>
    private static DateTimeOffset? Stamp(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>Дата ВетИС (firstDate: year, month, day).</summary>
    private static DateOnly? ComplexDate(XElement? date)
    {
        // All three of year, month and day must parse as integers; otherwise the result is null.
        var first = date?.Element(Vd + "firstDate");
        return int.TryParse(Text(first, Dt + "year"), out var y) && int.TryParse(Text(first, Dt + "month"), out var m)
               && int.TryParse(Text(first, Dt + "day"), out var d) ? new DateOnly(y, m, d) : null;
    }

    /// <summary>
    /// Milliseconds and the offset are always included, so the clock's UTC time ends in "+00:00".
    /// </summary>
    private static string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
}
