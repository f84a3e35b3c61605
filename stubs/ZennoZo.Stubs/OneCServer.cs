// Stand-in for the 1С HTTP service of the ZennoZo extension package (contract "zennozo.1c.v1"), as ZennoZo.Adapters.OneC's
// OneCHttpAdapter reads it. Base URL for the agent: the 1С publication root = http://127.0.0.1:PORT/onec/
// (OneC:BaseUrl / «Мастер настройки → 1С»); paths are relative to it.
// capabilities, warehouses, products, tasks, counterparties and orders follow the adapter's DTOs (OneCWire:
// ZennoZo.Application's SourceTask, Counterparty and OneCOrder in camelCase); the lists are served as the data file holds
// them. The write-back is ZennoZo.Adapters.OneC's OneCWriteBack:
// POST tasks/{id}/documents with the payload of OneCContract (its "type": ACCEPTANCE, PLACEMENT, PICKING,
// SHIPMENT) answered with OneCSubmissionResult's fields: 201 recorded, 200 duplicate (a document of that
// type already stands for the task), 422 refused, 501 switched off — {"error","message"} as the adapter
// reads 501. Basic auth when the data names a username. "legacy": true is a base without the package
// (no /capabilities, only tasks and the acceptance/placement write-back).
// State: the "onec" section of the data file; recorded documents change the statuses of tasks and orders.
using System.Text;
using System.Text.Json.Nodes;

namespace ZennoZo.Stubs;

/// <summary>The 1С HTTP service over the "onec" data section.</summary>
public static class OneCServer
{
    public const string Contract = "zennozo.1c.v1";

    private static readonly string[] Features =
    [
        "receiving", "acceptance", "placement", "marking", "picking", "shipping", "warehouses", "products",
        "counterparties", "receiptSupplier", "productMeasures", "orders",
    ];

    /// <summary>Write-back type → feature, 1С document type, task status after it.</summary>
    private static readonly Dictionary<string, (string Feature, string DocumentType, string Status)> Kinds = new()
    {
        ["ACCEPTANCE"] = ("acceptance", "ПриходныйОрдерНаТовары", "ACCEPTED"),
        ["PLACEMENT"] = ("placement", "РазмещениеТоваров", "DONE"),
        ["PICKING"] = ("picking", "ОтборТоваров", "PICKED"),
        ["SHIPMENT"] = ("shipping", "РасходныйОрдерНаТовары", "SHIPPED"),
    };

    public static void Map(RouteGroupBuilder group, JsonObject data)
    {
        var gate = new object();
        bool Legacy() => (bool?)data["legacy"] == true;
        bool On(string feature) => (bool?)data["features"]?[feature] ?? true;
        JsonArray List(string name) => data[name] as JsonArray ?? (JsonArray)(data[name] = new JsonArray());
        static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString();
        static IResult Refuse(int status, string error, string message) =>
            Results.Json(new { error, message }, statusCode: status);

        group.AddEndpointFilter(async (context, next) =>
        {
            if (Str(data["username"]) is not { } user) return await next(context);
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{Str(data["password"])}"));
            if (header == expected) return await next(context);
            context.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"1C\"";
            return Results.Unauthorized();
        });

        group.MapGet("/capabilities", () =>
        {
            if (Legacy()) return Results.NotFound();
            var features = new JsonObject(Features.Select(f => KeyValuePair.Create(f, (JsonNode?)On(f))));
            var package = data["package"]?.DeepClone() as JsonObject ?? new JsonObject { ["name"] = "ZennoZo.Generic1C", ["adapter"] = "Generic1C" };
            package["contract"] ??= Str(data["contract"]) ?? Contract;
            return Results.Json(new JsonObject
            {
                ["contract"] = Str(data["contract"]) ?? Contract,
                ["package"] = package,
                ["configuration"] = data["configuration"]?.DeepClone(),
                ["platform"] = Str(data["platform"]),
                ["edition"] = Str(data["edition"]) ?? "GENERIC",
                ["supported"] = (bool?)data["supported"] ?? true,
                ["reason"] = Str(data["reason"]),
                ["features"] = features,
                ["missing"] = new JsonArray(Features.Where(f => !On(f)).Select(f => (JsonNode)f!).ToArray()),
            });
        });

        // Directory reads: 404 without the package, 501 where the base switched the feature off.
        foreach (var (path, feature) in new[] { ("warehouses", "warehouses"), ("products", "products"),
                     ("counterparties", "counterparties"), ("orders", "orders"), ("tasks", "receiving") })
            group.MapGet("/" + path, () =>
            {
                if (Legacy() && path != "tasks") return Results.NotFound();
                if (!Legacy() && !On(feature))
                    return Refuse(501, "not_supported", $"В этой базе выгрузка «{path}» отключена.");
                lock (gate)
                {
                    // Open tasks only: a placed or shipped task is done.
                    var items = List(path).OfType<JsonObject>()
                        .Where(t => path != "tasks" || Str(t["status"]) is not ("DONE" or "SHIPPED"));
                    return Results.Json(new JsonArray(items.Select(i => i.DeepClone()).ToArray()));
                }
            });

        group.MapPost("/tasks/{id}/documents", async (string id, HttpRequest request) =>
        {
            JsonNode? payload;
            try { payload = await JsonNode.ParseAsync(request.Body); }
            catch (System.Text.Json.JsonException e) { return Refuse(400, "bad_request", "Тело не JSON: " + e.Message); }
            var type = Str(payload?["type"]) ?? "";
            if (!Kinds.TryGetValue(type, out var kind))
                return Refuse(400, "bad_request", $"Неизвестный тип операции «{type}».");
            if (Legacy() ? type is not ("ACCEPTANCE" or "PLACEMENT") : !On(kind.Feature))
                return Refuse(501, "not_supported", $"Эта база не принимает {type}.");

            lock (gate)
            {
                var subject = List("tasks").OfType<JsonObject>().FirstOrDefault(t => Str(t["id"]) == id)
                              ?? (type is "PICKING" or "SHIPMENT"
                                  ? List("orders").OfType<JsonObject>().FirstOrDefault(o => Str(o["id"]) == id) : null);
                if (subject is null) return Refuse(422, "unknown_task", $"Задание или заказ {id} в 1С не найдены.");
                var documents = List("documents").OfType<JsonObject>().ToList();
                if (documents.FirstOrDefault(d => Str(d["taskId"]) == id && Str(d["type"]) == type) is { } done)
                    return Results.Json(Answer(done, duplicate: true), statusCode: 200);
                if (type == "PLACEMENT" && !documents.Any(d => Str(d["taskId"]) == id && Str(d["type"]) == "ACCEPTANCE"))
                    return Refuse(422, "acceptance_missing", $"Размещение по заданию {id} раньше приёмки: приёмка ещё не записана.");

                var number = documents.Count + 1;
                var document = new JsonObject
                {
                    ["taskId"] = id, ["type"] = type, ["operationId"] = Str(payload?["operationId"]),
                    ["documentType"] = kind.DocumentType, ["documentId"] = Guid.NewGuid().ToString(),
                    ["documentNumber"] = $"ЗЗ-{number:D6}", ["posted"] = (bool?)data["postDocuments"] ?? true,
                    ["recordedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["payload"] = payload!.DeepClone(),
                };
                List("documents").Add(document);
                subject["status"] = kind.Status;
                return Results.Json(Answer(document, duplicate: false), statusCode: 201);
            }
        });

        // The stand-in's own journal of recorded documents, for runs and tests to look into.
        group.MapGet("/documents", () =>
        {
            lock (gate) return Results.Json(List("documents").DeepClone());
        });

        JsonObject Answer(JsonObject d, bool duplicate) => new()
        {
            ["documentType"] = Str(d["documentType"]), ["documentId"] = Str(d["documentId"]),
            ["documentNumber"] = Str(d["documentNumber"]), ["posted"] = (bool?)d["posted"], ["duplicate"] = duplicate,
            ["reason"] = duplicate ? $"{Str(d["documentType"])} {Str(d["documentNumber"])} уже записан по этому заданию" : null,
        };
    }
}
