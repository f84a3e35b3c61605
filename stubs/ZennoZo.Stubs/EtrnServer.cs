// Stands in for the Astral platform (event bus and file store of the ЭПД/ЭТрН exchange, REST with X-API-Key)
// under /etrn, for the calls ZennoZo.Adapters.Etrn's AstralPlatformClient makes: events (long poll, unconfirmed, confirm,
// publish) and files (upload, download). Participants and incoming transport documents come from the
// "etrn" data section. A published epd.doc.send is checked (files, detached signature, the title's КНД)
// and gets its epd.docflow child, epd.doc.status.info steps up to ПринятВГИС, the docflow's status events
// and an epd.incoming at the other parties; an epd.counterparty.find.request gets its response; a
// epd.docflow.status.request its epd.docflow.status.response. A participant marked "answers" in the data
// plays its part of the docflow (sends its next title when its turn comes). Error events carry the codes
// the adapter knows (epd40013, epd4221, epd40021, epd40022); "epd4040"/"epd4030" are the stand-in's own
// for "not found"/"not a party".
// The agent points Etrn:Astral:TestBaseUrl (Etrn:Environment "test") at http://127.0.0.1:PORT/etrn, with
// Etrn:Astral:ApiKey a participant's "apiKey" and Etrn:ParticipantId / Etrn:Inn that participant's "id" / "inn".
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ZennoZo.Stubs;

/// <summary>Astral platform stand-in over the "etrn" section: participants, incoming.</summary>
public static class EtrnServer
{
    static EtrnServer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private const string Carrier = "Перевозчик", Consignee = "Грузополучатель", Shipper = "Грузоотправитель";
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(150);

    private sealed record StoredFile(string Name, byte[] Bytes, string MediaType, DateTimeOffset Expires);

    private sealed class Ev
    {
        public required string Id, Code, Consumer;
        public string? Parent;
        public required JsonObject Data;
        public DateTimeOffset Due;
        public bool Delivered, Confirmed;
    }

    private sealed class Flow
    {
        public required string Id, Uid;
        public readonly Dictionary<string, string> Roles = new(); // participant id → role
        public int LastTitle;
        public string Status = "Обработка";
    }

    private sealed class State
    {
        public readonly object Gate = new();
        public readonly List<JsonObject> Participants = [];
        public readonly Dictionary<string, StoredFile> Files = new();
        public readonly List<Ev> Events = [];
        public readonly Dictionary<string, Flow> Flows = new();
        public required X509Certificate2 StandInCert;
    }

    public static void Map(RouteGroupBuilder group, JsonObject section)
    {
        var st = Load(section);

        group.MapGet("/events", async (HttpContext ctx, int? timeout, int? limit) =>
        {
            if (Who(st, ctx) is not { } me) return Denied();
            var until = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(timeout ?? 0, 0, 600));
            while (true)
            {
                lock (st.Gate)
                {
                    var fresh = Ready(st, me).Where(e => !e.Delivered).Take(Math.Clamp(limit ?? 100, 1, 1000)).ToList();
                    if (fresh.Count > 0 || DateTimeOffset.UtcNow >= until)
                    {
                        fresh.ForEach(e => e.Delivered = true);
                        return Results.Json(new JsonObject { ["events"] = new JsonArray(fresh.Select(Json).ToArray()) });
                    }
                }
                await Task.Delay(100, ctx.RequestAborted);
            }
        });
        group.MapGet("/events/unconfirmed", (HttpContext ctx, int? limit) =>
        {
            if (Who(st, ctx) is not { } me) return Denied();
            lock (st.Gate)
                return Results.Json(new JsonObject
                {
                    ["events"] = new JsonArray(Ready(st, me).Where(e => e.Delivered).Take(Math.Clamp(limit ?? 100, 1, 1000)).Select(Json).ToArray())
                });
        });
        group.MapPost("/events/confirm", async (HttpContext ctx) =>
        {
            if (Who(st, ctx) is not { } me) return Denied();
            var ids = ((await Body(ctx))?["events_id"] as JsonArray)?.Select(n => n?.ToString()).ToHashSet() ?? [];
            lock (st.Gate)
            {
                var confirmed = st.Events.Where(e => e.Consumer == me && e.Delivered && ids.Contains(e.Id)).ToList();
                confirmed.ForEach(e => e.Confirmed = true);
                return Results.Json(new JsonObject { ["events_id"] = new JsonArray(confirmed.Select(e => (JsonNode)e.Id).ToArray()) });
            }
        });
        group.MapPost("/events", async (HttpContext ctx) =>
        {
            if (Who(st, ctx) is not { } me) return Denied();
            if ((await Body(ctx))?["events"] is not JsonArray list || list.Count == 0
                || list.Any(e => e is not JsonObject o || string.IsNullOrEmpty(S(o, "code")) || o["data"] is not JsonObject))
                return Error(400, "epd4000", "Нужен список events с code и data.");
            lock (st.Gate)
            {
                var ids = new JsonArray();
                foreach (var e in list.Cast<JsonObject>())
                {
                    var id = Guid.NewGuid().ToString();
                    ids.Add(new JsonObject { ["id"] = id });
                    Handle(st, me, id, S(e, "code")!, S(e, "parent"), (JsonObject)e["data"]!);
                }
                return Results.Json(new JsonObject { ["events"] = ids }, statusCode: 201);
            }
        });

        group.MapPost("/files", async (HttpContext ctx, int? ttl) =>
        {
            if (Who(st, ctx) is null) return Denied();
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Error(400, "files4001", "Файл не передан (поле file).");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var id = Guid.NewGuid().ToString();
            lock (st.Gate)
                st.Files[id] = new StoredFile(file.FileName, ms.ToArray(), file.ContentType ?? "application/octet-stream",
                    DateTimeOffset.UtcNow.AddSeconds(ttl is > 0 ? ttl.Value : 2592000));
            return Results.Json(new JsonObject { ["files"] = new JsonArray(new JsonObject { ["id"] = id, ["name"] = file.FileName, ["size"] = ms.Length }) }, statusCode: 201);
        });
        group.MapGet("/files/{id}", (HttpContext ctx, string id) =>
        {
            if (Who(st, ctx) is null) return Denied();
            lock (st.Gate)
                return File(st, id) is { } f ? Results.File(f.Bytes, f.MediaType, f.Name) : Error(404, "files4041", "Файл не найден или срок его хранения истёк.");
        });
    }

    // ---------------------------------------------------------------- the platform's reactions

    private static void Handle(State st, string me, string id, string code, string? parent, JsonObject data)
    {
        var at = DateTimeOffset.UtcNow;
        void Fail(string errCode, string detail) =>
            Emit(st, me, code + ".error", id, new JsonObject { ["code"] = errCode, ["detail"] = detail }, at);
        switch (code)
        {
            case "epd.counterparty.find.request":
                if (S(data, "ИНН") is not { Length: > 0 } inn) { Fail("epd4221", "Не указан ИНН."); return; }
                var found = st.Participants.Where(p => S(p, "inn") == inn && (S(data, "КПП") is not { } kpp || S(p, "kpp") == kpp));
                Emit(st, me, "epd.counterparty.find.response", id,
                    new JsonObject { ["ИдКонтрагента"] = new JsonArray(found.Select(p => (JsonNode)S(p, "id")!).ToArray()) }, at);
                return;
            case "epd.docflow.status.request":
                if (S(data, "Документооборот") is not { } fid || !st.Flows.TryGetValue(fid, out var asked) || !asked.Roles.ContainsKey(me))
                { Fail("epd4040", "Документооборот не найден."); return; }
                Emit(st, me, "epd.docflow.status.response", id,
                    new JsonObject { ["Документооборот"] = fid, ["Статус"] = asked.Status, ["УИДТрН"] = asked.Uid }, at);
                return;
            case "epd.doc.send":
                if (Check(st, me, parent, data) is { } problem) { Fail(problem.Code, problem.Detail); return; }
                Send(st, me, id, data, at);
                return;
            default:
                Fail("epd4000", $"Событие {code} не поддерживается.");
                return;
        }
    }

    /// <summary>What the platform refuses in an epd.doc.send: unknown files, a bad signature, a failed ФЛК, a wrong parent.</summary>
    private static (string Code, string Detail)? Check(State st, string me, string? parent, JsonObject data)
    {
        if (S(data, "ИдАбонента") != me) return ("epd4030", "ИдАбонента не совпадает с владельцем ключа API.");
        var kind = Kind(S(data["Документ"], "ТипДокумента"));
        if (kind == 0) return ("epd4221", "ТипДокумента должен быть Т1ЭТрН…Т4ЭТрН.");
        if (File(st, S(data["Документ"], "Файл")) is not { } file) return ("epd4040", "Файл документа не найден.");
        var signature = File(st, (data["Подписи"] as JsonArray)?.FirstOrDefault()?.ToString());
        if (signature is null || !Verify(file.Bytes, signature.Bytes)) return ("epd40013", "Подпись не соответствует файлу документа.");
        try
        {
            var root = XDocument.Load(new MemoryStream(file.Bytes)).Root;
            // This check covers only the root element's name, its ИдФайл and the Документ's КНД,
            // which must equal 1110338 plus the title number (1110339 for title 1, 1110342 for
            // title 4). A real ФЛК validates the whole file against the format's schema, so a file
            // that passes here, such as the head-only titles that Title builds, can still be
            // refused by the real platform.
            if (root?.Name.LocalName != "Файл" || root.Attribute("ИдФайл") is null
                || root.Element("Документ")?.Attribute("КНД")?.Value != (1110338 + kind).ToString(CultureInfo.InvariantCulture))
                return ("epd4221", $"ФЛК: файл не является титулом {kind} ЭТрН (Файл/@ИдФайл, Документ/@КНД {1110338 + kind}).");
        }
        catch (System.Xml.XmlException e) { return ("epd4221", "ФЛК: " + e.Message); }
        if (kind == 1)
        {
            var to = (data["Получатели"] as JsonArray)?.Select(r => S(r, "ИдПолучателя")).ToList() ?? [];
            return parent is not null ? ("epd40021", "Титул 1 отправляется без родительского события.")
                : to.Count == 0 ? ("epd4221", "Не указаны получатели.")
                : to.FirstOrDefault(r => !st.Participants.Any(p => S(p, "id") == r)) is { } unknown ? ("epd4040", $"Участник ЭПД {unknown} не найден.")
                : null;
        }
        if (S(data, "Документооборот") is not { } fid || !st.Flows.TryGetValue(fid, out var flow))
            return ("epd40022", "Документооборот не найден.");
        if (parent is null || !st.Events.Any(e => e.Id == parent && (e.Consumer == me || S(e.Data, "Документооборот") == fid)))
            return ("epd40021", "Родительское событие не указано или не относится к документообороту.");
        if (flow.Roles.GetValueOrDefault(me) != (kind == 3 ? Consignee : Carrier))
            return ("epd4030", $"Титул {kind} подаёт {(kind == 3 ? Consignee : Carrier).ToLowerInvariant()} документооборота.");
        return kind != flow.LastTitle + 1 ? ("epd4221", $"Титул {kind} не следует за титулом {flow.LastTitle}.") : null;
    }

    /// <summary>Accepts a title: a new docflow for T1, then the operator's and the ГИС ЭПД's steps as events.</summary>
    private static void Send(State st, string me, string id, JsonObject data, DateTimeOffset at)
    {
        var kind = Kind(S(data["Документ"], "ТипДокумента"));
        var type = $"Т{kind}ЭТрН";
        var documentId = Guid.NewGuid().ToString();
        Flow flow;
        if (kind == 1)
        {
            flow = new Flow { Id = Guid.NewGuid().ToString(), Uid = NewUid(at) };
            flow.Roles[me] = Shipper;
            foreach (var r in (data["Получатели"] as JsonArray)!.OfType<JsonObject>())
                if (S(r, "ИдПолучателя") is { } rid) flow.Roles[rid] = S(r, "ТипПолучателя") ?? Consignee;
            st.Flows[flow.Id] = flow;
            Emit(st, me, "epd.docflow", id, new JsonObject { ["Документооборот"] = flow.Id, ["ИдДокумента"] = documentId }, at);
        }
        else flow = st.Flows[S(data, "Документооборот")!];
        flow.LastTitle = kind;

        var fileName = File(st, S(data["Документ"], "Файл"))!.Name;
        foreach (var step in new[] { "ПолученОператором", "ВыполняетсяПроверка", "ПринятОператором", "ОтправленВГИС", "ПринятВГИС" })
            Emit(st, me, "epd.doc.status.info", id, new JsonObject
            {
                ["ТекущийСтатус"] = step, ["ИдДокумента"] = documentId, ["Документооборот"] = flow.Id, ["ТипДокумента"] = type,
                ["ИмяФайла"] = fileName, ["УИДТрН"] = step == "ПринятВГИС" ? flow.Uid : null
            }, (at += Step) - Step);
        // The title reaches the other parties once the ГИС ЭПД has taken it.
        at += Step;
        foreach (var (party, _) in flow.Roles.Where(r => r.Key != me))
            Emit(st, party, "epd.incoming", null, new JsonObject
            {
                ["Документооборот"] = flow.Id, ["ТипДокумента"] = type, ["Документ"] = data["Документ"]!.DeepClone(),
                ["Подписи"] = data["Подписи"]!.DeepClone(), ["ИдОтправителя"] = me, ["ТипОтправителя"] = flow.Roles[me], ["УИДТрН"] = flow.Uid
            }, at);
        foreach (var status in kind switch
                 {
                     1 => new[] { "ОжидаетОтгрузкиОтправителем" },
                     2 => ["ПринятКПеревозке"],
                     3 => ["ПринятГрузополучателем"],
                     _ => ["ВыданГрузополучателю", "ДОЗавершен"]
                 })
        {
            flow.Status = status;
            foreach (var party in flow.Roles.Keys)
                Emit(st, party, "epd.docflow.status.info", null,
                    new JsonObject { ["Документооборот"] = flow.Id, ["Статус"] = status, ["УИДТрН"] = flow.Uid }, at += Step);
        }
        // A stand-in party whose turn comes next answers with its title.
        var next = kind + 1;
        var answering = flow.Roles.FirstOrDefault(r => r.Value == (next == 3 ? Consignee : Carrier)).Key;
        if (next <= 4 && answering is not null && st.Participants.Any(p => S(p, "id") == answering && p["answers"]?.GetValue<bool>() == true))
        {
            var answer = Title(st, next, answering, flow, at += TimeSpan.FromSeconds(1));
            Send(st, answering, Guid.NewGuid().ToString(), new JsonObject
            {
                ["ИдАбонента"] = answering, ["ТипДО"] = "ЭТрН", ["Документооборот"] = flow.Id,
                ["Документ"] = new JsonObject { ["Файл"] = answer.File, ["ТипДокумента"] = $"Т{next}ЭТрН" },
                ["Подписи"] = new JsonArray(answer.Signature)
            }, at);
        }
    }

    /// <summary>A stand-in party's own title (the ФНС ЭТрН format 5.01, only the file's head and the ТрН UID), signed with the stand-in's key.</summary>
    private static (string File, string Signature) Title(State st, int kind, string author, Flow flow, DateTimeOffset at)
    {
        var (prefix, stamp) = kind switch { 2 => ("ON_TRNACLPPRIN", "ИнфПрвПрием"), 3 => ("ON_TRNACLGRPO", "ИнфГП"), _ => ("ON_TRNACLPVYN", "ИнфПрвВыд") };
        var msk = at.ToOffset(TimeSpan.FromHours(3));
        var fileId = $"{prefix}_{author}_{msk:yyyyMMdd}_{Guid.NewGuid()}";
        var xml = new XDocument(new XElement("Файл", new XAttribute("ИдФайл", fileId), new XAttribute("ВерсПрог", "Astral platform stub"), new XAttribute("ВерсФорм", "5.01"),
            new XElement("Документ", new XAttribute("КНД", 1110338 + kind), new XAttribute("Дат" + stamp, $"{msk:dd.MM.yyyy}"), new XAttribute("Вр" + stamp, $"{msk:HH.mm.ss}"),
                new XElement("Сод" + stamp, new XAttribute("УИД_ТрН", flow.Uid)))));
        using var ms = new MemoryStream();
        using (var w = System.Xml.XmlWriter.Create(ms, new System.Xml.XmlWriterSettings { Encoding = Encoding.GetEncoding(1251) })) xml.Save(w);
        var bytes = ms.ToArray();
        var (fileKey, signKey) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        st.Files[fileKey] = new StoredFile(fileId + ".xml", bytes, "application/xml", at.AddDays(30));
        st.Files[signKey] = new StoredFile(fileId + ".xml.sig", Sign(st, bytes), "application/pkcs7-signature", at.AddDays(30));
        return (fileKey, signKey);
    }

    // ---------------------------------------------------------------- loading

    /// <summary>Participants as given; each incoming document starts a docflow whose titles wait at their recipient as epd.incoming.</summary>
    private static State Load(JsonObject section)
    {
        using var key = RSA.Create(2048);
        var cert = new CertificateRequest("CN=Stub ETrN participant", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var st = new State { StandInCert = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null) };
        st.Participants.AddRange((section["participants"] as JsonArray ?? []).OfType<JsonObject>());
        var at = DateTimeOffset.UtcNow;
        foreach (var d in (section["incoming"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var flow = new Flow { Id = S(d, "docflow") ?? Guid.NewGuid().ToString(), Uid = S(d, "uid") ?? NewUid(at) };
            foreach (var (id, role) in (d["roles"] as JsonObject ?? new JsonObject()).Select(r => (r.Key, r.Value!.ToString()))) flow.Roles[id] = role;
            st.Flows[flow.Id] = flow;
            foreach (var t in (d["titles"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var text = S(t, "content") ?? "";
                var bytes = (text.Contains("windows-1251", StringComparison.OrdinalIgnoreCase) ? Encoding.GetEncoding(1251) : Encoding.UTF8).GetBytes(text);
                var (fileKey, signKey, name) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), S(t, "fileName") ?? "title.xml");
                st.Files[fileKey] = new StoredFile(name, bytes, "application/xml", at.AddDays(30));
                st.Files[signKey] = new StoredFile(name + ".sig", Sign(st, bytes), "application/pkcs7-signature", at.AddDays(30));
                var kind = Kind(S(t, "type"));
                var sender = S(t, "sender")!;
                flow.LastTitle = Math.Max(flow.LastTitle, kind);
                foreach (var party in flow.Roles.Keys.Where(p => p != sender))
                    Emit(st, party, "epd.incoming", null, new JsonObject
                    {
                        ["Документооборот"] = flow.Id, ["ТипДокумента"] = S(t, "type"),
                        ["Документ"] = new JsonObject { ["Файл"] = fileKey, ["ТипДокумента"] = S(t, "type") },
                        ["Подписи"] = new JsonArray(signKey), ["ИдОтправителя"] = sender, ["ТипОтправителя"] = flow.Roles[sender], ["УИДТрН"] = flow.Uid
                    }, at);
            }
            flow.Status = flow.LastTitle switch { 1 => "ОжидаетОтгрузкиОтправителем", 2 => "ПринятКПеревозке", 3 => "ПринятГрузополучателем", _ => "Обработка" };
            foreach (var party in flow.Roles.Keys)
                Emit(st, party, "epd.docflow.status.info", null, new JsonObject { ["Документооборот"] = flow.Id, ["Статус"] = flow.Status, ["УИДТрН"] = flow.Uid }, at);
        }
        return st;
    }

    // ---------------------------------------------------------------- helpers

    private static string? Who(State st, HttpContext ctx)
    {
        var key = ctx.Request.Headers["X-API-Key"].ToString();
        return key.Length == 0 ? null : st.Participants.FirstOrDefault(p => S(p, "apiKey") == key) is { } p ? S(p, "id") : null;
    }

    private static IResult Denied() => Error(401, "api4019", "Ключ API (X-API-Key) не принят.");

    private static IEnumerable<Ev> Ready(State st, string me)
        => st.Events.Where(e => e.Consumer == me && !e.Confirmed && e.Due <= DateTimeOffset.UtcNow).OrderBy(e => e.Due);

    private static void Emit(State st, string consumer, string code, string? parent, JsonObject data, DateTimeOffset due)
    {
        foreach (var k in data.Where(p => p.Value is null).Select(p => p.Key).ToList()) data.Remove(k);
        st.Events.Add(new Ev { Id = Guid.NewGuid().ToString(), Code = code, Consumer = consumer, Parent = parent, Data = data, Due = due });
    }

    private static JsonNode Json(Ev e) => new JsonObject
    {
        ["id"] = e.Id, ["code"] = e.Code, ["parent"] = e.Parent, ["created"] = e.Due.ToString("O"), ["data"] = e.Data.DeepClone()
    };

    private static StoredFile? File(State st, string? id)
        => id is not null && st.Files.TryGetValue(id, out var f) && f.Expires > DateTimeOffset.UtcNow ? f : null;

    private static int Kind(string? type) => type switch { "Т1ЭТрН" => 1, "Т2ЭТрН" => 2, "Т3ЭТрН" => 3, "Т4ЭТрН" => 4, _ => 0 };

    /// <summary>УИД ТрН as the ГИС ЭПД gives it: a date and a random tail.</summary>
    private static string NewUid(DateTimeOffset at) => $"{at:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}";

    private static byte[] Sign(State st, byte[] content)
    {
        var cms = new SignedCms(new ContentInfo(content), detached: true);
        cms.ComputeSignature(new CmsSigner(st.StandInCert));
        return cms.Encode();
    }

    private static bool Verify(byte[] content, byte[] signature)
    {
        try
        {
            var cms = new SignedCms(new ContentInfo(content), detached: true);
            cms.Decode(signature);
            // Only the signature over the given bytes is checked, against the certificate embedded
            // in it. The certificate's chain and validity period are not checked, which is why the
            // self-signed RSA signatures from Sign pass here. The real platform accepts ЭТрН
            // titles only with qualified electronic signatures.
            cms.CheckSignature(verifySignatureOnly: true);
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    private static async Task<JsonNode?> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (JsonException) { return null; }
    }

    /// <summary>The platform's error body: {code, title, detail}.</summary>
    private static IResult Error(int status, string code, string detail)
        => Results.Json(new JsonObject { ["code"] = code, ["title"] = detail, ["detail"] = detail }, statusCode: status);

    private static string? S(JsonNode? node, string name)
        => node is JsonObject o && o.TryGetPropertyValue(name, out var v) && v is JsonValue jv ? jv.ToString() : null;
}
