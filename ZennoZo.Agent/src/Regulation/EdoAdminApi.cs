/*
 * Registers the admin HTTP endpoints for electronic UPD exchange under an "/edo" route group. They
 * cover operator settings, counterparty checks, processing the outgoing queue, syncing and
 * matching incoming documents, planning buyer and seller titles, and demo seeding through the fake
 * adapter. Handlers get their services from dependency injection and mostly delegate to
 * EdoService. Failures come back as problem results carrying a "code" extension, and every action
 * is attributed to the fixed actor "admin@local". The fake endpoints change state held on
 * FakeEdoAdapter, and seeding works only while the stored provider is "fake".
 */
using ZennoZo.Adapters.Edo.Astral;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Edo;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Edo;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;
using ZennoZo.Adapters.Edo.Fake;
using ZennoZo.Agent.Setup;
using Microsoft.Extensions.Options;

namespace ZennoZo.Agent.Regulation;

/// <summary>Админ-API ЭДО-УПД: настройки, проверка, обработка очереди, входящие документы, утверждение покупателя.</summary>
public static class EdoAdminApi
{
    /// <summary>
    /// Extension method, so every route below is relative to the admin group it is called on.
    /// </summary>
    public static void MapEdoAdminApi(this RouteGroupBuilder admin)
    {
        var edo = admin.MapGroup("/edo");

        // Merges the stored settings with the effective Astral options from SetupService. For the
        // token and abonent id it reports only whether each is present, never the secret values.
        edo.MapGet("/settings", async (IEdoSettingsStore store, IOptionsMonitor<AstralEdoOptions> astral, IEdoOperatorAdapter adapter,
                IUpdFormat format, SetupService setup, CancellationToken ct) =>
        {
            var settings = await store.LoadAsync(ct);
            // Settings are read before the Astral view is built, and "configured" is true only
            // when the settings name a provider and the adapter itself reports being configured.
            var effective = setup.EffectiveEdoAstral(astral.CurrentValue);
            return Results.Ok(new
            {
                settings,
                providers = EdoRegistration.Providers.Select(p => new { p.Value, p.Name, p.Live }),
                configured = settings.HasProvider && adapter.IsConfigured,
                astral = new
                {
                    hasApiToken = !string.IsNullOrWhiteSpace(effective.ApiToken), hasAbonentId = !string.IsNullOrWhiteSpace(effective.AbonentId), authMode = effective.AuthMode,
                    productionBaseUrl = effective.ProductionBaseUrl, testBaseUrl = effective.TestBaseUrl,
                    setup = setup.EdoAstralView(),
                },
                formatVersion = format.FormatVersion,
            });
        });

        edo.MapPut("/settings", async (EdoSettings body, EdoService service, CancellationToken ct) =>
        {
            // Normalizes the provider so null becomes "none" and " X " becomes "x". The registry
            // lookup below compares against this trimmed lowercase value exactly.
            body.Provider = (body.Provider ?? "none").Trim().ToLowerInvariant();
            // "none" is always accepted. Any other value must be a registered provider marked
            // Live, otherwise the handler returns 422 with code edo.provider_unavailable and saves
            // nothing.
            if (body.Provider != "none" && !EdoRegistration.Providers.Any(p => p.Value == body.Provider && p.Live))
                return Results.Problem(title: $"Оператор ЭДО «{body.Provider}» пока не поддерживается.",
                    statusCode: StatusCodes.Status422UnprocessableEntity, extensions: new Dictionary<string, object?> { ["code"] = "edo.provider_unavailable" });
            return Results.Ok(await service.SaveSettingsAsync(body, "admin@local", ct));
        });

        // The null-conditional lets an absent body reach CheckAsync as a null INN instead of
        // failing here.
        edo.MapPost("/check", async (CheckRequest body, EdoService service, CancellationToken ct) =>
            Results.Ok(await service.CheckAsync(body?.CounterpartyInn, "admin@local", ct)));

        edo.MapPost("/process", async (EdoService service, ExternalOperationCoordinator coordinator, CancellationToken ct) =>
        {
            // Stops before any preparation or submission, so an unconfigured install sends
            // nothing.
            if (!service.Configured)
                return RegulatoryAdminApi.ErrorResult(RegulatoryError.NotConfigured("edo",
                    "ЭДО не подключено: выберите провайдера в «Настройка → ЭДО» — ничего не отправлено."));
            // Due work is prepared first and the coordinator then processes due "edo-title"
            // operations. Work prepared here is therefore already in place when submission runs in
            // the same request.
            var prepared = await service.PrepareDueAsync(ct);
            var submitted = await coordinator.ProcessDueAsync("edo-title", ct);
            return Results.Ok(new { prepared, submitted });
        });

        edo.MapPost("/sync", async (EdoService service, CancellationToken ct) =>
        {
            var result = await service.SyncIncomingAsync(ct);
            // On success the payload is the sync result's value under the key "New".
            return result.Succeeded ? Results.Ok(new { New = result.Value }) : RegulatoryAdminApi.ErrorResult(result.Error);
        });

        edo.MapGet("/documents", async (Guid? taskId, int? limit, IEdoRepository repository, ITaskRepository tasks, CancellationToken ct) =>
        {
            // Without a limit the list is capped at 200 documents.
            var list = await repository.ListAsync(taskId, limit ?? 200, ct);
            // Each distinct task id is looked up once. A task that no longer exists maps to a null
            // number rather than failing the listing.
            var numbers = new Dictionary<Guid, string?>();
            foreach (var id in list.Select(d => d.TaskId).OfType<Guid>().Distinct())
                numbers[id] = (await tasks.FindByIdAsync(id, ct))?.Number;
            return Results.Ok(list.Select(d => IncomingDto.From(d, d.TaskId is Guid g ? numbers.GetValueOrDefault(g) : null)));
        });

        edo.MapGet("/documents/{id:guid}", async (Guid id, IEdoRepository repository, EdoService service, CancellationToken ct) =>
        {
            var doc = await repository.FindAsync(id, ct);
            // SuggestAsync runs only when the document exists, because it sits inside the non-null
            // branch.
            return doc is null ? NotFound() : Results.Ok(new
            {
                document = IncomingDto.From(doc),
                upd = doc.Document,
                suggestion = await service.SuggestAsync(id, ct),
            });
        });

        edo.MapGet("/documents/{id:guid}/xml", async (Guid id, IEdoRepository repository, CancellationToken ct) =>
        {
            var doc = await repository.FindAsync(id, ct);
            return doc is null
                ? NotFound()
                : Results.File(doc.Xml, "application/xml; charset=windows-1251", doc.FileName);
        });

        edo.MapPost("/documents/{id:guid}/match", async (Guid id, MatchRequest body, EdoService service, CancellationToken ct) =>
            Results.Ok(IncomingDto.From(await service.MatchAsync(id, body.TaskId, "admin@local", ct))));

        edo.MapPost("/documents/{id:guid}/reject", async (Guid id, ReasonRequest body, EdoService service, CancellationToken ct) =>
        {
            // A missing reason is passed on as an empty string; whether that is accepted is
            // decided by RejectIncomingAsync.
            var result = await service.RejectIncomingAsync(id, body.Reason ?? "", "admin@local", ct);
            return result.Succeeded ? Results.Ok(result.Value) : RegulatoryAdminApi.ErrorResult(result.Error);
        });

        edo.MapGet("/titles", async (EdoService service, CancellationToken ct) =>
            Results.Ok(await service.TitlesAsync(ct: ct)));

        edo.MapGet("/titles/{operationId:guid}/xml", async (Guid operationId, EdoService service, CancellationToken ct) =>
        {
            var xml = await service.TitleXmlAsync(operationId, ct);
            // TitleXmlAsync yields a nullable value; null becomes the shared 404 problem.
            return xml is null
                ? NotFound()
                : Results.File(xml.Value.Content, "application/xml; charset=windows-1251", xml.Value.FileName);
        });

        // Блок в карточке Задания 1С: планируем пакеты на это задание (приёмка + контрагент) и
        // возвращаем входящие УПД со сверкой и исходящие статусы его пакетов.
        edo.MapGet("/tasks/{taskId:guid}", async (Guid taskId, EdoService service, RegulatoryPlanningService planner, CancellationToken ct) =>
        {
            // Planning runs before the view is read, so packages planned by this call already
            // appear in the returned titles.
            await planner.EnsurePlannedForTaskAsync(taskId, ct);
            var view = await service.ForTaskAsync(taskId, ct);
            return Results.Ok(new
            {
                subjectId = view.SubjectId,
                subjectKind = view.SubjectKind,
                incoming = view.Incoming.Select(d => IncomingDto.From(d)),
                titles = view.Titles,
            });
        });

        // Историческая выдача «документы по отгрузке» (скан-проводка): читаем пакеты, но ничего не планируем.
        edo.MapGet("/shipments/{shipmentId:guid}", async (Guid shipmentId, EdoService service, CancellationToken ct) =>
            Results.Ok(await service.ForShipmentAsync(shipmentId, ct)));

        // Покупатель: «все верно» + обратный УПД, либо расхождение и обратный УПД.
        edo.MapPost("/tasks/{taskId:guid}/buyer-title", async (Guid taskId, BuyerTitleRequest body, EdoService service, CancellationToken ct) =>
        {
            // A discrepancy is built only when the document name is non-empty, otherwise the title
            // means "all correct". A null body also ends up as "all correct". A missing
            // discrepancy date falls back to the server's local date from DateTime.Today.
            var discrepancy = body?.DiscrepancyDocumentName is { Length: > 0 } name
                ? new UpdDiscrepancyDocument(name, body.DiscrepancyDocumentNumber, body.DiscrepancyDocumentDate ?? DateOnly.FromDateTime(DateTime.Today))
                : null;
            var planned = await service.PlanBuyerTitleAsync(taskId, "admin@local", discrepancy, ct);
            return Results.Ok(new { created = planned.Created, operation = EdoService.View(planned.Operation) });
        });

        edo.MapPost("/shipments/{shipmentId:guid}/stops/{stop:int}/seller-title", async (Guid shipmentId, int stop, SellerTitleRequest body, EdoService service, CancellationToken ct) =>
        {
            // Missing prices become an empty list before planning the seller title for the given
            // shipment stop.
            var planned = await service.PlanSellerTitleAsync(shipmentId, stop, body.Prices ?? [], "admin@local", body.RecipientParticipantId, ct);
            return Results.Ok(new { created = planned.Created, operation = EdoService.View(planned.Operation) });
        });

        // Демо: посеять входящий УПД у демо-оператора ЭДО (по приёмке или по переданным строкам).
        edo.MapPost("/fake/incoming", async (FakeIncomingRequest body, IEdoSettingsStore store, FakeEdoAdapter fake, ITaskRepository tasks, IClock clock, CancellationToken ct) =>
        {
            var current = store.Current;
            // Case-insensitive check; any other provider gets 409 with code edo.fake_only.
            if (!current.Provider.Equals("fake", StringComparison.OrdinalIgnoreCase))
                return Results.Problem(title: "Тестовые УПД — только с демо-оператором ЭДО.",
                    statusCode: StatusCodes.Status409Conflict,
                    extensions: new Dictionary<string, object?> { ["code"] = "edo.fake_only" });
            // Supplier fields fall back to fixed demo values one by one. The buyer is built from
            // the current settings, with placeholders only for name and INN.
            var supplier = new UpdParty(body.SupplierName ?? "ООО «Поставщик (демо)»", body.SupplierInn ?? "7701234567",
                body.SupplierKpp ?? "770101001", body.SupplierAddress ?? "г. Москва, ул. Складская, д. 1");
            var buyer = new UpdParty(current.OrganizationName ?? "Наша организация", current.Inn ?? "7700000001",
                current.Kpp, current.Address, current.ParticipantId);

            List<UpdLine> lines;
            string number;
            DateOnly date;
            if (body.FromTaskId is { } taskId)
            {
                var task = await tasks.FindByIdAsync(taskId, ct) ?? throw new DomainException("edo.task_not_found", "Приёмка не найдена.");
                var codes = task.ScanEvents
                    .Select(e => (e.LineNo, Identity: ScanCodeParser.Parse(e.RawPayload).IdentityKey))
                    .Where(x => x.Identity is not null)
                    .GroupBy(x => x.LineNo)
                    .ToDictionary(g => g.Key ?? 0, g => g.Select(x => x.Identity!).Distinct().ToList());
                lines = task.Lines.Select(l =>
                {
                    var lineCodes = codes.GetValueOrDefault(l.LineNo) ?? [];
                    // With codes the quantity is their distinct count, otherwise the expected
                    // quantity. Example: 3 distinct codes give qty 3 even if 5 were expected.
                    var qty = lineCodes.Count > 0 ? lineCodes.Count : l.ExpectedQuantity;
                    // Фиктивные цены, но с НДС 20%.
                    var price = body.Price ?? 100m;
                    // With price 100 and qty 3: net 300.00, tax 60.00, line total 360.00.
                    var net = decimal.Round(price * qty, 2);
                    var tax = decimal.Round(net * 0.2m, 2);
                    return new UpdLine(l.LineNo, l.ProductName, l.Gtin, qty, "796", "шт",
                        price, net, "20%", tax, net + tax, lineCodes.Count > 0 ? lineCodes : null);
                }).ToList();
                number = body.Number ?? task.Number;
                // An explicit date wins. Otherwise the task's document date is shifted to UTC+3
                // before taking its calendar date, and with neither the current UTC date is used.
                date = body.Date ?? (task.DocumentDate is { } documentDate
                    ? DateOnly.FromDateTime(documentDate.ToOffset(TimeSpan.FromHours(3)).DateTime)
                    : DateOnly.FromDateTime(clock.UtcNow.UtcDateTime));
            }
            else
            {
                // Lines are numbered from 1 by their position in the request.
                lines = (body.Lines ?? []).Select((l, i) =>
                {
                    var net = decimal.Round(l.Price * l.Quantity, 2);
                    // "без НДС" gives no tax. Any other rate is read as a percentage after
                    // stripping '%', using the invariant culture and defaulting to 20%. Example:
                    // "10%" on net 150.00 gives tax 15.00 and total 165.00.
                    var tax = l.VatRate == "без НДС" ? null : (decimal?)decimal.Round(net * decimal.Parse((l.VatRate ?? "20%").TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture) / 100m, 2);
                    return new UpdLine(i + 1, l.Name, l.Gtin, l.Quantity, "796", "шт",
                        l.Price, net, l.VatRate ?? "20%", tax, net + (tax ?? 0m),
                        l.Codes is { Count: > 0 } lineCodes ? lineCodes : null);
                }).ToList();
                // Without a number, one is made from the UTC time as "Д-" plus HHmmss, so two
                // requests in the same second get the same number.
                number = body.Number ?? $"Д-{clock.UtcNow:HHmmss}";
                date = body.Date ?? DateOnly.FromDateTime(clock.UtcNow.UtcDateTime);
            }

            var upd = new UpdDocument("СЧФДОП", number, date, supplier, buyer, lines, buyer, date);
            // Validate runs on the assembled document before it is handed to the fake adapter for
            // seeding.
            upd.Validate();
            var id = fake.SeedIncoming(upd);
            return Results.Ok(new { id });
        });

        // Демо: контрагент отклоняет УПД / оператор недоступен — для тестов внешних сбоев.
        edo.MapPost("/fake/counterparty", (FakeCounterpartyRequest body, FakeEdoAdapter fake) =>
        {
            // The flags stay on the adapter instance and affect later operations that go through
            // it; the response echoes the values now set.
            fake.CounterpartyRejects = body.Rejects;
            fake.Down = body.Down;
            return Results.Ok(new { fake.CounterpartyRejects, fake.Down });
        });
    }

    /// <summary>
    /// Shared 404 problem with code edo.not_found, used by the document and title endpoints.
    /// </summary>
    private static IResult NotFound() => Results.Problem(title: "Не найдено.", statusCode: StatusCodes.Status404NotFound,
        extensions: new Dictionary<string, object?> { ["code"] = "edo.not_found" });

    public sealed record CheckRequest(string? CounterpartyInn);

    public sealed record MatchRequest(Guid? TaskId);

    public sealed record ReasonRequest(string? Reason);

    // DiscrepancyDocumentName задан → расхождение, иначе «все верно»; дата документа расхождения — по умолчанию сегодня.
    public sealed record BuyerTitleRequest(string? DiscrepancyDocumentName, string? DiscrepancyDocumentNumber, DateOnly? DiscrepancyDocumentDate);

    public sealed record SellerTitleRequest(IReadOnlyList<EdoLinePrice>? Prices, string? RecipientParticipantId);

    public sealed record FakeLine(string Name, string? Gtin, decimal Quantity, decimal Price, string? VatRate, IReadOnlyList<string>? Codes);

    public sealed record FakeIncomingRequest(Guid? FromTaskId, string? SupplierInn, string? SupplierName, string? SupplierKpp,
        string? SupplierAddress, string? Number, DateOnly? Date, decimal? Price, IReadOnlyList<FakeLine>? Lines);

    public sealed record FakeCounterpartyRequest(bool Rejects, bool Down);

    public sealed record IncomingDto(Guid Id, string Provider, string DocflowId, string FileName, string Number, DateOnly Date,
        string Function, string SellerName, string SellerInn, string BuyerName, string BuyerInn, int Lines, int Codes,
        decimal Total, string? ProviderStatus, DateTimeOffset ReceivedAt, Guid? TaskId, string? TaskNumber,
        string? MatchedBy, DateTimeOffset? MatchedAt, string? MatchReason, string XmlSha256, bool SellerSigned)
    {
        /// <summary>
        /// Flattens an inbox document and its parsed UPD into one row. TaskNumber is filled only by
        /// callers that pass it, and the listing endpoint is the only one here that does.
        /// SellerSigned is true only for a non-empty seller signature.
        /// </summary>
        public static IncomingDto From(EdoInboxDocument d, string? taskNumber = null) => new(
            d.Id, d.Provider, d.DocflowId, d.FileName, d.Document.Number, d.Document.Date, d.Document.Function,
            d.Document.Seller.Name, d.Document.Seller.Inn, d.Document.Buyer.Name, d.Document.Buyer.Inn,
            d.Document.Lines.Count, d.Document.Codes.Count, d.Document.TotalWithVat, d.ProviderStatus,
            d.ReceivedAt, d.TaskId, taskNumber, d.MatchedBy, d.MatchedAt, d.MatchReason, d.XmlSha256,
            d.SellerSignature is { Length: > 0 });
    }
}
