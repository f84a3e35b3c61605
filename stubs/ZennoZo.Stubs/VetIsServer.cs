// Stands in for ВетИС.API (Меркурий, service mercury-g2b.service:2.1) under /vetis: the SOAP 1.1 application
// management service at /vetis/platform/services/2.1/ApplicationManagementService. Envelope, namespaces and
// element names follow ВетИС.API's public description: ws-definitions submitApplicationRequest /
// receiveApplicationResultRequest with apiKey, application{serviceId, issuerId, issueDate, data} and
// applicationId; application statuses ACCEPTED, IN_PROCESS, COMPLETED, REJECTED; faults accessDeniedFault,
// incorrectRequestFault, applicationNotFoundFault, unknownServiceIdFault, unsupportedApplicationDataTypeFault;
// the data and result elements of the Mercury g2b applications v2 schema (processIncomingConsignment,
// prepareOutgoingConsignment, withdrawVetDocument, resolveDiscrepancy, getVetDocumentChangesList,
// getVetDocumentByUuid, getStockEntryList, getStockEntryByGuid) with vd:VetDocument and vd:StockEntry.
// Requests are read by local element names. Business entities, enterprises, ВСД and stock entries come
// from the "vetis" data section; a submitted application is applied to them at once and answered
// IN_PROCESS for "pollsInProcess" polls, then COMPLETED with its result or REJECTED with its errors.
// Error codes MERC24008/24009/24091/14105 are those ZennoZo.Adapters.Mercury's fake uses; MERC10xxx are the stand-in's own.
// The agent points Mercury TestEndpoint at http://127.0.0.1:PORT/vetis (ServicePath appended), with the API
// login/password (HTTP Basic), apiKey and initiator login of the data section and an issuer (business
// entity) and enterprise GUIDs from its "businessEntities".
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using System.Text.Json.Nodes;

namespace ZennoZo.Stubs;

/// <summary>ВетИС.API stand-in over the "vetis" section: credentials, businessEntities, vetDocuments, stockEntries.</summary>
public static class VetIsServer
{
    public const string ServicePath = "/platform/services/2.1/ApplicationManagementService";
    public const string ServiceId = "mercury-g2b.service:2.1";

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/",
        Ws = "http://api.vetrf.ru/schema/cdm/application/ws-definitions",
        App = "http://api.vetrf.ru/schema/cdm/application",
        Merc = "http://api.vetrf.ru/schema/cdm/mercury/g2b/applications/v2",
        Vd = "http://api.vetrf.ru/schema/cdm/mercury/vet-document/v2",
        Bs = "http://api.vetrf.ru/schema/cdm/base",
        Dt = "http://api.vetrf.ru/schema/cdm/dictionary/v2";

    /// <summary>Product data of a ВСД or a stock entry (vd:Batch).</summary>
    private sealed record Batch(string? ProductType, string? ProductGuid, string? SubProductGuid, string? ProductItemGuid, string? Gtin,
        string? ProductName, decimal Volume, string? UnitGuid, string? UnitName, DateOnly? Produced, DateOnly? Expiry, string? BatchId);

    private sealed record Party(string BusinessEntity, string Enterprise);

    private sealed record VetDoc(string Uuid, string Number, DateOnly IssueDate, string Status, Party Consignor, Party Consignee, Batch Batch,
        string? WaybillNumber, DateOnly? WaybillDate, string? SourceStockEntry, bool Returnable, DateTimeOffset Updated);

    private sealed record Entry(string Guid, string Uuid, string Enterprise, string Number, Batch Batch, string? VetDocument, bool Active,
        DateTimeOffset Created, DateTimeOffset Updated, string? Previous);

    private sealed class Application
    {
        public required string Id, Issuer, IssueDate;
        public DateTimeOffset Received;
        public int PollsLeft;
        public XElement? Result;
        public List<(string Code, string Message)> Errors = [];
    }

    private sealed class State
    {
        public readonly object Gate = new();
        public required JsonObject Data;
        public readonly Dictionary<string, VetDoc> Docs = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<Entry> Entries = []; // every version, newest last
        public readonly Dictionary<string, Application> Apps = new();
        public int Numbers;
        public Entry? Current(string guid) => Entries.LastOrDefault(e => e.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase));
        public IEnumerable<JsonObject> Entities => (Data["businessEntities"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
        public JsonObject? Entity(string? guid) => Entities.FirstOrDefault(b => S(b, "guid") == guid);
        public bool Owns(string issuer, string? enterprise)
            => (Entity(issuer)?["enterprises"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Any(e => S(e, "guid") == enterprise);
        public JsonObject? Enterprise(string? guid) => Entities.SelectMany(b => (b["enterprises"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            .FirstOrDefault(e => S(e, "guid") == guid);
    }

    public static void Map(RouteGroupBuilder group, JsonObject section)
    {
        var st = Load(section);
        group.MapPost(ServicePath, async (HttpContext ctx) =>
        {
            XElement? request;
            try { request = (await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted)).Root?.Element(Soap + "Body")?.Elements().FirstOrDefault(); }
            catch (System.Xml.XmlException e) { return Fault("soap:Client", "incorrectRequestFault", "Запрос не является XML: " + e.Message); }
            // The service sits behind HTTP Basic authentication with the API user's login and password.
            var basic = $"{S(section, "login")}:{S(section, "password")}";
            if (ctx.Request.Headers.Authorization.ToString() != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(basic)))
                return Results.Text("Unauthorized", "text/plain", statusCode: 401);
            if (request is null) return Fault("soap:Client", "incorrectRequestFault", "Пустое тело SOAP.");
            if (Val(request, "apiKey") != S(section, "apiKey")) return Fault("soap:Client", "accessDeniedFault", "Неверный apiKey.");
            lock (st.Gate)
                return request.Name.LocalName switch
                {
                    "submitApplicationRequest" => Submit(st, request),
                    "receiveApplicationResultRequest" => Receive(st, request),
                    var other => Fault("soap:Client", "incorrectRequestFault", $"Операция {other} не поддерживается.")
                };
        });
    }

    // ---------------------------------------------------------------- the two operations

    private static IResult Submit(State st, XElement request)
    {
        var app = request.Elements().FirstOrDefault(e => e.Name.LocalName == "application");
        if (app is null) return Fault("soap:Client", "incorrectRequestFault", "Нет элемента application.");
        if (Val(app, "serviceId") != ServiceId) return Fault("soap:Client", "unknownServiceIdFault", $"Неизвестный serviceId {Val(app, "serviceId")}.");
        var issuer = Val(app, "issuerId") ?? "";
        if (st.Entity(issuer) is null) return Fault("soap:Client", "accessDeniedFault", $"Хозяйствующий субъект {issuer} не найден.");
        var data = app.Elements().FirstOrDefault(e => e.Name.LocalName == "data")?.Elements().FirstOrDefault();
        Func<State, string, XElement, object>? apply = data?.Name.LocalName switch
        {
            "processIncomingConsignmentRequest" => ProcessIncoming,
            "prepareOutgoingConsignmentRequest" => PrepareOutgoing,
            "withdrawVetDocumentRequest" => Withdraw,
            "resolveDiscrepancyRequest" => ResolveDiscrepancy,
            "getVetDocumentChangesListRequest" => VetDocumentList,
            "getVetDocumentByUuidRequest" => VetDocumentByUuid,
            "getStockEntryListRequest" => StockEntryList,
            "getStockEntryByGuidRequest" => StockEntryBy,
            _ => null
        };
        if (apply is null) return Fault("soap:Client", "unsupportedApplicationDataTypeFault", $"Тип заявки {data?.Name.LocalName ?? "(нет data)"} не поддерживается.");
        var a = new Application
        {
            Id = Guid.NewGuid().ToString(), Issuer = issuer, IssueDate = Val(app, "issueDate") ?? "", Received = DateTimeOffset.UtcNow,
            PollsLeft = (int?)st.Data["pollsInProcess"] ?? 1
        };
        var initiators = (st.Data["initiators"] as JsonArray)?.Select(n => n?.ToString()).ToList();
        var initiator = data!.Elements().FirstOrDefault(e => e.Name.LocalName == "initiator") is { } i ? Val(i, "login") : null;
        if (string.IsNullOrEmpty(Val(data, "localTransactionId")))
            a.Errors.Add(("MERC10001", "Не указан localTransactionId."));
        else if (initiators is not null && !initiators.Contains(initiator))
            a.Errors.Add(("MERC10002", $"Пользователь {initiator} не найден или не связан с хозяйствующим субъектом."));
        else
            switch (apply(st, issuer, data))
            {
                case XElement result: a.Result = result; break;
                case List<(string, string)> errors: a.Errors = errors; break;
            }
        st.Apps[a.Id] = a;
        return Envelope(new XElement(Ws + "submitApplicationResponse", Head(a, "ACCEPTED")));
    }

    private static IResult Receive(State st, XElement request)
    {
        if (Val(request, "applicationId") is not { } id || !st.Apps.TryGetValue(id, out var a) || a.Issuer != Val(request, "issuerId"))
            return Fault("soap:Client", "applicationNotFoundFault", "Заявка не найдена.");
        if (a.PollsLeft > 0)
        {
            a.PollsLeft--;
            return Envelope(new XElement(Ws + "receiveApplicationResultResponse", Head(a, "IN_PROCESS")));
        }
        var head = Head(a, a.Errors.Count > 0 ? "REJECTED" : "COMPLETED");
        head.Add(new XElement(App + "prdcRsltDate", Iso(DateTimeOffset.UtcNow)));
        head.Add(a.Errors.Count > 0
            ? new XElement(App + "errors", a.Errors.Select(e => new XElement(App + "error", new XAttribute("code", e.Code), e.Message)))
            : new XElement(App + "result", a.Result));
        return Envelope(new XElement(Ws + "receiveApplicationResultResponse", head));
    }

    private static XElement Head(Application a, string status) => new(App + "application",
        new XElement(App + "applicationId", a.Id), new XElement(App + "status", status), new XElement(App + "serviceId", ServiceId),
        new XElement(App + "issuerId", a.Issuer), new XElement(App + "issueDate", a.IssueDate), new XElement(App + "rcvDate", Iso(a.Received)));

    // ---------------------------------------------------------------- applications that change the register

    /// <summary>Гашение: the incoming ВСД is utilized into a stock entry of the consignee; what is not accepted goes back on a returnable ВСД.</summary>
    private static object ProcessIncoming(State st, string issuer, XElement data)
    {
        var uuid = Find(data, "vetCertificate") is { } vc ? Val(vc, "uuid") : null;
        if (uuid is null || !st.Docs.TryGetValue(uuid, out var doc)) return Err("MERC24008", $"Ветеринарный документ {uuid} не найден.");
        if (!st.Owns(issuer, doc.Consignee.Enterprise) || PartyOf(Find(data, "consignee"))?.Enterprise is { Length: > 0 } to && to != doc.Consignee.Enterprise)
            return Err("MERC10003", "Получатель ВСД — не площадка этого хозяйствующего субъекта.");
        if (doc.Status != "CONFIRMED") return Err("MERC14105", $"Ветеринарный документ в статусе {doc.Status} — погасить нельзя.");
        var decision = Val(data, "decision") ?? "ACCEPT_ALL";
        var accepted = decision == "RETURN_ALL" ? 0 : Dec(Find(data, "consignment") is { } c ? Val(c, "volume") : null) ?? doc.Batch.Volume;
        if (accepted > doc.Batch.Volume || accepted < 0) return Err("MERC24091", $"Принимаемый объём {accepted} больше объёма ВСД {doc.Batch.Volume}.");
        var now = DateTimeOffset.UtcNow;
        st.Docs[uuid] = doc with { Status = "UTILIZED", Updated = now };
        var result = new XElement(Merc + "processIncomingConsignmentResponse");
        if (accepted > 0)
        {
            var entry = new Entry(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), doc.Consignee.Enterprise, $"{++st.Numbers}",
                doc.Batch with { Volume = accepted }, uuid, true, now, now, null);
            st.Entries.Add(entry);
            result.Add(StockEntryXml(Merc + "stockEntry", entry));
        }
        if (accepted < doc.Batch.Volume)
        {
            var back = NewDoc(st, doc.Consignee, doc.Consignor, doc.Batch with { Volume = doc.Batch.Volume - accepted }, doc.WaybillNumber, doc.WaybillDate, null, now) with { Returnable = true };
            st.Docs[back.Uuid] = back;
            result.Add(VetDocXml(st, Merc + "vetDocument", back, doc.Consignee.Enterprise));
        }
        return result;
    }

    /// <summary>Оформление отгрузки: each consignment is written off its source entry (the sum per entry checked) and gets its own ВСД.</summary>
    private static object PrepareOutgoing(State st, string issuer, XElement data)
    {
        var consignor = PartyOf(Find(data, "consignor"));
        var consignee = PartyOf(Find(data, "consignee"));
        if (consignor is null || !st.Owns(issuer, consignor.Enterprise)) return Err("MERC10003", "Отправитель — не площадка этого хозяйствующего субъекта.");
        if (consignee is null || st.Enterprise(consignee.Enterprise) is null) return Err("MERC10004", "Получатель (площадка) не найден.");
        var lines = Find(data, "delivery")?.Elements().Where(e => e.Name.LocalName == "consignment")
            .Select(c => (Source: Find(c, "sourceStockEntry"), Volume: Dec(Val(c, "volume")) ?? 0)).ToList() ?? [];
        if (lines.Count == 0) return Err("MERC10005", "Нет ни одной партии (consignment).");
        var errors = new List<(string, string)>();
        foreach (var group in lines.GroupBy(l => Val(l.Source, "guid") ?? st.Entries.FirstOrDefault(e => e.Uuid == Val(l.Source, "uuid"))?.Guid ?? ""))
        {
            var current = st.Current(group.Key);
            if (current is null || !current.Active || current.Enterprise != consignor.Enterprise)
                errors.Add(("MERC24008", $"Запись журнала {group.Key} не найдена."));
            else if (group.Any(l => Val(l.Source, "uuid") is { } u && u != current.Uuid))
                errors.Add(("MERC24009", $"Указана неактуальная версия записи журнала {group.Key}."));
            else if (group.Sum(l => l.Volume) > current.Batch.Volume || group.Any(l => l.Volume <= 0))
                errors.Add(("MERC24091", $"Объём {group.Sum(l => l.Volume)} больше остатка {current.Batch.Volume} или не положителен."));
        }
        if (errors.Count > 0) return errors;
        var waybill = Find(data, "waybill");
        var now = DateTimeOffset.UtcNow;
        var result = new XElement(Merc + "prepareOutgoingConsignmentResponse");
        foreach (var group in lines.GroupBy(l => Val(l.Source, "guid") ?? st.Entries.First(e => e.Uuid == Val(l.Source, "uuid")).Guid))
        {
            var source = st.Current(group.Key)!;
            var rest = source.Batch.Volume - group.Sum(l => l.Volume);
            var next = source with { Uuid = Guid.NewGuid().ToString(), Batch = source.Batch with { Volume = rest }, Active = rest > 0, Updated = now, Previous = source.Uuid };
            st.Entries.Add(next);
            result.Add(StockEntryXml(Merc + "stockEntry", next));
            foreach (var line in group)
            {
                var doc = NewDoc(st, consignor, consignee, source.Batch with { Volume = line.Volume }, Val(waybill, "issueNumber"),
                    Date(Val(waybill, "issueDate")), source.Guid, now);
                st.Docs[doc.Uuid] = doc;
                result.Add(VetDocXml(st, Merc + "vetDocument", doc, consignor.Enterprise));
            }
        }
        return result;
    }

    /// <summary>Аннулирование ВСД: a confirmed ВСД of the issuer's enterprise is withdrawn and its volume goes back to its source entry.</summary>
    private static object Withdraw(State st, string issuer, XElement data)
    {
        var uuid = Val(data, "vetDocumentId");
        if (uuid is null || !st.Docs.TryGetValue(uuid, out var doc)) return Err("MERC24008", $"Ветеринарный документ {uuid} не найден.");
        if (!st.Owns(issuer, doc.Consignor.Enterprise)) return Err("MERC10003", "Аннулировать может только отправитель ВСД.");
        if (doc.Status != "CONFIRMED") return Err("MERC14105", $"Ветеринарный документ в статусе {doc.Status} — аннулировать нельзя.");
        var now = DateTimeOffset.UtcNow;
        st.Docs[uuid] = doc = doc with { Status = "WITHDRAWN", Updated = now };
        var result = new XElement(Merc + "withdrawVetDocumentResponse", VetDocXml(st, Merc + "vetDocument", doc, doc.Consignor.Enterprise));
        if (doc.SourceStockEntry is { } guid && st.Current(guid) is { } source)
        {
            var restored = source with
            {
                Uuid = Guid.NewGuid().ToString(), Batch = source.Batch with { Volume = source.Batch.Volume + doc.Batch.Volume },
                Active = true, Updated = now, Previous = source.Uuid
            };
            st.Entries.Add(restored);
            result.Add(StockEntryXml(Merc + "stockEntry", restored));
        }
        return result;
    }

    /// <summary>Инвентаризация: the resulting list sets the volume of existing entries (0 closes one) or opens new ones.</summary>
    private static object ResolveDiscrepancy(State st, string issuer, XElement data)
    {
        var enterprise = Find(data, "enterprise") is { } en ? Val(en, "guid") : null;
        if (!st.Owns(issuer, enterprise)) return Err("MERC10003", $"Площадка {enterprise} — не площадка этого хозяйствующего субъекта.");
        var items = data.Descendants().Where(e => e.Name.LocalName == "resultingList").SelectMany(l => l.Elements().Where(e => e.Name.LocalName == "stockEntry")).ToList();
        if (items.Count == 0) return Err("MERC10005", "Пустой список записей (resultingList).");
        var errors = new List<(string, string)>();
        foreach (var item in items)
        {
            var guid = Own(item, "guid");
            var current = guid is null ? null : st.Current(guid);
            if (guid is not null && (current is null || current.Enterprise != enterprise))
                errors.Add(("MERC24008", $"Запись журнала {guid} не найдена."));
            else if (current is not null && Own(item, "uuid") is { } u && u != current.Uuid)
                errors.Add(("MERC24009", $"Указана неактуальная версия записи журнала {guid}."));
            else if (Dec(Val(Find(item, "batch"), "volume")) is not >= 0)
                errors.Add(("MERC10006", "Не указан объём (batch/volume)."));
            else if (guid is null && Find(Find(item, "batch"), "product") is null)
                errors.Add(("MERC10006", "Для новой записи нужна продукция (batch/product)."));
        }
        if (errors.Count > 0) return errors;
        var now = DateTimeOffset.UtcNow;
        var list = new XElement(Merc + "stockEntryList");
        foreach (var item in items)
        {
            var batch = Find(item, "batch")!;
            var volume = Dec(Val(batch, "volume"))!.Value;
            var next = Own(item, "guid") is { } guid && st.Current(guid) is { } current
                ? current with { Uuid = Guid.NewGuid().ToString(), Batch = current.Batch with { Volume = volume }, Active = volume > 0, Updated = now, Previous = current.Uuid }
                : new Entry(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), enterprise!, $"{++st.Numbers}", BatchOf(batch), null, volume > 0, now, now, null);
            st.Entries.Add(next);
            list.Add(StockEntryXml(Vd + "stockEntry", next));
        }
        return new XElement(Merc + "resolveDiscrepancyResponse", list);
    }

    // ---------------------------------------------------------------- applications that read

    private static object VetDocumentList(State st, string issuer, XElement data)
    {
        var enterprise = Val(data, "enterpriseGuid");
        if (!st.Owns(issuer, enterprise)) return Err("MERC10003", $"Площадка {enterprise} — не площадка этого хозяйствующего субъекта.");
        var (type, status) = (Val(data, "vetDocumentType"), Val(data, "vetDocumentStatus"));
        var (from, to) = Interval(data);
        var docs = st.Docs.Values.Where(d => (d.Consignee.Enterprise == enterprise && type is null or "INCOMING" or "RETURNABLE")
                                             || (d.Consignor.Enterprise == enterprise && type is null or "OUTGOING"))
            .Where(d => (type != "RETURNABLE" || d.Returnable) && (status is null || d.Status == status) && d.Updated >= from && d.Updated <= to)
            .OrderBy(d => d.Updated).ToList();
        var (offset, count) = Page(data);
        var page = docs.Skip(offset).Take(count).ToList();
        return new XElement(Merc + $"{data.Name.LocalName[..^7]}Response",
            new XElement(Vd + "vetDocumentList", new XAttribute("count", page.Count), new XAttribute("total", docs.Count), new XAttribute("offset", offset),
                page.Select(d => VetDocXml(st, Vd + "vetDocument", d, enterprise!))));
    }

    private static object VetDocumentByUuid(State st, string issuer, XElement data)
    {
        var enterprise = Val(data, "enterpriseGuid");
        return Val(data, "uuid") is { } uuid && st.Docs.TryGetValue(uuid, out var doc) && st.Owns(issuer, enterprise)
               && (doc.Consignor.Enterprise == enterprise || doc.Consignee.Enterprise == enterprise)
            ? new XElement(Merc + "getVetDocumentByUuidResponse", VetDocXml(st, Vd + "vetDocument", doc, enterprise!))
            : Err("MERC24008", "Ветеринарный документ не найден на этой площадке.");
    }

    private static object StockEntryList(State st, string issuer, XElement data)
    {
        var enterprise = Val(data, "enterpriseGuid");
        if (!st.Owns(issuer, enterprise)) return Err("MERC10003", $"Площадка {enterprise} — не площадка этого хозяйствующего субъекта.");
        // Any searchPattern in the request is ignored here, so every active entry of the
        // enterprise is listed (paged). The real getStockEntryList can narrow the list by that
        // pattern.
        var entries = st.Entries.GroupBy(e => e.Guid).Select(g => g.Last()).Where(e => e.Enterprise == enterprise && e.Active).ToList();
        var (offset, count) = Page(data);
        var page = entries.Skip(offset).Take(count).ToList();
        return new XElement(Merc + $"{data.Name.LocalName[..^7]}Response",
            new XElement(Vd + "stockEntryList", new XAttribute("count", page.Count), new XAttribute("total", entries.Count), new XAttribute("offset", offset),
                page.Select(e => StockEntryXml(Vd + "stockEntry", e))));
    }

    private static object StockEntryBy(State st, string issuer, XElement data)
    {
        var enterprise = Val(data, "enterpriseGuid");
        var entry = Val(data, "guid") is { } guid ? st.Current(guid) : null;
        return entry is not null && entry.Enterprise == enterprise && st.Owns(issuer, enterprise)
            ? new XElement(Merc + $"{data.Name.LocalName[..^7]}Response", StockEntryXml(Vd + "stockEntry", entry))
            : Err("MERC24008", "Запись журнала не найдена на этой площадке.");
    }

    // ---------------------------------------------------------------- vd:VetDocument and vd:StockEntry

    private static VetDoc NewDoc(State st, Party from, Party to, Batch batch, string? waybill, DateOnly? waybillDate, string? source, DateTimeOffset now)
        => new(Guid.NewGuid().ToString(), $"{now:yyMMdd}{++st.Numbers:D6}", DateOnly.FromDateTime(now.UtcDateTime), "CONFIRMED", from, to, batch,
            waybill, waybillDate, source, false, now);

    /// <summary>A ВСД as seen from one enterprise: vetDType INCOMING for its consignee, OUTGOING for its consignor.</summary>
    private static XElement VetDocXml(State st, XName name, VetDoc d, string viewer) => new(name,
        new XElement(Bs + "uuid", d.Uuid),
        new XElement(Vd + "issueNumber", d.Number),
        new XElement(Vd + "issueDate", d.IssueDate.ToString("yyyy-MM-dd")),
        new XElement(Vd + "vetDForm", "CERTCU1"),
        new XElement(Vd + "vetDType", d.Returnable ? "RETURNABLE" : d.Consignee.Enterprise == viewer ? "INCOMING" : "OUTGOING"),
        new XElement(Vd + "vetDStatus", d.Status),
        new XElement(Vd + "lastUpdateDate", Iso(d.Updated)),
        new XElement(Vd + "certifiedConsignment", PartyXml(st, "consignor", d.Consignor), PartyXml(st, "consignee", d.Consignee), BatchXml(d.Batch)),
        d.WaybillNumber is null ? null : new XElement(Vd + "referencedDocument",
            new XElement(Vd + "issueNumber", d.WaybillNumber),
            d.WaybillDate is { } wd ? new XElement(Vd + "issueDate", wd.ToString("yyyy-MM-dd")) : null,
            new XElement(Vd + "type", 1), new XElement(Vd + "relationshipType", 1)),
        d.SourceStockEntry is null ? null : new XElement(Vd + "sourceStockEntry", new XElement(Bs + "guid", d.SourceStockEntry)));

    private static XElement StockEntryXml(XName name, Entry e) => new(name,
        new XElement(Bs + "uuid", e.Uuid), new XElement(Bs + "guid", e.Guid), new XElement(Bs + "active", e.Active ? "true" : "false"),
        new XElement(Bs + "last", "true"), new XElement(Bs + "status", e.Active ? 100 : 200),
        new XElement(Bs + "createDate", Iso(e.Created)), new XElement(Bs + "updateDate", Iso(e.Updated)),
        e.Previous is null ? null : new XElement(Bs + "previous", e.Previous),
        new XElement(Vd + "entryNumber", e.Number), BatchXml(e.Batch),
        e.VetDocument is null ? null : new XElement(Vd + "vetDocument", new XElement(Bs + "uuid", e.VetDocument)));

    private static XElement BatchXml(Batch b) => new(Vd + "batch",
        b.ProductType is null ? null : new XElement(Vd + "productType", b.ProductType),
        b.ProductGuid is null ? null : new XElement(Vd + "product", new XElement(Bs + "guid", b.ProductGuid)),
        b.SubProductGuid is null ? null : new XElement(Vd + "subProduct", new XElement(Bs + "guid", b.SubProductGuid)),
        new XElement(Vd + "productItem", b.ProductItemGuid is null ? null : new XElement(Bs + "guid", b.ProductItemGuid),
            b.Gtin is null ? null : new XElement(Dt + "globalID", b.Gtin), new XElement(Dt + "name", b.ProductName)),
        new XElement(Vd + "volume", b.Volume.ToString(CultureInfo.InvariantCulture)),
        new XElement(Vd + "unit", b.UnitGuid is null ? null : new XElement(Bs + "guid", b.UnitGuid), b.UnitName is null ? null : new XElement(Dt + "name", b.UnitName)),
        b.Produced is { } p ? new XElement(Vd + "dateOfProduction", ComplexDate(p)) : null,
        b.Expiry is { } x ? new XElement(Vd + "expiryDate", ComplexDate(x)) : null,
        b.BatchId is null ? null : new XElement(Vd + "batchID", b.BatchId));

    /// <summary>
    /// Only firstDate with year, month and day is written. The Mercury schema's production and
    /// expiry dates can also carry an hour, a secondDate for a range or an informalDate, and this
    /// stub never emits those.
    /// </summary>
    private static XElement ComplexDate(DateOnly d) => new(Vd + "firstDate",
        new XElement(Dt + "year", d.Year), new XElement(Dt + "month", d.Month), new XElement(Dt + "day", d.Day));

    private static XElement PartyXml(State st, string role, Party p) => new(Vd + role,
        new XElement(Dt + "businessEntity", new XElement(Bs + "guid", p.BusinessEntity),
            st.Entity(p.BusinessEntity) is { } b ? new[] { new XElement(Dt + "name", S(b, "name")), new XElement(Dt + "inn", S(b, "inn")) } : null),
        new XElement(Dt + "enterprise", new XElement(Bs + "guid", p.Enterprise),
            st.Enterprise(p.Enterprise) is { } e ? new XElement(Dt + "name", S(e, "name")) : null));

    private static Party? PartyOf(XElement? x)
        => x is null ? null : new Party(Find(x, "businessEntity") is { } b ? Val(b, "guid") ?? "" : "", Find(x, "enterprise") is { } e ? Val(e, "guid") ?? "" : "");

    private static Batch BatchOf(XElement b) => new(Val(b, "productType"), Find(b, "product") is { } p ? Val(p, "guid") : null,
        Find(b, "subProduct") is { } sp ? Val(sp, "guid") : null, Find(b, "productItem") is { } pi ? Own(pi, "guid") : null,
        Val(b, "globalID"), Find(b, "productItem") is { } n ? Val(n, "name") : null, Dec(Val(b, "volume")) ?? 0,
        Find(b, "unit") is { } u ? Val(u, "guid") : null, Find(b, "unit") is { } un ? Val(un, "name") : null,
        Find(b, "dateOfProduction") is { } dp ? DateOfComplex(dp) : null, Find(b, "expiryDate") is { } ed ? DateOfComplex(ed) : null, Val(b, "batchID"));

    /// <summary>
    /// Reads the first year, month and day found under the element. An hour or a secondDate is
    /// dropped, and a date given only as informalDate becomes null, although the real schema
    /// accepts those forms.
    /// </summary>
    private static DateOnly? DateOfComplex(XElement x)
        => int.TryParse(Val(x, "year"), out var y) && int.TryParse(Val(x, "month"), out var m) && int.TryParse(Val(x, "day"), out var d) ? new DateOnly(y, m, d) : null;

    // ---------------------------------------------------------------- loading

    /// <summary>ВСД and stock entries from the data section (flat records, see sample-data.json).</summary>
    private static State Load(JsonObject section)
    {
        var st = new State { Data = section };
        var now = DateTimeOffset.UtcNow;
        Batch B(JsonObject j) => new(S(j, "productType"), S(j, "productGuid"), S(j, "subProductGuid"), S(j, "productItemGuid"), S(j, "gtin"),
            S(j, "productName"), decimal.Parse(S(j, "volume") ?? "0", CultureInfo.InvariantCulture), S(j, "unitGuid"), S(j, "unitName"),
            Date(S(j, "productionDate")), Date(S(j, "expiryDate")), S(j, "batchId"));
        foreach (var j in (section["vetDocuments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var d = new VetDoc(S(j, "uuid")!, S(j, "issueNumber") ?? "", Date(S(j, "issueDate")) ?? DateOnly.FromDateTime(now.UtcDateTime), S(j, "status") ?? "CONFIRMED",
                new Party(S(j, "consignorBusinessEntity") ?? "", S(j, "consignorEnterprise") ?? ""), new Party(S(j, "consigneeBusinessEntity") ?? "", S(j, "consigneeEnterprise") ?? ""),
                B(j), S(j, "waybillNumber"), Date(S(j, "waybillDate")), null, false, now);
            st.Docs[d.Uuid] = d;
        }
        foreach (var j in (section["stockEntries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var volume = B(j).Volume;
            st.Entries.Add(new Entry(S(j, "guid")!, S(j, "uuid") ?? Guid.NewGuid().ToString(), S(j, "enterpriseGuid")!, S(j, "entryNumber") ?? $"{++st.Numbers}",
                B(j), S(j, "vetDocumentUuid"), volume > 0, now, now, null));
        }
        st.Numbers = Math.Max(st.Numbers, st.Entries.Count);
        return st;
    }

    // ---------------------------------------------------------------- helpers

    private static IResult Envelope(XElement body) => Xml(new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "ws", Ws), new XAttribute(XNamespace.Xmlns + "app", App),
        new XAttribute(XNamespace.Xmlns + "merc", Merc), new XAttribute(XNamespace.Xmlns + "vd", Vd), new XAttribute(XNamespace.Xmlns + "bs", Bs),
        new XAttribute(XNamespace.Xmlns + "dt", Dt), new XElement(Soap + "Header"), new XElement(Soap + "Body", body)), 200);

    /// <summary>A SOAP 1.1 fault whose detail names the service's fault element (ws-definitions) with base:message.</summary>
    private static IResult Fault(string code, string fault, string message) => Xml(new XElement(Soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", new XElement(Soap + "Fault",
            new XElement("faultcode", code), new XElement("faultstring", message),
            new XElement("detail", new XElement(Ws + fault, new XElement(Bs + "message", message)))))), 500);

    private static IResult Xml(XElement root, int status)
        => Results.Text(new XDeclaration("1.0", "UTF-8", null) + Environment.NewLine + root.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", Encoding.UTF8, status);

    private static List<(string, string)> Err(string code, string message) => [(code, message)];

    /// <summary>First descendant with this local name.</summary>
    private static XElement? Find(XElement? x, string local) => x?.Descendants().FirstOrDefault(e => e.Name.LocalName == local);

    private static string? Val(XElement? x, string local) => Find(x, local)?.Value.Trim();

    /// <summary>A direct child's value (bs:guid of the entry itself, not of its product).</summary>
    private static string? Own(XElement x, string local) => x.Elements().FirstOrDefault(e => e.Name.LocalName == local)?.Value.Trim();

    private static decimal? Dec(string? s) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static DateOnly? Date(string? s) => DateOnly.TryParse(s?.Length > 10 ? s[..10] : s, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static (DateTimeOffset From, DateTimeOffset To) Interval(XElement data)
        => Find(data, "updateDateInterval") is { } i
            ? (DateTimeOffset.TryParse(Val(i, "beginDate"), CultureInfo.InvariantCulture, out var b) ? b : DateTimeOffset.MinValue,
               DateTimeOffset.TryParse(Val(i, "endDate"), CultureInfo.InvariantCulture, out var e) ? e : DateTimeOffset.MaxValue)
            : (DateTimeOffset.MinValue, DateTimeOffset.MaxValue);

    private static (int Offset, int Count) Page(XElement data)
        => Find(data, "listOptions") is { } o
            ? (int.TryParse(Val(o, "offset"), out var off) ? off : 0, Math.Clamp(int.TryParse(Val(o, "count"), out var c) ? c : 1000, 1, 1000))
            : (0, 1000);

    private static string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    private static string? S(JsonNode? node, string name)
        => node is JsonObject o && o.TryGetPropertyValue(name, out var v) && v is JsonValue jv ? jv.ToString() : null;
}
