/*
 * Exposes the ЭТрН admin HTTP endpoints as minimal-API handlers under an "/etrn" sub-group. The
 * endpoints cover settings, counterparty check, document listing, drafts, title preparation and
 * resolution, incoming sync, receipt linking, title XML download, submission, refresh and cancel.
 * Handlers get their dependencies by injection, delegate to EtrnService or IEtrnRepository, and
 * project each EtrnDocument through EtrnDocumentDto. FromAsync adds the next own title and
 * operation ids, while the synchronous From leaves those fields null. Service actions that take an
 * actor receive the fixed string "admin@local", and missing documents or titles produce a 404
 * problem with code "etrn.not_found".
 */
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.Etrn.Astral;
using ZennoZo.Agent.Setup;
using ZennoZo.Application.Etrn;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Agent.Regulation;

/// <summary>Администрирование ЭТрН: настройки, проверка контрагента, черновики,
/// титулы.</summary>
public static class EtrnAdminApi
{
    /// <summary>Запрос на черновики: меры товаров и грузоотправители заказов.</summary>
    public sealed record DraftRequest(
        IReadOnlyList<ProductMeasure>? ProductMeasures,
        IReadOnlyList<OrderConsignor>? Consignors = null)
    {
        /// <summary>
        /// Converts the supplied product measures into a lookup keyed by ProductId and returns null
        /// when the list is null; a repeated ProductId makes ToDictionary throw ArgumentException
        /// before any service call, and the same holds for a repeated SourceOrderId in
        /// ConsignorMap.
        /// </summary>
        public IReadOnlyDictionary<Guid, EtrnUnitMeasures>? Measures() =>
            ProductMeasures?.ToDictionary(m => m.ProductId,
                m => new EtrnUnitMeasures(m.GrossKg, m.NetKg, m.VolumeM3, m.UnitsPerPackage));

        /// <summary>Грузоотправители по номеру исходного заказа.</summary>
        public IReadOnlyDictionary<string, Party>? ConsignorMap() =>
            Consignors?.ToDictionary(c => c.SourceOrderId,
                c => new Party(c.Name,
                    c.Address, new PartyIds(Inn: c.Inn, Kpp: c.Kpp,
                        EtrnParticipantId: c.ParticipantId)));
    }

    /// <summary>
    /// Each measure is nullable and is copied unchanged into EtrnUnitMeasures, so an omitted value
    /// reaches the service as null rather than zero.
    /// </summary>
    public sealed record ProductMeasure(Guid ProductId, decimal? GrossKg, decimal? NetKg,
        decimal? VolumeM3, decimal? UnitsPerPackage);

    /// <summary>Грузоотправитель заказа: ИНН/КПП, идентификатор участника и адрес.</summary>
    public sealed record OrderConsignor(string SourceOrderId, string Name,
        string Inn, string? Kpp, string? ParticipantId, string Address);

    /// <summary>Черновик по группе заказа (ИОРД/ИИЗО/Статус доставки).</summary>
    public sealed record DraftDto(bool Created, IReadOnlyList<string> Missing,
        EtrnDocumentDto Document)
    {
        /// <summary>
        /// The document is projected with the synchronous EtrnDocumentDto.From, so draft responses
        /// carry no next-own-title data, operation ids or events.
        /// </summary>
        public static DraftDto From(EtrnDraftResult r) =>
            new(r.Created, r.Missing, EtrnDocumentDto.From(r.Document));
    }

    /// <summary>
    /// Mirrors a stored title field for field, including retry state (Attempts, NextAttemptAt,
    /// LastError) and whether the title waits for a person.
    /// </summary>
    public sealed record TitleDto(EtrnTitleKind Kind, EtrnRole Role, EtrnTitleOrigin Origin,
        EtrnTitleStatus Status, string FileName, string? XmlSha256,
        string? SignatureSha256, string? CertificateThumbprint,
        string? ProviderTitleId, string? ProviderStatus, DateTimeOffset CreatedAt,
        DateTimeOffset? SignedAt, DateTimeOffset? SubmittedAt, DateTimeOffset? SettledAt,
        int Attempts, DateTimeOffset? NextAttemptAt, string? LastError, bool WaitsForPerson);

    /// <summary>
    /// The positional part holds the core document data; the init-only properties below are filled
    /// by From's initializer, by FromAsync, or by a later `with` that adds Events.
    /// </summary>
    public sealed record EtrnDocumentDto(Guid Id, Guid ShipmentId, int StopSequence,
        string Number, EtrnDocumentStage Stage, string Provider, string? ProviderDocumentId,
        IReadOnlyCollection<EtrnRole> OurRoles, string? DraftSha256, EtrnDraft Draft,
        IReadOnlyList<string> Missing, IReadOnlyList<TitleDto> Titles,
        EtrnTitleKind? NextTitle, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
        string? CancelReason)
    {
        /// <summary>События документа.</summary>
        public IReadOnlyList<EtrnEvent>? Events { get; init; }
        /// <summary>Группа заказа.</summary>
        public string GroupKey { get; init; } = "";
        /// <summary>Остановки группы.</summary>
        public IReadOnlyList<int> Stops { get; init; } = [];
        /// <summary>Направление документа.</summary>
        public EtrnDirection Direction { get; init; } = EtrnDirection.Outgoing;
        /// <summary>Связанная задача приёмки.</summary>
        public System.Guid? ReceiptTaskId { get; init; }
        /// <summary>УИД накладной у оператора.</summary>
        public string? WaybillUid { get; init; }
        /// <summary>Следующий наш титул.</summary>
        public EtrnTitleKind? NextOurTitle { get; init; }
        /// <summary>Чего не хватает для следующего нашего титула.</summary>
        public IReadOnlyList<string>? NextOurTitleMissing { get; init; }
        /// <summary>Операции сгенерированных титулов по виду титула.</summary>
        public IReadOnlyDictionary<string, Guid>? Operations { get; init; }
        /// <summary>
        /// Missing is left empty for incoming documents, since only outgoing ones are checked
        /// against MissingForTitle1; NextTitle comes from the document's stage through
        /// EtrnStateMachine.
        /// </summary>
        public static EtrnDocumentDto From(EtrnDocument d) => new(d.Id, d.ShipmentId, d.StopSequence,
            d.Number, d.Stage, d.Provider, d.ProviderDocumentId, d.OurRoles, d.DraftSha256, d.Draft,
            d.Direction == EtrnDirection.Incoming ? [] : d.Draft.MissingForTitle1(),
            d.Titles.Select(t => new TitleDto(t.Kind, t.Role, t.Origin, t.Status,
                t.FileName, t.XmlSha256, t.SignatureSha256, t.CertificateThumbprint,
                t.ProviderTitleId, t.ProviderStatus, t.CreatedAt, t.SignedAt, t.SubmittedAt,
                t.SettledAt, t.Attempts, t.NextAttemptAt, t.LastError, t.WaitsForPerson)).ToList(),
                EtrnStateMachine.NextTitle(d.Stage), d.CreatedAt, d.UpdatedAt, d.CancelReason)
        {
            // Only these five init properties are set here; Events, NextOurTitle,
            // NextOurTitleMissing and Operations stay null until FromAsync or a `with` fills them.
            GroupKey = d.GroupKey, Stops = d.Stops, Direction = d.Direction,
            ReceiptTaskId = d.ReceiptTaskId, WaybillUid = d.WaybillUid
        };

        /// <summary>DTO со следующим нашим титулом и идентификаторами операций
        /// каждого сгенерированного титула.</summary>
        public static async Task<EtrnDocumentDto> FromAsync(
            EtrnDocument d, EtrnService service, CancellationToken ct)
        {
            // The operation map holds only titles with Origin Ours, keyed by the title kind's
            // enum name. A title for which OperationIdAsync returns null is left out rather than
            // stored as an empty Guid.
            var next = await service.NextTitleNeedsAsync(d, ct);
            var ops = new Dictionary<string, Guid>();
            // One awaited OperationIdAsync call per own title, made one after another, so a
            // document with many titles makes that many sequential service calls.
            foreach (var t in d.Titles.Where(t => t.Origin == EtrnTitleOrigin.Ours))
                if ((await service.OperationIdAsync(d, t.Kind, ct)) is { } op)
                    ops[t.Kind.ToString()] = op;
            // The record copy keeps everything From produced; when NextTitleNeedsAsync returns
            // null both next-title fields are null, while Operations is an empty dictionary rather
            // than null when no own title has an operation.
            return From(d) with
            {
                NextOurTitle = next?.Kind,
                NextOurTitleMissing = next?.Missing,
                Operations = ops
            };
        }

    }

    /// <summary>
    /// Extension on the admin route group, so every route below sits under that group's prefix plus
    /// "/etrn" and inherits whatever the group applies.
    /// </summary>
    public static void MapEtrnAdminApi(this RouteGroupBuilder admin)
    {
        var etrn = admin.MapGroup("/etrn");

        // Combines stored settings with the provider registry, the adapter's configured flag and
        // the effective Astral connection; CurrentValue is read per request, so reloaded options
        // show up without a restart.
        etrn.MapGet("/settings", async (IEtrnSettingsStore store,
                IOptionsMonitor<AstralOptions> astral, IEtrnOperatorAdapter adapter,
                SetupService setup, CancellationToken ct) =>
        {
            var settings = await store.LoadAsync(ct);
            // The effective connection is what SetupService derives from the current options, so
            // the URLs shown may differ from the raw AstralOptions values.
            var effective = setup.EffectiveEtrnAstral(astral.CurrentValue);
            return Results.Ok(new
            {
                settings,
                providers = EtrnRegistration.Providers
                    .Select(p => new { id = p.Id, title = p.Title, available = p.Available }),
                adapterConfigured = adapter.IsConfigured,
                astral = new
                {
                    connection = new
                    {
                        // не ключ — только «задан ли»: секрет не уходит пользователю
                        apiKeyPresent = !string.IsNullOrWhiteSpace(effective.ApiKey),
                        authorOrgId = setup.EtrnAstralView(),
                        testBaseUrl = effective.TestBaseUrl,
                        productionBaseUrl = effective.ProductionBaseUrl,
                        testStreamDomain = "demo.platform.astral.ru:9445",
                        productionStreamDomain = "platform.astral.ru:9445"
                    }
                },
                documentApi = "5.01"
            });
        });

        etrn.MapPut("/settings", async (EtrnSettings body, EtrnService service,
                CancellationToken ct) =>
        {
            // Normalises the provider id before validation and saving, e.g. null becomes "none"
            // and " Astral " becomes "astral"; writing it back into body makes the stored value
            // the normalised one.
            var provider = (body.Provider ?? "none").Trim().ToLowerInvariant();
            body.Provider = provider;
            // "none" is always accepted; any other id must exactly match a registry entry marked
            // Available, and because the id is lowercased here, a registry Id containing capitals
            // could never match.
            if (provider != "none"
                && !EtrnRegistration.Providers.Any(p => p.Id == provider && p.Available))
                return Results.Problem(statusCode: StatusCodes.Status422UnprocessableEntity,
                    detail: $"Оператор «{provider}» пока не поддерживается.",
                    extensions: new Dictionary<string, object?> { ["code"] = "etrn.provider_unavailable" });
            // Returns whatever SaveSettingsAsync returns for the normalised settings.
            return Results.Ok(await service.SaveSettingsAsync(body, "admin@local", ct));
        });

        // The body may be absent; a missing body or INN is passed to CheckAsync as null.
        etrn.MapPost("/check", async (CheckRequest? body, EtrnService service, CancellationToken ct) =>
            Results.Ok(await service.CheckAsync(body?.CounterpartyInn, "admin@local", ct)));

        etrn.MapGet("/documents", async (Guid? shipmentId, int? limit, string? direction,
            IEtrnRepository repository, EtrnService service, CancellationToken ct) =>
        {
            // Direction is parsed case-insensitively; an absent or unparseable value becomes null,
            // so the listing is not filtered by direction instead of failing with 400.
            EtrnDirection? d = Enum.TryParse<EtrnDirection>(direction, true, out var p) ? p : null;
            // Without a limit at most 200 documents are listed.
            var list = await repository.ListAsync(shipmentId, limit ?? 200, ct, d);
            var dtos = new List<EtrnDocumentDto>();
            // Each document is enriched sequentially, so the cost grows with documents times their
            // own titles.
            foreach (var doc in list)
                dtos.Add(await EtrnDocumentDto.FromAsync(doc, service, ct));
            return Results.Ok(dtos);
        });

        etrn.MapGet("/documents/{id:guid}", async (Guid id, IEtrnRepository repository,
            EtrnService service, CancellationToken ct) =>
        {
            var doc = await repository.FindAsync(id, ct);
            // Unlike the list endpoint, the single-document response also carries the document's
            // events.
            return doc is null
                ? Results.Problem(statusCode: StatusCodes.Status404NotFound, detail: "ЭТрН не найдена.",
                    extensions: new Dictionary<string, object?> { ["code"] = "etrn.not_found" })
                : Results.Ok(await EtrnDocumentDto.FromAsync(doc, service, ct) with { Events = doc.Events });
        });

        // Заказы рейса по группам с их документами.
        etrn.MapGet("/shipments/{shipmentId:guid}", async (Guid shipmentId,
            EtrnService service, IEtrnRepository repository, CancellationToken ct) =>
        {
            // Groups are computed for the whole shipment (no stop given) and then paired with its
            // outgoing documents by GroupKey.
            var groups = await service.GroupsAsync(shipmentId, null, ct);
            // Only the first 500 outgoing documents are fetched; documents beyond that cap, or
            // whose GroupKey matches no group, do not appear in the response.
            var docs = await repository.ListAsync(shipmentId, 500, ct, EtrnDirection.Outgoing);
            var result = new List<object>();
            foreach (var g in groups)
            {
                var list = new List<EtrnDocumentDto>();
                // A group can own several documents, and each is enriched and given its events.
                foreach (var doc in docs.Where(x => x.GroupKey == g.Key))
                    list.Add((await EtrnDocumentDto.FromAsync(doc, service, ct)) with
                    { Events = doc.Events });
                result.Add(new
                {
                    key = g.Key, number = g.Number, stops = g.Stops,
                    consignee = g.Consignee.Name, consigneeInn = g.Consignee.Ids.Inn,
                    deliveryAddress = g.DeliveryAddress,
                    consignor = g.Consignor?.Name, rule = g.Rule,
                    lines = g.Lines.Count, documents = list
                });
            }
            return Results.Ok(new { shipmentId, groups = result });
        });

        // Prepares the next title through the service and returns the updated document enriched by
        // FromAsync.
        etrn.MapPost("/documents/{id:guid}/next-title", async (Guid id, EtrnService service,
                CancellationToken ct) => Results.Ok(await EtrnDocumentDto.FromAsync(
                    await service.PrepareNextTitleAsync(id, "admin@local", ct), service, ct)));

        etrn.MapPost("/documents/{id:guid}/titles/{kind}/resolve", async (Guid id, string kind,
            ResolveRequest body, EtrnService service, CancellationToken ct) =>
        {
            // The kind is parsed case-insensitively; an unknown kind yields the same 404 code as a
            // missing document, so clients cannot tell the two apart by code.
            if (!Enum.TryParse<EtrnTitleKind>(kind, true, out var titleKind))
                return Results.Problem(statusCode: StatusCodes.Status404NotFound, detail: "Титул не найден.",
                    extensions: new Dictionary<string, object?> { ["code"] = "etrn.not_found" });
            return Results.Ok(await EtrnDocumentDto.FromAsync(
                await service.ResolveUncertainAsync(id, titleKind, body.Found,
                    body.ProviderDocumentId, "admin@local", ct), service, ct));
        });

        // Pulls incoming documents via the service with its default arguments and returns each one
        // enriched, without events.
        etrn.MapPost("/incoming/sync", async (EtrnService service, CancellationToken ct) =>
        {
            var docs = await service.SyncIncomingAsync(ct: ct);
            var list = new List<EtrnDocumentDto>();
            foreach (var doc in docs)
                list.Add(await EtrnDocumentDto.FromAsync(doc, service, ct));
            return Results.Ok(list);
        });

        // Links the document to the receipt task from the body and returns the enriched result.
        etrn.MapPost("/documents/{id:guid}/receipt", async (Guid id, LinkReceiptRequest body,
                EtrnService service, CancellationToken ct) =>
            Results.Ok(await EtrnDocumentDto.FromAsync(
                await service.LinkReceiptAsync(id, body.TaskId, "admin@local", ct), service, ct)));

        etrn.MapGet("/documents/{id:guid}/titles/{kind}/xml", async (Guid id, string kind,
            IEtrnRepository repository, CancellationToken ct) =>
        {
            var doc = await repository.FindAsync(id, ct);
            // A 404 is returned when the document is missing, the kind does not parse, the title
            // is absent, or the title has no Xml; the pattern binds both the title and its Xml.
            if (doc is null || !Enum.TryParse<EtrnTitleKind>(kind, true, out var titleKind)
                || doc.Title(titleKind) is not { Xml: { } xml } title)
                return Results.Problem(statusCode: StatusCodes.Status404NotFound, detail: "Титул не найден.",
                    extensions: new Dictionary<string, object?> { ["code"] = "etrn.not_found" });
            // The XML is served as a download named after the title's FileName, with a
            // windows-1251 charset in the content type.
            return Results.File(xml, "application/xml; charset=windows-1251", $"{title.FileName}.xml");
        });

        // Drafts for all stops of the shipment; with no body both the measures and the consignor
        // map are null.
        etrn.MapPost("/shipments/{shipmentId:guid}/drafts", async (Guid shipmentId,
            DraftRequest? body, EtrnService service, CancellationToken ct) =>
            Results.Ok((await service.CreateDraftsAsync(shipmentId, null,
                body?.Measures(), "admin@local", ct, body?.ConsignorMap())).Select(DraftDto.From)));

        etrn.MapPost("/shipments/{shipmentId:guid}/stops/{stop:int}/draft", async (
            Guid shipmentId, int stop, DraftRequest? body, EtrnService service, CancellationToken ct) =>
        {
            var results = await service.CreateDraftsAsync(shipmentId, stop, body?.Measures(),
                "admin@local", ct, body?.ConsignorMap());
            // Exactly one result is returned as a single object and any other count as an array
            // (empty for zero), so clients must handle both shapes.
            return results.Count == 1
                ? Results.Ok(DraftDto.From(results[0]))
                : Results.Ok(results.Select(DraftDto.From));
        });

        // This endpoint and the submit, refresh and cancel endpoints below use the synchronous
        // From, so their responses leave NextOurTitle, Operations and Events null.
        etrn.MapPost("/documents/{id:guid}/title1", async (Guid id, EtrnService service,
                CancellationToken ct) => Results.Ok(EtrnDocumentDto.From(
                    await service.PrepareTitle1Async(id, "admin@local", ct))));

        etrn.MapPost("/documents/{id:guid}/submit", async (Guid id, EtrnService service,
            CancellationToken ct) =>
        {
            var result = await service.SubmitAsync(id, "admin@local", ct);
            // Failures are turned into an HTTP response by RegulatoryAdminApi.ErrorResult, and
            // Value is read only on success.
            return result.Succeeded ? Results.Ok(EtrnDocumentDto.From(result.Value!))
                : RegulatoryAdminApi.ErrorResult(result.Error!);
        });

        etrn.MapPost("/documents/{id:guid}/refresh", async (Guid id, EtrnService service,
                CancellationToken ct) => Results.Ok(EtrnDocumentDto.From(
                    await service.RefreshAsync(id, ct))));

        etrn.MapPost("/documents/{id:guid}/cancel", async (Guid id, CancelRequest body,
            EtrnService service, CancellationToken ct) =>
        {
            // A missing reason is passed on as an empty string, never null.
            var result = await service.CancelAsync(id, body.Reason ?? "", "admin@local", ct);
            return result.Succeeded ? Results.Ok(EtrnDocumentDto.From(result.Value!))
                : RegulatoryAdminApi.ErrorResult(result.Error!);
        });
    }

    /// <summary>
    /// Request bodies for the check, cancel, resolve and receipt-link endpoints; the nullable
    /// fields may be omitted by the client.
    /// </summary>
    public sealed record CheckRequest(string? CounterpartyInn);
    public sealed record CancelRequest(string? Reason);
    public sealed record ResolveRequest(bool Found, string? ProviderDocumentId);
    public sealed record LinkReceiptRequest(Guid TaskId);
}
