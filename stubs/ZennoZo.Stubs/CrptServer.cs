// Stand-in for the Честный ЗНАК True API (ГИС МТ), as ZennoZo.Adapters.ChestnyZnak's TrueApiClient and ChestnyZnakAdapter call it.
// Base URL for the agent: ChestnyZnak:BaseUrl = http://127.0.0.1:PORT/crpt/ (the client's paths are relative).
// The paths, query arguments and the fields read come from the client code; the request and answer
// shapes of auth/key and simpleSignIn, the document record of doc/info and doc/list beyond the fields the
// client reads, and the errors follow the True API public description.
// State: participants, products, codes (cises) and documents (e.g. the sender's LP_SHIP_GOODS) from the
// "crpt" section of the data file; challenges and tokens issued here. An accepted LP_ACCEPT_GOODS moves
// its accepted codes to the recipient and closes the shipment it answers.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZennoZo.Stubs;

/// <summary>Честный ЗНАК True API over the "crpt" data section.</summary>
public static class CrptServer
{
    private const string V3 = "/api/v3/true-api", V4 = "/api/v4/true-api";

    public static void Map(RouteGroupBuilder group, JsonObject data)
    {
        var s = new State(data);
        group.MapGet(V3 + "/auth/key", (HttpRequest r) => s.Call(r, false, (_, _) => s.Key()));
        group.MapPost(V3 + "/auth/simpleSignIn", (HttpRequest r) => s.Call(r, false, (_, b) => s.SignIn(b)));
        group.MapPost(V3 + "/cises/info", (HttpRequest r) => s.Call(r, true, (_, b) => s.CisesInfo(b)));
        group.MapPost(V4 + "/product/info", (HttpRequest r) => s.Call(r, true, (_, b) => s.ProductInfo(b)));
        group.MapGet(V3 + "/participants", (HttpRequest r) => s.Call(r, true, (_, _) => s.Participants(r.Query["inns"])));
        group.MapPost(V3 + "/lk/documents/create", (HttpRequest r) => s.Call(r, true, (who, b) => s.Create(who!, r.Query["pg"], b)));
        group.MapGet(V4 + "/doc/{id}/info", (HttpRequest r, string id) => s.Call(r, true, (who, _) => s.Info(who!, id, r.Query["pg"])));
        group.MapGet(V4 + "/doc/list", (HttpRequest r) => s.Call(r, true, (who, _) => s.List(who!, r.Query)));
    }

    /// <summary>A participant's session: the ИНН of the certificate (or of the sign-in) and its certificate.</summary>
    private sealed record Session(string? Inn, string Thumbprint, DateTimeOffset ExpiresAt);

    private sealed class State(JsonObject data)
    {
        private readonly Dictionary<string, (string Data, DateTimeOffset ExpiresAt)> _challenges = [];
        private readonly Dictionary<string, Session> _tokens = [];

        private JsonArray List(string name) => data[name] as JsonArray ?? (JsonArray)(data[name] = new JsonArray());
        private IEnumerable<JsonObject> Items(string name) => List(name).OfType<JsonObject>();
        private static DateTimeOffset Now => DateTimeOffset.UtcNow;
        private static string Stamp(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n is JsonValue ? n.ToJsonString() : null;

        /// <summary>Bearer check (when asked), body read, then the handler under the state's lock.</summary>
        public async Task<IResult> Call(HttpRequest r, bool authenticated, Func<Session?, JsonNode?, IResult> handler)
        {
            JsonNode? body = null;
            if (r.ContentLength is > 0 || r.Headers.TransferEncoding.Count > 0)
                try { body = await JsonNode.ParseAsync(r.Body); }
                catch (JsonException) { return Error(400, "Тело запроса не JSON."); }
            lock (this)
            {
                Session? who = null;
                if (authenticated)
                {
                    var header = r.Headers.Authorization.ToString();
                    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                        || !_tokens.TryGetValue(header[7..].Trim(), out who) || who.ExpiresAt <= Now)
                        return Error(401, "Токен не передан, неизвестен или истёк.");
                }
                return handler(who, body);
            }
        }

        private static IResult Error(int status, string message) =>
            Results.Json(new { error_message = message }, statusCode: status);

        // ------------------------------------------------------------------ auth

        public IResult Key()
        {
            var uuid = Guid.NewGuid().ToString();
            var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(15));
            _challenges[uuid] = (challenge, Now.AddMinutes(5));
            return Results.Json(new { uuid, data = challenge });
        }

        /// <summary>The attached CMS of the challenge: signature valid, content equal to the challenge.</summary>
        public IResult SignIn(JsonNode? body)
        {
            var uuid = Str(body?["uuid"]);
            var signed = Str(body?["data"]);
            if (uuid is null || signed is null) return Error(400, "Нужны uuid и data.");
            if (!_challenges.Remove(uuid, out var challenge) || challenge.ExpiresAt < Now)
                return Error(403, "Ключ авторизации не выдан или устарел.");
            var cms = new SignedCms();
            try
            {
                cms.Decode(Convert.FromBase64String(signed));
                cms.CheckSignature(verifySignatureOnly: true);
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                return Error(403, "Подпись не прошла проверку: " + e.Message);
            }
            if (!cms.ContentInfo.Content.AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(challenge.Data)))
                return Error(403, "Подписаны не данные ключа авторизации.");
            var cert = cms.SignerInfos[0].Certificate!;
            if (cert.NotAfter < DateTime.Now || cert.NotBefore > DateTime.Now)
                return Error(403, "Сертификат недействителен по сроку.");

            var inn = Inn(cert) ?? Str(body?["inn"]);
            if (inn is not null && Participant(inn) is null)
                return Error(403, $"Участник с ИНН {inn} не зарегистрирован.");
            var expires = Now.AddSeconds((int?)data["tokenLifetimeSeconds"] ?? 36000);
            var token = Jwt(new JsonObject
            {
                ["jti"] = Guid.NewGuid().ToString(), ["inn"] = inn, ["sub"] = cert.Thumbprint,
                ["exp"] = expires.ToUnixTimeSeconds(),
            });
            _tokens[token] = new Session(inn, cert.Thumbprint, expires);
            return Results.Json(new { token });
        }

        private static string Jwt(JsonObject payload)
        {
            static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The third part is 32 random bytes, not the HMAC-SHA256 over header and payload that
            // a JWT marked HS256 carries. These tokens are accepted only because they are looked
            // up in _tokens.
            return B64("""{"alg":"HS256","typ":"JWT"}"""u8.ToArray()) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()))
                   + "." + B64(RandomNumberGenerator.GetBytes(32));
        }

        /// <summary>ИНН from the certificate subject (OID ИНН, or ИНН ЮЛ).</summary>
        private static string? Inn(X509Certificate2 cert) => cert.SubjectName.EnumerateRelativeDistinguishedNames()
            .Where(n => n.GetSingleElementType().Value is "1.2.643.3.131.1.1" or "1.2.643.100.4")
            .Select(n => n.GetSingleElementValue()?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        // ------------------------------------------------------------ registry

        private JsonObject? Participant(string inn) => Items("participants").FirstOrDefault(p => Str(p["inn"]) == inn);
        private JsonObject? Product(string? gtin) => Items("products").FirstOrDefault(p => Str(p["gtin"]) == gtin);

        /// <summary>A code as the registry knows it: the identity part, before the first group separator.</summary>
        private JsonObject? Code(string raw)
        {
            var key = raw.Trim().Split('\u001D')[0];
            return Items("codes").FirstOrDefault(c => Str(c["cis"]) == key);
        }

        public IResult CisesInfo(JsonNode? body)
        {
            if (body is not JsonArray codes || codes.Count is 0 or > 1000 || codes.Any(c => Str(c) is null))
                return Error(400, "Нужен массив от 1 до 1000 кодов.");
            var answer = new JsonArray();
            foreach (var requested in codes.Select(c => Str(c)!))
            {
                if (Code(requested) is not { } c)
                {
                    answer.Add(new JsonObject
                    {
                        ["cisInfo"] = new JsonObject { ["requestedCis"] = requested },
                        ["errorCode"] = "404", ["errorMessage"] = "Код идентификации не найден.",
                    });
                    continue;
                }
                var product = Product(Str(c["gtin"]));
                answer.Add(new JsonObject
                {
                    ["cisInfo"] = new JsonObject
                    {
                        ["requestedCis"] = requested, ["cis"] = Str(c["cis"]), ["status"] = Str(c["status"]),
                        ["statusEx"] = Str(c["statusEx"]), ["gtin"] = Str(c["gtin"]),
                        ["productName"] = Str(product?["name"]),
                        ["productGroup"] = Str(c["productGroup"]) ?? Str(product?["productGroup"]),
                        ["packageType"] = Str(c["packageType"]) ?? "UNIT",
                        ["ownerInn"] = Str(c["ownerInn"]), ["ownerName"] = Str(Participant(Str(c["ownerInn"]) ?? "")?["name"]),
                        ["producerInn"] = Str(c["producerInn"]),
                        ["producerName"] = Str(Participant(Str(c["producerInn"]) ?? "")?["name"]),
                        ["emissionDate"] = Str(c["emissionDate"]), ["producedDate"] = Str(c["producedDate"]),
                    },
                });
            }
            // Nothing known at all: the service answers 404 with the same list.
            var found = answer.Any(a => a!["errorCode"] is null);
            return Results.Json(answer, statusCode: found ? 200 : 404);
        }

        public IResult ProductInfo(JsonNode? body)
        {
            if (body?["gtins"] is not JsonArray gtins || gtins.Count == 0) return Error(400, "Нужен список gtins.");
            var wanted = gtins.Select(g => Str(g)?.PadLeft(14, '0')).ToHashSet();
            var results = new JsonArray(Items("products").Where(p => wanted.Contains(Str(p["gtin"]))).Select(p => p.DeepClone()).ToArray());
            return Results.Json(new JsonObject { ["results"] = results, ["total"] = results.Count });
        }

        public IResult Participants(string? inns)
        {
            var wanted = (inns ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (wanted.Length == 0) return Error(400, "Нужен параметр inns.");
            return Results.Json(new JsonArray(wanted.Select(Participant).OfType<JsonObject>().Select(p => p.DeepClone()).ToArray()));
        }

        // ----------------------------------------------------------- documents

        /// <summary>
        /// documents/create: MANUAL JSON in base64 with a detached CMS over it. A readable, validly signed
        /// document gets its id at once; its check decides CHECKED_OK (codes moved) or CHECKED_NOT_OK.
        /// </summary>
        public IResult Create(Session who, string? pg, JsonNode? body)
        {
            if (string.IsNullOrWhiteSpace(pg)) return Error(400, "Не указана товарная группа (pg).");
            var type = Str(body?["type"]);
            if (Str(body?["document_format"]) != "MANUAL") return Error(400, "Поддерживается document_format MANUAL.");
            // In this stub only LP_ACCEPT_GOODS in MANUAL format is accepted, unlike the True API,
            // which also accepts other document types and the XML and CSV formats.
            if (type != "LP_ACCEPT_GOODS") return Error(400, $"Тип документа {type} здесь не принимается.");
            byte[] content;
            JsonNode? document;
            SignedCms cms;
            try
            {
                content = Convert.FromBase64String(Str(body?["product_document"]) ?? "");
                document = JsonNode.Parse(content);
                cms = new SignedCms(new ContentInfo(content), detached: true);
                cms.Decode(Convert.FromBase64String(Str(body?["signature"]) ?? ""));
                cms.CheckSignature(verifySignatureOnly: true);
            }
            catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
            {
                return Error(400, "Документ или его подпись не читаются или не проходят проверку: " + e.Message);
            }
            var signer = Inn(cms.SignerInfos[0].Certificate!);
            if (signer is not null && who.Inn is not null && signer != who.Inn)
                return Error(400, "Документ подписан сертификатом другого участника.");

            var related = Str(document?["release_order_number"]);
            var errors = CheckAcceptance(who, pg, document, related);
            var id = Guid.NewGuid().ToString();
            List("documents").Add(new JsonObject
            {
                ["number"] = id, ["type"] = type, ["status"] = errors.Count == 0 ? "CHECKED_OK" : "CHECKED_NOT_OK",
                ["receivedAt"] = Stamp(Now), ["docDate"] = Str(document?["document_date"]), ["productGroup"] = pg,
                ["senderInn"] = who.Inn ?? Str(document?["trade_recipient_inn"]), ["receiverInn"] = Str(document?["trade_sender_inn"]),
                ["relatedDocId"] = related, ["errors"] = new JsonArray(errors.Select(e => (JsonNode)e!).ToArray()),
                ["body"] = document?.DeepClone(),
            });
            if (errors.Count == 0) Accept(document!, related!);
            return Results.Text(id, "text/plain");
        }

        private List<string> CheckAcceptance(Session who, string pg, JsonNode? doc, string? related)
        {
            var errors = new List<string>();
            var sender = Str(doc?["trade_sender_inn"]);
            var recipient = Str(doc?["trade_recipient_inn"]);
            if (doc?["products"] is not JsonArray products || products.Count == 0 || sender is null || recipient is null)
                return ["В документе нет trade_sender_inn, trade_recipient_inn или products."];
            if (who.Inn is not null && recipient != who.Inn)
                errors.Add($"trade_recipient_inn {recipient} не совпадает с участником {who.Inn}, выполнившим вход.");
            var shipment = Items("documents").FirstOrDefault(d => Str(d["number"]) == related);
            if (shipment is null)
                errors.Add($"Документ отгрузки {related} не найден.");
            else if (Str(shipment["senderInn"]) != sender || Str(shipment["receiverInn"]) != recipient)
                errors.Add($"Документ отгрузки {related} составлен не между {sender} и {recipient}.");
            else if (Str(shipment["status"]) != "WAIT_ACCEPTANCE")
                errors.Add($"Документ отгрузки {related} в статусе {Str(shipment["status"])}, приёмка не ждёт.");
            var listed = (shipment?["codes"] as JsonArray)?.Select(Str).ToHashSet();
            foreach (var product in products)
            {
                var raw = Str(product?["uit_code"]) ?? "";
                if (Code(raw) is not { } code) { errors.Add($"Код {raw} не найден."); continue; }
                var cis = Str(code["cis"]);
                if (listed is not null && !listed.Contains(cis)) errors.Add($"Код {cis} не входит в документ отгрузки.");
                if (Str(code["ownerInn"]) != sender) errors.Add($"Код {cis} не принадлежит отправителю {sender}.");
                if ((Str(code["productGroup"]) ?? Str(Product(Str(code["gtin"]))?["productGroup"])) is { } group && group != pg)
                    errors.Add($"Код {cis} относится к товарной группе {group}, а не {pg}.");
            }
            return errors;
        }

        private void Accept(JsonNode doc, string related)
        {
            var recipient = Str(doc["trade_recipient_inn"]);
            foreach (var product in doc["products"]!.AsArray())
                if ((bool?)product?["accepted"] == true)
                    Code(Str(product!["uit_code"])!)!["ownerInn"] = recipient;
            Items("documents").First(d => Str(d["number"]) == related)["status"] = "ACCEPTED";
        }

        /// <summary>A document is visible to its sender and its receiver.</summary>
        private IEnumerable<JsonObject> Visible(Session who) => Items("documents")
            .Where(d => who.Inn is null || Str(d["senderInn"]) == who.Inn || Str(d["receiverInn"]) == who.Inn);

        public IResult Info(Session who, string id, string? pg)
        {
            var doc = Visible(who).FirstOrDefault(d => Str(d["number"]) == id
                                                       && (string.IsNullOrEmpty(pg) || Str(d["productGroup"]) == pg));
            return doc is null ? Error(404, $"Документ {id} не найден.") : Results.Json(new JsonArray(doc.DeepClone()));
        }

        public IResult List(Session who, IQueryCollection q)
        {
            bool Match(JsonObject d, string field, string arg) => string.IsNullOrEmpty(q[arg]) || Str(d[field]) == q[arg];
            DateTimeOffset At(JsonObject d) => DateTimeOffset.Parse(Str(d["receivedAt"]) ?? "2000-01-01T00:00:00Z");
            var from = DateTimeOffset.TryParse(q["dateFrom"], out var f) ? f : DateTimeOffset.MinValue;
            var to = DateTimeOffset.TryParse(q["dateTo"], out var t) ? t : DateTimeOffset.MaxValue;
            var found = Visible(who).Where(d => Match(d, "productGroup", "pg") && Match(d, "senderInn", "senderInn")
                                                && Match(d, "receiverInn", "receiverInn") && Match(d, "type", "documentType")
                                                && Match(d, "status", "documentStatus") && At(d) >= from && At(d) <= to);
            found = q["order"] == "ASC" ? found.OrderBy(At) : found.OrderByDescending(At);
            var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 10000) : 10;
            var results = found.Take(limit).Select(d =>
            {
                var summary = (JsonObject)d.DeepClone();
                summary.Remove("body");
                summary.Remove("codes");
                return (JsonNode)summary;
            }).ToArray();
            return Results.Json(new JsonObject { ["results"] = new JsonArray(results) });
        }
    }
}
