// Stands in for Astral.ЭДО, the REST API of the ЭДО operator «Астрал» (public description:
// https://astral.ru/api/edo_c/edo_external_openapi.yaml), under /edo, for the calls ZennoZo.Adapters.Edo's AstralEdoAdapter
// makes: token and certificate sign-in, abonent, counterparties, incoming docflows, a docflow with its
// documents, the PATCH that drafts the buyer title, AttachActionSign, a new docflow, outgoing search,
// rejection and cancellation. Organisations and docflows come from the "edo" data section and change
// with the calls. Where the adapter shows no shape (error codes, the drafted title, status order) the
// public description and the ФНС УПД format (ЕД-7-26/970@) are followed.
// The agent points Edo:Astral:TestBaseUrl (Edo:Environment "test") at http://127.0.0.1:PORT/edo/, with
// Edo:Astral:AbonentId an organisation's "abonentId" and Edo:Astral:ApiToken one of "apiTokens" (or
// AuthMode "certificate": any certificate whose CMS over the challenge verifies).
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ZennoZo.Stubs;

/// <summary>Astral.ЭДО stand-in over the "edo" section: apiTokens, organizations, docflows.</summary>
public static class EdoServer
{
    static EdoServer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private sealed record Doc(string Id, string FileName, byte[] Bytes, string Kind);

    private sealed class Docflow
    {
        public required string Id, From, To, Type, Name;
        public string? Function;
        public DateTimeOffset Created;
        public required string Status;
        public Queue<string> Pending = new();
        public string? PrimaryId, SignatureId, AnswerMessage;
        public bool Answered;
        public List<Doc> Docs = [];
    }

    private sealed class State
    {
        public readonly object Gate = new();
        public readonly HashSet<string> ApiTokens = new();
        public readonly List<JsonObject> Orgs = [];
        public readonly List<Docflow> Docflows = [];
        public readonly ConcurrentDictionary<string, DateTimeOffset> Challenges = new();
        public readonly ConcurrentDictionary<string, DateTimeOffset> Access = new();
        public readonly ConcurrentDictionary<string, bool> Refresh = new();
        public JsonObject? Org(string? globalId) => Orgs.FirstOrDefault(o => S(o, "globalId") == globalId);
    }

    public static void Map(RouteGroupBuilder group, JsonObject section)
    {
        var st = Load(section);

        // — sign-in by certificate: a challenge, its attached CMS, tokens and their refresh —
        group.MapGet("/api/v2/auth/byCertificate", () =>
        {
            var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            st.Challenges[challenge] = DateTimeOffset.UtcNow.AddMinutes(5);
            return Results.Json(challenge);
        });
        group.MapPost("/api/v2/auth/byCertificate", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files["signedData"] is not { } file) return Error(400, "BadRequest", "signedData не передан.");
            var cms = new SignedCms();
            try
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                cms.Decode(ms.ToArray());
                cms.CheckSignature(verifySignatureOnly: true);
            }
            catch (CryptographicException e) { return Error(401, "InvalidSignature", "Подпись не прошла проверку.", e.Message); }
            var challenge = Encoding.UTF8.GetString(cms.ContentInfo.Content);
            if (!st.Challenges.TryRemove(challenge, out var until) || until < DateTimeOffset.UtcNow)
                return Error(401, "InvalidChallenge", "Строка для подписи неизвестна или устарела.");
            return Tokens(st);
        });
        group.MapPost("/api/v2/auth/refresh", async (HttpContext ctx) =>
        {
            var refresh = (await Body(ctx)) is JsonValue v && v.TryGetValue<string>(out var r) ? r : "";
            return st.Refresh.TryRemove(refresh, out _) ? Tokens(st) : Error(401, "InvalidRefreshToken", "Токен обновления не найден.");
        });

        // — the abonent and its counterparties —
        group.MapGet("/api/v1/abonents/{id}", (HttpContext ctx, string id) => Call(st, ctx, me =>
            S(me, "abonentId") != id ? Error(403, "Forbidden", "Нет доступа к абоненту.")
                : Results.Json(new JsonObject
                {
                    ["id"] = id, ["fullName"] = S(me, "fullName"), ["shortName"] = S(me, "shortName"), ["inn"] = S(me, "inn"),
                    ["kpp"] = S(me, "kpp"), ["globalId"] = S(me, "globalId"), ["status"] = S(me, "status") ?? "Active"
                })));
        group.MapGet("/api/v1/counterparties/globalIds", (HttpContext ctx, string inn, string? kpp) => Call(st, ctx, _ =>
            Results.Json(new JsonObject
            {
                ["data"] = Arr(st.Orgs.Where(o => S(o, "inn") == inn && (string.IsNullOrEmpty(kpp) || S(o, "kpp") == kpp))
                    .Select(o => (JsonNode?)S(o, "globalId")))
            })));
        group.MapGet("/api/v1/counterparties/contacts", (HttpContext ctx, string? filter, int? offset, int? count) => Call(st, ctx, me =>
        {
            var contacts = (me["contacts"] as JsonArray)?.Select(c => c?.ToString()).ToHashSet() ?? [];
            var found = st.Orgs.Where(o => contacts.Contains(S(o, "globalId")) && (string.IsNullOrEmpty(filter)
                || (S(o, "inn") ?? "").Contains(filter) || (S(o, "fullName") ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)));
            return Results.Json(new JsonObject
            {
                ["data"] = Arr(found.Skip(offset ?? 0).Take(count ?? 15).Select(o => (JsonNode?)new JsonObject
                {
                    ["counterparty"] = new JsonObject
                    {
                        ["inn"] = S(o, "inn"), ["kpp"] = S(o, "kpp"), ["organizationName"] = S(o, "fullName"), ["globalId"] = S(o, "globalId")
                    },
                    ["operator"] = new JsonObject { ["name"] = S(o, "operator") ?? "Астрал" }
                }))
            });
        }));

        // — docflows: lists, one docflow, its documents —
        group.MapGet("/api/v2/docflows/incoming", (HttpContext ctx, DateTimeOffset? from, int? offset, int? count) =>
            Call(st, ctx, me => List(st, me, incoming: true, from, null, offset, count)));
        group.MapGet("/api/v2/docflows/outgoing", (HttpContext ctx, DateTimeOffset? from, string? search, int? offset, int? count) =>
            Call(st, ctx, me => List(st, me, incoming: false, from, search, offset, count)));
        group.MapGet("/api/v1/docflows/{id}", (HttpContext ctx, string id) => Call(st, ctx, me => WithDocflow(st, me, id, d =>
        {
            var shown = Results.Json(new JsonObject
            {
                ["id"] = d.Id, ["name"] = d.Name, ["status"] = d.Status, ["primaryDocumentId"] = d.PrimaryId,
                ["primaryDocumentSignatureId"] = d.SignatureId, ["sendingError"] = null,
                ["answer"] = d.Answered ? new JsonObject { ["clarificationRequestMessage"] = d.AnswerMessage } : null,
                ["documents"] = Arr(d.Docs.Select(x => (JsonNode?)new JsonObject { ["id"] = x.Id, ["fileName"] = x.FileName, ["type"] = x.Kind }))
            });
            Advance(d);
            return shown;
        })));
        group.MapGet("/api/v1/docflows/documents/{documentId}", (HttpContext ctx, string documentId) => Call(st, ctx, me =>
        {
            var d = st.Docflows.FirstOrDefault(f => Party(f, me) && f.Docs.Any(x => x.Id == documentId));
            var doc = d?.Docs.First(x => x.Id == documentId);
            return doc is null ? Error(404, "NotFound", "Документ не найден.")
                : Results.File(doc.Bytes, doc.Kind.EndsWith("Signature") ? "application/pkcs7-signature" : "application/xml", doc.FileName);
        }));

        // — the buyer title: drafted by the operator from the answer, then signed by the buyer —
        group.MapMethods("/api/v3/docflows/{id}", ["PATCH"], async (HttpContext ctx, string id) =>
        {
            var body = await Body(ctx) as JsonObject;
            return Call(st, ctx, me => WithDocflow(st, me, id, d =>
            {
                if (d.To != S(me, "globalId")) return Error(403, "Forbidden", "Ответ формирует только получатель.");
                if (d.Status is not ("AwaitingRecipientResponse" or "ResponseSignatureRequired"))
                    return Error(409, "Conflict", $"Документооборот в статусе {d.Status}: ответ не требуется.");
                if (S(body, "action") != "Sign" || body?["answerTitleInfo"] is not JsonObject answer
                    || (body["signers"] as JsonArray)?.FirstOrDefault() is not JsonObject signer)
                    return Error(400, "ValidationError", "Нужны action, answerTitleInfo и signers.", null, ("answerTitleInfo", "обязательно"));
                var title = BuyerTitle(d, st, me, answer, signer);
                d.Docs.RemoveAll(x => x.Kind == "AnswerDraft");
                d.Docs.Add(title);
                d.Status = "ResponseSignatureRequired";
                return Results.File(title.Bytes, "application/xml", title.FileName);
            }));
        });
        group.MapPost("/api/v2/docflows/AttachActionSign/{reference}", async (HttpContext ctx, string reference) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var sign = await Bytes(form.Files["documentSign"]);
            return Call(st, ctx, me =>
            {
                var d = st.Docflows.FirstOrDefault(f => Party(f, me) && f.Docs.Any(x => x.Kind == "AnswerDraft" && x.Id == reference));
                if (d is null) return Error(404, "NotFound", "Действие для подписи не найдено.");
                var draft = d.Docs.First(x => x.Id == reference);
                var why = sign is null ? "не передана" : Verify(draft.Bytes, sign);
                if (why is not null) return Error(400, "ValidationError", "Подпись не прошла проверку.", null, ("documentSign", why));
                d.Docs.Remove(draft);
                d.Docs.Add(draft with { Kind = "Answer" });
                d.Docs.Add(new Doc(Guid.NewGuid().ToString(), draft.FileName + ".sig", sign!, "AnswerSignature"));
                d.Answered = true;
                d.Status = "Signed";
                d.Pending = new(["Completed"]);
                return Results.Ok();
            });
        });

        // — a new outgoing docflow from a signed file —
        group.MapPost("/api/v2/docflows", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["DocumentFile"];
            var content = await Bytes(file);
            var sign = await Bytes(form.Files["SignDocumentFile"]);
            return Call(st, ctx, me =>
            {
                if (content is null || sign is null)
                    return Error(400, "ValidationError", "Нужны DocumentFile и SignDocumentFile.", null, ("DocumentFile", "обязательно"));
                if (Verify(content, sign) is { } why)
                    return Error(400, "ValidationError", "Подпись не прошла проверку.", null, ("SignDocumentFile", why));
                XElement root;
                try { root = XDocument.Load(new MemoryStream(content)).Root!; }
                catch (System.Xml.XmlException e) { return Error(400, "ValidationError", "Файл не является XML.", e.Message); }
                var doc = root.Element("Документ");
                var header = doc?.Element("СвСчФакт");
                var number = header?.Attribute("НомерДок")?.Value ?? header?.Attribute("НомерСчФ")?.Value;
                var date = header?.Attribute("ДатаДок")?.Value ?? header?.Attribute("ДатаСчФ")?.Value;
                var buyerInn = header?.Element("СвПокуп")?.Descendants().Select(e => e.Attribute("ИННЮЛ") ?? e.Attribute("ИННФЛ")).FirstOrDefault(a => a is not null)?.Value;
                var to = root.Element("СвУчДокОбор")?.Attribute("ИдПол")?.Value is { } pol && st.Org(pol) is not null
                    ? st.Org(pol) : st.Orgs.FirstOrDefault(o => S(o, "inn") == buyerInn && o != me);
                var d = new Docflow
                {
                    Id = Guid.NewGuid().ToString(), From = S(me, "globalId")!, To = S(to, "globalId") ?? "", Type = TypeOf(doc),
                    Function = doc?.Attribute("Функция")?.Value, Name = $"{Kind(doc)} № {number} от {date}",
                    Created = DateTimeOffset.UtcNow, Status = "Created"
                };
                if (to is null || number is null)
                    return Results.Json(new JsonArray(new JsonObject
                    {
                        ["docflowId"] = null, ["draftId"] = d.Id, ["docflowStatus"] = null, ["sendStatus"] = "IsNotSent",
                        ["description"] = number is null ? "В файле нет номера документа." : "Получатель не найден среди абонентов."
                    }), statusCode: 201);
                d.Docs.Add(new Doc(Guid.NewGuid().ToString(), file!.FileName, content, "Primary"));
                d.Docs.Add(new Doc(Guid.NewGuid().ToString(), file.FileName + ".sig", sign, "PrimarySignature"));
                (d.PrimaryId, d.SignatureId) = (d.Docs[0].Id, d.Docs[1].Id);
                // The operator confirms, the recipient gets it; a stand-in counterparty answers as its data says.
                d.Pending = new(["AwaitingRecipientResponse", .. S(to, "answers") switch
                {
                    "accept" => new[] { "Completed" },
                    "reject" => ["Rejected"],
                    _ => []
                }]);
                if (S(to, "answers") == "reject") d.AnswerMessage = "Покупатель отказал в подписи: расхождения по количеству.";
                st.Docflows.Add(d);
                return Results.Json(new JsonArray(new JsonObject
                {
                    ["docflowId"] = d.Id, ["draftId"] = d.PrimaryId, ["docflowStatus"] = d.Status, ["sendStatus"] = "IsSent", ["description"] = null
                }), statusCode: 201);
            });
        });

        // — rejection by the recipient, cancellation asked by either side —
        group.MapPut("/api/v1/docflows/{id}/actions/rejection", async (HttpContext ctx, string id) =>
        {
            var message = S(await Body(ctx), "message");
            return Call(st, ctx, me => WithDocflow(st, me, id, d =>
            {
                if (d.To != S(me, "globalId")) return Error(403, "Forbidden", "Отказать может только получатель.");
                if (d.Status is not ("AwaitingRecipientResponse" or "ResponseSignatureRequired"))
                    return Error(409, "Conflict", $"Документооборот в статусе {d.Status}: отказ невозможен.");
                (d.Status, d.Answered, d.AnswerMessage, d.Pending) = ("Rejected", true, message, new());
                return Results.Ok();
            }));
        });
        group.MapPut("/api/v1/docflows/{id}/actions/cancellation/request", async (HttpContext ctx, string id) =>
        {
            var message = S(await Body(ctx), "message");
            return Call(st, ctx, me => WithDocflow(st, me, id, d =>
            {
                if (d.Status is "Rejected" or "Revoked" or "Cancelled" or "FailedToSend" or "WaitingCancellationResponse")
                    return Error(409, "Conflict", $"Документооборот в статусе {d.Status}: аннулирование невозможно.");
                var other = st.Org(d.From == S(me, "globalId") ? d.To : d.From);
                (d.Status, d.AnswerMessage) = ("WaitingCancellationResponse", message);
                d.Pending = S(other, "answers") is null ? new() : new(["Cancelled"]);
                return Results.Ok();
            }));
        });
    }

    // ---------------------------------------------------------------- loading

    private static State Load(JsonObject section)
    {
        var st = new State();
        foreach (var t in section["apiTokens"] as JsonArray ?? []) st.ApiTokens.Add(t!.ToString());
        st.Orgs.AddRange((section["organizations"] as JsonArray ?? []).OfType<JsonObject>());
        // The sellers' signatures of the seeded titles are made at start with a key of the stand-in's own.
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Stub counterparty", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        foreach (var j in (section["docflows"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var d = new Docflow
            {
                Id = S(j, "id") ?? Guid.NewGuid().ToString(), From = S(j, "from")!, To = S(j, "to")!, Type = S(j, "type") ?? "Utd",
                Function = S(j, "function"), Name = S(j, "name") ?? "", Status = S(j, "status") ?? "AwaitingRecipientResponse",
                Created = DateTimeOffset.Parse(S(j, "creationDate") ?? DateTimeOffset.UtcNow.ToString("O"), CultureInfo.InvariantCulture)
            };
            if (j["document"] is JsonObject doc)
            {
                var text = S(doc, "content") ?? "";
                var encoding = text.Contains("windows-1251", StringComparison.OrdinalIgnoreCase) ? Encoding.GetEncoding(1251) : Encoding.UTF8;
                var bytes = encoding.GetBytes(text);
                var cms = new SignedCms(new ContentInfo(bytes), detached: true);
                cms.ComputeSignature(new CmsSigner(cert));
                d.Docs.Add(new Doc(S(doc, "id") ?? Guid.NewGuid().ToString(), S(doc, "fileName") ?? "document.xml", bytes, "Primary"));
                d.Docs.Add(new Doc(Guid.NewGuid().ToString(), d.Docs[0].FileName + ".sig", cms.Encode(), "PrimarySignature"));
                (d.PrimaryId, d.SignatureId) = (d.Docs[0].Id, d.Docs[1].Id);
            }
            st.Docflows.Add(d);
        }
        return st;
    }

    // ---------------------------------------------------------------- calls

    /// <summary>Bearer check (an API token of the data or a live issued token), then the abonent of x-client-id.</summary>
    private static IResult Call(State st, HttpContext ctx, Func<JsonObject, IResult> handle)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        if (!st.ApiTokens.Contains(token) && !(st.Access.TryGetValue(token, out var until) && until > DateTimeOffset.UtcNow))
            return Error(401, "Unauthorized", "Токен доступа не принят.");
        var client = ctx.Request.Headers["x-client-id"].ToString();
        lock (st.Gate)
        {
            var me = st.Orgs.FirstOrDefault(o => string.Equals(S(o, "abonentId"), client, StringComparison.OrdinalIgnoreCase));
            return me is null ? Error(403, "Forbidden", "Абонент x-client-id не найден.") : handle(me);
        }
    }

    private static IResult Tokens(State st)
    {
        var (access, refresh) = (Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
        var until = DateTimeOffset.UtcNow.AddHours(1);
        st.Access[access] = until;
        st.Refresh[refresh] = true;
        return Results.Json(new JsonObject { ["accessToken"] = access, ["refreshToken"] = refresh, ["validBefore"] = until.ToString("O") });
    }

    private static IResult WithDocflow(State st, JsonObject me, string id, Func<Docflow, IResult> handle)
        => st.Docflows.FirstOrDefault(d => d.Id == id && Party(d, me)) is { } d ? handle(d) : Error(404, "NotFound", "Документооборот не найден.");

    private static bool Party(Docflow d, JsonObject me) => d.From == S(me, "globalId") || d.To == S(me, "globalId");

    /// <summary>The operator's own steps (delivery, the stand-in counterparty's answer) go one step per read, after it is shown.</summary>
    private static void Advance(Docflow d)
    {
        if (d.Pending.TryDequeue(out var next))
        {
            d.Status = next;
            if (next is "Completed" or "Rejected" && d.From != d.To) d.Answered = true;
        }
    }

    private static IResult List(State st, JsonObject me, bool incoming, DateTimeOffset? from, string? search, int? offset, int? count)
    {
        var id = S(me, "globalId");
        var list = st.Docflows.Where(d => (incoming ? d.To : d.From) == id && (from is null || d.Created >= from)
                && (string.IsNullOrEmpty(search) || d.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(d => d.Created).ToList();
        var page = list.Skip(offset ?? 0).Take(Math.Clamp(count ?? 100, 1, 1000)).ToList();
        var shown = Results.Json(new JsonObject
        {
            ["totalCount"] = list.Count,
            ["data"] = Arr(page.Select(d =>
            {
                var other = st.Org(incoming ? d.From : d.To);
                return (JsonNode?)new JsonObject
                {
                    ["id"] = d.Id, ["primaryDocumentId"] = d.PrimaryId, ["primaryDocumentType"] = d.Type,
                    ["primaryDocumentFunction"] = d.Function, ["name"] = d.Name,
                    ["counterparty"] = new JsonObject { ["inn"] = S(other, "inn"), ["name"] = S(other, "fullName"), ["globalId"] = S(other, "globalId") },
                    ["creationDate"] = d.Created.ToString("O"), ["status"] = d.Status
                };
            }))
        });
        page.ForEach(Advance);
        return shown;
    }

    // ---------------------------------------------------------------- the buyer title

    /// <summary>
    /// Draws up the buyer's title (ON_NSCHFDOPPOK, КНД 1115132, format 5.03) the way the operator's builder
    /// does: it refers to the seller's file and carries the answer's acceptance data and the signer.
    /// </summary>
    private static Doc BuyerTitle(Docflow d, State st, JsonObject me, JsonObject answer, JsonObject signer)
    {
        var seller = d.Docs.First(x => x.Kind == "Primary");
        var sellerRoot = XDocument.Load(new MemoryStream(seller.Bytes)).Root!;
        var sellerDoc = sellerRoot.Element("Документ");
        var now = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3));
        var fileId = $"ON_NSCHFDOPPOK_{d.From}_{d.To}_{now:yyyyMMdd}_{Guid.NewGuid()}";
        var code = S(answer, "resultCode") ?? "1";
        var accepted = DateTimeOffset.TryParse(S(answer, "acceptanceDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var a) ? a : now;
        var disagreements = answer["documentOnDisagreements"] as JsonObject;
        var xml = new XElement("Файл",
            new XAttribute("ИдФайл", fileId), new XAttribute("ВерсФорм", "5.03"), new XAttribute("ВерсПрог", "Astral.EDO stub"),
            new XElement("СвУчДокОбор", new XAttribute("ИдОтпр", d.To), new XAttribute("ИдПол", d.From)),
            new XElement("ИнфПок",
                new XAttribute("КНД", "1115132"), new XAttribute("ДатаИнфПок", $"{now:dd.MM.yyyy}"),
                new XAttribute("ВремИнфПок", $"{now:HH.mm.ss}"), new XAttribute("НаимЭконСубСост", S(me, "fullName") ?? ""),
                new XElement("ИдИнфПрод",
                    new XAttribute("ИдФайлИнфПр", sellerRoot.Attribute("ИдФайл")?.Value ?? ""),
                    new XAttribute("ДатаФайлИнфПр", sellerDoc?.Attribute("ДатаИнфПр")?.Value ?? ""),
                    new XAttribute("ВремФайлИнфПр", sellerDoc?.Attribute("ВремИнфПр")?.Value ?? ""),
                    new XElement("ЭП", Convert.ToBase64String(d.Docs.FirstOrDefault(x => x.Kind == "PrimarySignature")?.Bytes ?? []))),
                new XElement("СодФХЖ4",
                    new XAttribute("НаимДокОпрПр", "Документ об отгрузке товаров"),
                    new XAttribute("Функция", d.Function ?? "ДОП"),
                    new XElement("СвПрин",
                        new XAttribute("СодОпер", S(answer, "contentOperation") ?? "Товары приняты"),
                        new XAttribute("ДатаПрин", $"{accepted:dd.MM.yyyy}"),
                        new XElement("КодСодОпер", new XAttribute("КодИтога", code),
                            disagreements is null ? null : new XAttribute("НаимДокРасх", S(disagreements, "name") ?? ""),
                            disagreements is null ? null : new XAttribute("НомДокРасх", S(disagreements, "number") ?? "")))),
                new XElement("ИнфПолФХЖ4",
                    (answer["disagreementAdditionalInfoList"] as JsonArray ?? []).OfType<JsonObject>().Select(x =>
                        new XElement("ТекстИнф", new XAttribute("Идентиф", S(x, "id") ?? ""), new XAttribute("Значен", S(x, "value") ?? "")))),
                new XElement("Подписант",
                    new XAttribute("Должн", S(signer, "position") ?? ""), new XAttribute("ТипПодпис", "1"), new XAttribute("СпосПодтПолном", "1"),
                    new XElement("ФИО", new XAttribute("Фамилия", S(signer, "surname") ?? ""), new XAttribute("Имя", S(signer, "name") ?? ""),
                        S(signer, "patronymic") is { } p ? new XAttribute("Отчество", p) : null))));
        using var ms = new MemoryStream();
        using (var w = System.Xml.XmlWriter.Create(ms, new System.Xml.XmlWriterSettings { Encoding = Encoding.GetEncoding(1251), Indent = true }))
            new XDocument(xml).Save(w);
        return new Doc(fileId, fileId + ".xml", ms.ToArray(), "AnswerDraft");
    }

    private static string TypeOf(XElement? doc) => doc?.Attribute("КНД")?.Value switch
    {
        "1115131" => "Utd",
        "1115133" => "Ukd",
        _ => "Unknown"
    };

    private static string Kind(XElement? doc) => doc?.Attribute("КНД")?.Value == "1115133" ? "УКД" : "УПД";

    // ---------------------------------------------------------------- helpers

    /// <summary>Checks a detached CMS over the content; null when it holds, else why not.</summary>
    private static string? Verify(byte[] content, byte[] signature)
    {
        try
        {
            var cms = new SignedCms(new ContentInfo(content), detached: true);
            cms.Decode(signature);
            cms.CheckSignature(verifySignatureOnly: true);
            return null;
        }
        catch (CryptographicException e) { return e.Message; }
    }

    private static async Task<JsonNode?> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (JsonException) { return null; }
    }

    private static async Task<byte[]?> Bytes(IFormFile? file)
    {
        if (file is null) return null;
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>Astral's error body: {code, message, data:{detail, validationErrors:[{name, reason}]}}.</summary>
    private static IResult Error(int status, string code, string message, string? detail = null, params (string Name, string Reason)[] validation)
        => Results.Json(new JsonObject
        {
            ["code"] = code, ["message"] = message,
            ["data"] = new JsonObject
            {
                ["detail"] = detail,
                ["validationErrors"] = Arr(validation.Select(v => (JsonNode?)new JsonObject { ["name"] = v.Name, ["reason"] = v.Reason }))
            }
        }, statusCode: status);

    private static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());

    private static string? S(JsonNode? node, string name)
        => node is JsonObject o && o.TryGetPropertyValue(name, out var v) && v is JsonValue jv ? jv.ToString() : null;
}
