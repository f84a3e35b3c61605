/*
 * Exposes the Mercury admin HTTP endpoints as one extension method that registers every route
 * under a /mercury subgroup of the admin group. Read handlers assemble anonymous JSON views
 * straight from repositories and settings. Write handlers hand the request to MercuryService, the
 * external-operation coordinator or the fake adapter, passing a fixed actor string. The handlers
 * share no state between requests; every dependency is injected per call. IncomingView and
 * ReconciliationView are shared between several routes. Problem gives input-validation failures a
 * common 422 error shape.
 */
using ZennoZo.Adapters.Mercury.Fake;
using ZennoZo.Agent.Endpoints;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Mercury;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Agent.Regulation;

/// <summary>
/// HTTP-поверхность Меркурия для веб-интерфейса администратора: маршруты группы /mercury.
/// Каждая запись ниже идёт через доменный сервис MercuryService.
/// </summary>
public static class MercuryAdminApi
{
    /// <summary>Короткое представление идентификатора — для печатной формы и таблиц, не для обработки.</summary>
    private static string Short(string id) => MercuryAllocator.Short(id);

    /// <summary>
    /// Call this once on the admin route group. Each lambda below gets its services, route values
    /// and JSON body through minimal-API parameter binding, and the endpoints do not depend on each
    /// other's call order.
    /// </summary>
    public static void MapMercuryAdminApi(this RouteGroupBuilder admin)
    {
        // All routes below are relative to this subgroup, so "/settings" is served under the admin
        // prefix followed by /mercury/settings.
        var mercury = admin.MapGroup("/mercury");

        // === Настройки, подключение ===

        mercury.MapGet("/settings", async (IMercurySettingsStore store, IMercuryAdapter adapter, MercuryService service, CancellationToken ct) =>
        {
            // The read also runs settings.Validate(), so the client sees the problems of the
            // stored settings without having to save first. The service name and service path in
            // the response are fixed literals, not stored values.
            var settings = await store.LoadAsync(ct);
            // Ключ и пароль наружу не отдаются — только признак, что они заданы.
            return Results.Ok(new
            {
                settings = new
                {
                    provider = settings.Provider,
                    environment = settings.Environment,
                    organizationName = settings.OrganizationName,
                    inn = settings.Inn,
                    businessEntityGuid = settings.BusinessEntityGuid,
                    initiatorLogin = settings.InitiatorLogin,
                    apiLogin = settings.ApiLogin,
                    service = "mercury-g2b.service:2.1",
                    servicePath = "/platform/services/2.1/ApplicationManagementService",
                    testEndpoint = settings.TestEndpoint,
                    productionEndpoint = settings.ProductionEndpoint,
                    enterprises = settings.Enterprises,
                    defaultAllocationPolicy = settings.DefaultAllocationPolicy is { } pol ? ApiEnum.Name(pol) : null,
                    autoExtinguish = settings.AutoExtinguish,
                    outgoingPurposeGuid = settings.OutgoingPurposeGuid,
                    cargoExpertized = settings.CargoExpertized,
                    updatedAt = settings.UpdatedAt,
                    updatedBy = settings.UpdatedBy,
                },
                apiKeySet = !string.IsNullOrEmpty(settings.ProtectedApiKey),
                passwordSet = !string.IsNullOrEmpty(settings.ProtectedPassword),
                providers = MercuryRegistration.Providers.Select(p => new { id = p.Id, title = p.Label, available = p.Available }),
                configured = service.Configured,
                licensed = service.Licensed,
                issues = settings.Validate(),
            });
        });

        // The save runs in three steps: load and copy the stored settings, validate the provider
        // and the policy from the body, then overlay the body and let the service validate and
        // persist.
        mercury.MapPut("/settings", async (SettingsBody body, IMercurySettingsStore store, MercuryService service, CancellationToken ct) =>
        {
            // The body is applied to this clone, not to the object LoadAsync returned, and the
            // clone is what goes to SaveSettingsAsync.
            var settings = (await store.LoadAsync(ct)).Clone();
            // Провайдер выбирается здесь, и только из тех, что объявлены в MercuryRegistration.Providers.
            var provider = (body.Provider ?? settings.Provider).Trim().ToLowerInvariant();
            // "none" is always accepted. Any other value must match a registered provider id
            // exactly and be available. Because the input was trimmed and lowercased first, " Fake
            // " becomes "fake", and a registered id with capital letters could never match.
            if (provider != "none" && !MercuryRegistration.Providers.Any(p => p.Id == provider && p.Available))
                return Problem("mercury.provider_unavailable", $"Провайдер Меркурия «{provider}» не поддерживается.");

            // Ключ и пароль сохраняет доменный сервис (SaveSettingsAsync), а не этот обработчик.
            MercuryAllocationPolicy? policy = null;
            // An empty value or the exact uppercase string "AUTO" leaves the policy null. Any
            // other text, including "auto", goes through the case-insensitive enum parse.
            if (!string.IsNullOrWhiteSpace(body.DefaultAllocationPolicy) && body.DefaultAllocationPolicy != "AUTO")
            {
                // If the text does not parse, the handler returns 422 before any field of the copy
                // has been changed.
                if (!Enum.TryParse<MercuryAllocationPolicy>(body.DefaultAllocationPolicy, ignoreCase: true, out var p))
                    return Problem("mercury.policy", "Политика распределения: FEFO, FIFO или MANUAL.");
                policy = p;
            }
            // Only Provider, Environment, Enterprises and AutoExtinguish fall back to the stored
            // value when the body omits them. Every other field, and the policy, is overwritten,
            // so omitting one of them clears it to null.
            settings.Provider = provider;
            settings.Environment = body.Environment ?? settings.Environment;
            settings.OrganizationName = body.OrganizationName;
            settings.Inn = body.Inn;
            settings.BusinessEntityGuid = body.BusinessEntityGuid;
            settings.InitiatorLogin = body.InitiatorLogin;
            settings.ApiLogin = body.ApiLogin;
            settings.TestEndpoint = body.TestEndpoint;
            settings.ProductionEndpoint = body.ProductionEndpoint;
            settings.Enterprises = body.Enterprises ?? settings.Enterprises;
            settings.DefaultAllocationPolicy = policy;
            settings.AutoExtinguish = body.AutoExtinguish ?? settings.AutoExtinguish;
            settings.OutgoingPurposeGuid = body.OutgoingPurposeGuid;
            settings.CargoExpertized = body.CargoExpertized;
            // The key and password travel as separate arguments rather than as settings fields.
            // The service returns a list of issues, and an empty list means the settings were
            // saved.
            var issues = await service.SaveSettingsAsync(settings, apiKey: body.ApiKey, password: body.Password, actor: "admin@local", ct);
            // Validation issues give a 422 whose message joins all issues with spaces and which
            // also carries the raw list. For example, two issues "A." and "B." produce the message
            // "A. B.".
            return issues.Count > 0
                ? Results.Json(new { error = new { code = "mercury.settings_invalid", message = string.Join(" ", issues) }, issues }, statusCode: StatusCodes.Status422UnprocessableEntity)
                : Results.Ok(new { saved = true });
        });

        // The connection test is run entirely by the adapter. This handler only reshapes its
        // result.
        mercury.MapPost("/check", async (IMercuryAdapter adapter, CancellationToken ct) =>
        {
            // A null Checks collection is reported as an empty list. Only the error's message text
            // is returned, not the whole error object.
            var result = await adapter.TestConnectionAsync(ct);
            return Results.Ok(new
            {
                connected = result.Connected,
                checkedAt = result.CheckedAt,
                provider = result.Provider,
                checks = (result.Checks ?? []).Select(c => new { title = c.Title, ok = c.Ok, detail = c.Detail }),
                error = result.Error?.Message,
            });
        });

        // === Очередь обмена с Меркурием ===
        // Готовит просроченные действия и прогоняет их через общий координатор внешних операций.
        // Без настроенного провайдера ничего не отправляется.

        mercury.MapPost("/process", async (MercuryService service, ExternalOperationCoordinator coordinator, CancellationToken ct) =>
        {
            // The guard returns the shared regulatory NotConfigured error before anything is
            // prepared, so no outbound work is created or sent.
            if (!service.Configured)
                return RegulatoryAdminApi.ErrorResult(RegulatoryError.NotConfigured("mercury", "Меркурий не подключён — ничего не отправлено."));
            // The order matters. Due Mercury actions are prepared first and only then does the
            // coordinator process due operations for "mercury", so work prepared in this call is
            // already in place when processing runs.
            var prepared = await service.PrepareDueAsync(ct);
            // The response reports what each of the two steps returned, under prepared and
            // processed.
            var processed = await coordinator.ProcessDueAsync("mercury", ct);
            return Results.Ok(new { prepared, processed });
        });

        // === Входящие эВСД приёмки ===
        // Связь «эВСД — строка приёмки». Confirm ниже только фиксирует сопоставление.

        mercury.MapGet("/receipts/{taskId:guid}", async (Guid taskId, IMercuryRepository repo,
            IOperationRepository operations, ITaskRepository tasks, RegulatoryPlanningService planning,
            CancellationToken ct) =>
        {
            // Planning for the task is ensured before anything is read, because ViewSubjectAsync
            // further down reads that plan.
            await planning.EnsurePlannedForTaskAsync(taskId, ct);
            // The task may be null. In that case the response has a null number, zero planned
            // lines and null product names, but the documents are still listed.
            var task = await tasks.FindByIdAsync(taskId, ct);

            // Сверка одна на весь список — берётся последняя.
            var recon = await repo.LatestReconciliationAsync(ct);
            // Documents are converted one at a time. Each conversion can do up to three lookups of
            // its own, and all of them are checked against the same reconciliation run.
            var docs = new List<object>();
            foreach (var d in await repo.ListIncomingAsync(taskId, ct))
                docs.Add(await IncomingView(d, repo, operations, recon, ct));

            // The plan is grouped by subject, and each group carries actions. Only Mercury actions
            // are used for the unconfirmed list.
            var plan = await planning.ViewSubjectAsync(taskId, ct);
            // These are line numbers from Mercury actions whose outcome is NeedsConfiguration. A line
            // named by several actions is listed once.
            var unconfirmed = plan.SelectMany(p => p.Actions)
                .Where(a => a.Action.System == ExternalSystem.Mercury && a.Action.Outcome == PlannedActionOutcome.NeedsConfiguration)
                .SelectMany(a => a.Action.Lines).Distinct().ToList();

            // Each unconfirmed line number is looked up among the task lines to attach a product
            // name. When no line has that number, the product name is null.
            return Results.Ok(new
            {
                taskId,
                number = task?.Number,
                plannedLines = task?.Lines.Count ?? 0,
                unconfirmedLineInfo = unconfirmed.Select(n => new { lineNo = n, productName = task?.Lines.FirstOrDefault(l => l.LineNo == n)?.ProductName }),
                documents = docs,
            });
        });

        // Lists incoming documents across all receipts: passing null instead of a task id asks for
        // every document.
        mercury.MapGet("/incoming", async (IMercuryRepository repo, IOperationRepository operations, CancellationToken ct) =>
        {
            var recon = await repo.LatestReconciliationAsync(ct);
            var list = new List<object>();
            // Самые новые в начале, не больше 200.
            foreach (var d in (await repo.ListIncomingAsync(null, ct)).Reverse().Take(200))
                list.Add(await IncomingView(d, repo, operations, recon, ct));
            // Every item has the same shape as the documents array in the per-receipt view,
            // because both come from IncomingView.
            return Results.Ok(list);
        });

        // The service's result is returned as-is. Reason may be null, and the actor is always the
        // fixed admin string.
        mercury.MapPost("/incoming/{id:guid}/confirm", async (Guid id, ConfirmBody body, MercuryService service, CancellationToken ct) =>
            Results.Ok(await service.ConfirmIncomingAsync(id, body.TaskId, body.LineNo, body.Reason, actor: "admin@local", ct)));

        // === Отгрузки: снимок отгрузки и состояние по остановкам ===
        // Состав строк берётся из фактов текущего снимка, а не из текущего состояния отгрузки.

        mercury.MapGet("/shipments/{shipmentId:guid}", async (Guid shipmentId, IMercuryRepository repo,
            IShipmentRepository shipments, MercuryService service, OutboundService outbound, CancellationToken ct) =>
        {
            // An unknown shipment gives a plain 404 before any Mercury data is loaded.
            var shipment = await shipments.FindAsync(shipmentId, ct);
            if (shipment is null)
                return Results.NotFound();
            // Readiness feeds only the printable flag and the block code and message. Stops are
            // built whether dispatch is allowed or not.
            var readiness = await outbound.DispatchReadinessAsync(shipment, ct);
            var all = await repo.ListSnapshotsAsync(shipmentId, ct);
            // The current snapshot is the last one in the list that is flagged current. Every
            // snapshot not flagged current is listed in history.
            var current = all.LastOrDefault(x => x.IsCurrent);
            var plan = await service.ReadyPlanAsync(shipmentId, ct);
            // Lots are indexed by id so allocations can show a lot number. ToDictionary throws if
            // the repository returns two lots with the same id.
            var lots = (await repo.ListLotsAsync(ct: ct)).ToDictionary(l => l.Id);
            // Allocations and outbound plans cover the whole shipment and are matched to each stop
            // through stopState.Subject.
            var consignments = await repo.ListAllocationsAsync(shipmentId, ct: ct);
            var outboundPlans = await repo.ListOutboundPlansAsync(shipmentId, ct);
            var stops = new List<object>();
            if (current is not null)
                foreach (var stopState in await service.StopStatesAsync(current, plan, ct))
                {
                    // This relies on the plan holding a Mercury action for every stop state's
                    // consignment, because First throws when nothing matches. The action's Lines
                    // decide which fact lines belong to the stop and whether it is unconfirmed.
                    var action = plan.Actions.First(a => a.System == ExternalSystem.Mercury && a.Consignment == stopState.Consignment);
                    // Facts are matched by stop sequence. If none match, lines is null in the
                    // output while the other fields are still filled.
                    var facts = current.Facts.Stops.FirstOrDefault(s => s.Sequence == stopState.Stop);
                    // A stop without an outbound plan gets null plan state, policy and transaction
                    // type.
                    var outboundPlan = outboundPlans.FirstOrDefault(x => x.Consignment == stopState.Subject);
                    stops.Add(new
                    {
                        consignment = stopState.Consignment,
                        stop = stopState.Stop,
                        destination = stopState.Destination,
                        unconfirmed = action.Outcome == PlannedActionOutcome.NeedsConfiguration,
                        state = ApiEnum.Name(stopState.State),
                        note = stopState.Note,
                        annulled = stopState.Annulled,
                        planState = outboundPlan?.State,
                        policy = outboundPlan?.Policy is { } pol ? ApiEnum.Name(pol) : null,
                        transactionType = outboundPlan?.TransactionType is { } tx ? ApiEnum.Name(tx) : null,
                        transactionTypeText = outboundPlan?.TransactionType is { } transactionType ? MercuryTransactionTypes.Title(transactionType) : null,
                        // Что уехало на этой остановке — по фактам снимка.
                        lines = facts?.Lines.Where(l => action.Lines.Contains(l.LineNo))
                            .Select(l => new { lineNo = l.LineNo, productName = l.ProductName, quantity = l.ShippedQuantity, unit = l.Unit }),
                        allocations = consignments.Where(x => x.Consignment == stopState.Subject).Select(x => new
                        {
                            lineNo = x.LineNo,
                            lotNumber = lots.GetValueOrDefault(x.ZennoZoLotId)?.LotNumber,
                            expiryDate = x.ExpiryDate,
                            entry = MercuryAllocator.Short(x.MercuryStockEntryGuid),
                            uuid = MercuryAllocator.Short(x.MercuryStockEntryUuid),
                            quantity = x.AllocatedQuantity,
                            unit = x.Unit,
                            policy = ApiEnum.Name(x.PolicyUsed),
                            by = x.AllocatedBy,
                        }),
                        documents = stopState.Documents.Select(o => new
                        {
                            uuid = MercuryAllocator.Short(o.Uuid),
                            number = o.Number,
                            volume = o.Volume,
                            unit = o.Unit,
                            status = o.Status,
                        }),
                        operation = stopState.OperationId,
                    });
                }
            // printable is true only when dispatch readiness allows it and the shipment status is
            // Shipped. Either condition alone is not enough.
            return Results.Ok(new
            {
                shipmentId,
                number = shipment.Number,
                shipmentStatus = ApiEnum.Name(shipment.Status),
                printable = readiness.Allowed && shipment.Status == OutboundStatus.Shipped,
                blockCode = readiness.Code,
                blockMessage = readiness.Message,
                current = current is null ? null : new { revision = current.Revision, framedAt = current.FrozenAt, framedBy = current.FrozenBy, factsSha256 = current.FactsSha256 },
                // Прежние (отброшенные) снимки.
                history = all.Where(x => !x.IsCurrent)
                    .Select(x => new
                    {
                        revision = x.Revision,
                        framedAt = x.FrozenAt,
                        discardedAt = x.DiscardedAt,
                        discardedBy = x.DiscardedBy,
                        discardKind = x.DiscardKind,
                        discardReason = x.DiscardReason,
                    }),
                stops,
            });
        });

        // Кандидаты на распределение по товарам остановки из текущего снимка.
        mercury.MapGet("/shipments/{shipmentId:guid}/stops/{stop:int}/candidates", async (Guid shipmentId, int stop,
            MercuryService service, IShipmentRepository shipments, IMercurySettingsStore store, CancellationToken ct) =>
        {
            // There are two distinct 404 cases: an unknown shipment, or a shipment whose current
            // snapshot is missing or has no stop with this sequence.
            var shipment = await shipments.FindAsync(shipmentId, ct);
            if (shipment is null)
                return Results.NotFound();
            // A null snapshot makes facts null through the conditional access, so both 404 cases
            // end in the same check.
            var snap = await service.CurrentSnapshotAsync(shipmentId, ct);
            var facts = snap?.Facts.Stops.FirstOrDefault(x => x.Sequence == stop);
            if (facts is null)
                return Results.NotFound();
            // Площадка — по складу отгрузки.
            var site = store.Current.EnterpriseFor(shipment.WarehouseLocationId);
            // If the shipment's warehouse has no Mercury site configured, the result is a 422
            // rather than an empty candidate list.
            if (site is null)
                return Problem("mercury.not_configured", "Не настроена площадка Меркурия.");
            // The HashSet collapses repeated product ids, so a product on three lines of the stop
            // is queried once.
            var products = facts.Lines.Select(l => l.ProductId).ToHashSet();
            // snap cannot be null at this point because facts were read from it. The subject is
            // built from the stop number; stop 2 gives Subject("stop-2").
            var candidates = await service.CandidatesAsync(products, site.Guid, shipmentId, snap!.Subject($"stop-{stop}"), ct);
            // Both the full stock entry guid and its short forms are returned. The short forms are
            // for display only.
            return Results.Ok(candidates.Select(c => new { productId = c.Lot.ProductId, lotNumber = c.Lot.LotNumber, expiryDate = c.ExpiryDate,
                receivedAt = c.ReceivedAt, entryGuid = c.Entry.StockEntryGuid, entry = MercuryAllocator.Short(c.Entry.StockEntryGuid),
                uuid = MercuryAllocator.Short(c.Entry.StockEntryUuid), available = c.Available, unit = c.Entry.Unit }));
        });

        // A missing reason is sent to the service as an empty string. If the service returns null,
        // revision is null in the response.
        mercury.MapPost("/shipments/{shipmentId:guid}/rebuild", async (Guid shipmentId, ReasonBody body, MercuryService service,
            CancellationToken ct) =>
            Results.Ok(new { revision = (await service.RebuildAsync(shipmentId, reason: body.Reason ?? "", actor: "admin@local", ct))?.Revision }));

        // The response carries whatever AnnulOutgoingAsync returned under annulled, with the same
        // empty-string handling of a missing reason.
        mercury.MapPost("/shipments/{shipmentId:guid}/annul", async (Guid shipmentId, ReasonBody body, MercuryService service, CancellationToken ct) =>
            Results.Ok(new { annulled = await service.AnnulOutgoingAsync(shipmentId, reason: body.Reason ?? "", actor: "admin@local", ct) }));

        // Choices is handed to the service unchecked. The response reports only how many records
        // the service says it wrote.
        mercury.MapPost("/shipments/{shipmentId:guid}/stops/{stop:int}/allocation", async (Guid shipmentId, int stop, AllocationBody body, MercuryService service, CancellationToken ct) =>
            Results.Ok(new { written = (await service.SetManualAllocationAsync(shipmentId, stop, body.Choices!, actor: "admin@local", ct)).Count }));

        // === Списание: реализация в розницу, утилизация, порча/потеря ===

        mercury.MapPost("/dispositions", async (DispositionBody body, MercuryService service, CancellationToken ct) =>
        {
            // Underscores are removed before the case-insensitive parse, so RETAIL_SALE is parsed
            // as RETAILSALE. Any text that does not parse gives a 422 listing the accepted kinds.
            if (!Enum.TryParse<MercuryDispositionKind>(body.Kind.Replace("_", ""), ignoreCase: true, out var kind))
                return Problem("mercury.kind", "Вид списания: RETAIL_SALE, DISPOSAL или LOSS.");
            // StockEntryGuid is optional and passed through. The response condenses the result to
            // its ids, plan summary, allocation count and note.
            var result = await service.RecordDispositionAsync(kind, body.ProductId, body.Quantity, body.Reason, body.StockEntryGuid,
                actor: "admin@local", ct);
            return Results.Ok(new { id = result.Disposition.Id, outcome = result.PlanSummary, operationId = result.OperationId,
                allocationCount = result.Allocations.Count, note = result.Note });
        });

        // Each disposition's status comes from operations filed under the disposition's own id,
        // with one lookup per disposition.
        mercury.MapGet("/dispositions", async (IMercuryRepository repo, IOperationRepository operations, CancellationToken ct) =>
        {
            var all = await repo.ListDispositionsAsync(ct);
            var list = new List<object>();
            foreach (var d in all)
            {
                // The disposition id is used as the task id for the operation lookup.
                var ops = await operations.ListByTaskAsync(d.Id, ct);
                // Only the first MercuryInventory operation and, in it, the first Mercury step are
                // used. Without them, status and error are null.
                var op = ops.FirstOrDefault(o => o.Kind == OperationKind.MercuryInventory);
                var outbox = op?.Steps.FirstOrDefault(s => s.System == ExternalSystem.Mercury);
                list.Add(new { id = d.Id, kind = ApiEnum.Name(d.Kind), kindText = MercuryService.KindTitle(d.Kind),
                    productName = d.ProductName, quantity = d.Quantity, unit = d.Unit,
                    reason = d.Reason, createdAt = d.CreatedAt, createdBy = d.CreatedBy,
                    status = outbox is null ? null : ApiEnum.Name(ExternalActionStates.From(outbox)), error = outbox?.LastError });
            }
            return Results.Ok(list);
        });

        // === Сверка с Меркурием ===
        // Запуск отсюда возвращает выжимку запуска вместе с найденными несоответствиями.

        mercury.MapPost("/reconciliation", async (MercuryService service, CancellationToken ct) =>
            Results.Ok(ReconciliationView(await service.ReconcileAsync(actor: "admin@local", ct), null)));

        // Returns only the latest run, or a null body when there has never been one. Unlike the
        // POST route, this route passes lots, so items get our lot numbers.
        mercury.MapGet("/reconciliation", async (IMercuryRepository repo, CancellationToken ct) =>
        {
            // Lots are indexed by id for ReconciliationView, and duplicate ids throw here just as
            // in the shipment view.
            var lots = (await repo.ListLotsAsync(ct: ct)).ToDictionary(l => l.Id);
            var run = await repo.LatestReconciliationAsync(ct);
            return Results.Ok(run is null ? null : ReconciliationView(run, lots));
        });

        // === Остатки: текущие записи складского журнала Меркурия и номер связанной нашей партии ===

        mercury.MapGet("/stock-entries", async (IMercuryRepository repo, CancellationToken ct) =>
        {
            // Two lookups turn a stock entry into our lot number: from the entry guid to a link,
            // then from the link's LotId to a lot.
            var lots = (await repo.ListLotsAsync(ct: ct)).ToDictionary(l => l.Id);
            // Links are keyed by stock entry guid, and two links for the same guid throw when the
            // dictionary is built.
            var links = (await repo.ListLinksAsync(ct)).ToDictionary(l => l.StockEntryGuid);
            var entries = await repo.CurrentStockEntriesAsync(ct);
            return Results.Ok(entries.Select(e =>
            {
                // lotNumber is filled only when both the link and the lot exist. syncEpoch is
                // always 0.
                return new { entryGuid = Short(e.StockEntryGuid), entryUuid = Short(e.StockEntryUuid), stockEntryGuid = e.StockEntryGuid, productName = e.ProductName,
                    quantity = e.Quantity, unit = e.Unit, expiryDate = e.ExpiryDate, status = ApiEnum.Name(e.Status), syncEpoch = 0,
                    lotNumber = links.TryGetValue(e.StockEntryGuid, out var link) && lots.TryGetValue(link.LotId, out var lot) ? lot.LotNumber : null };
            }));
        });

        // === Тестовые входящие эВСД по приёмке ===
        // Только для демо-провайдера. По каждой строке приёмки — Split документов: поровну целыми,
        // остаток — на последнем.

        mercury.MapPost("/demo/incoming", async (DemoIncomingBody body, MercuryService service, IMercurySettingsStore store, FakeMercuryAdapter fake, CancellationToken ct) =>
        {
            // The provider name is compared to "fake" ignoring case, so test documents are never
            // seeded for a real provider.
            if (!store.Current.Provider.Equals("fake", StringComparison.OrdinalIgnoreCase))
                return Problem("mercury.demo_only", "Тестовые эВСД — только с демо-Меркурием.");
            // Only receipts returned by ReceiptContextsAsync can be seeded. An unknown task id, or
            // a receipt that is not among them, gives the same 422.
            var ctx = (await service.ReceiptContextsAsync(ct)).FirstOrDefault(c => c.TaskId == body.TaskId);
            if (ctx is null)
                return Problem("mercury.no_receipt", "У этой приёмки нет строк под ветконтролем (или она ещё не подтверждена).");
            // created ends at the number of lines times max(1, Split), because every iteration
            // seeds one document.
            var created = 0;
            foreach (var line in ctx.Lines)
                for (var n = 0; n < Math.Max(1, body.Split ?? 1); n++)
                {
                    // Split null, zero or negative counts as 1, which gives one document with the
                    // full accepted quantity. For Accepted 10 and Split 3, the first two documents
                    // get Floor(10/3)=3 and the last gets 10−3×2=4. For Accepted 2 and Split 3,
                    // the first two get 0 and the last gets 2.
                    var qty = n == Math.Max(1, body.Split ?? 1) - 1
                        ? line.Accepted - Math.Floor(line.Accepted / Math.Max(1, body.Split ?? 1)) * (Math.Max(1, body.Split ?? 1) - 1)
                        : Math.Floor(line.Accepted / Math.Max(1, body.Split ?? 1));
                    // Each document goes to the first configured enterprise guid, and First throws
                    // if there is none. Expiry moves forward one day per document index, and null
                    // stays null. The batch id combines the line number with the 1-based document
                    // index.
                    fake.SeedIncoming(
                        supplier: new MercuryParty(ctx.SupplierName ?? "Поставщик", null, ctx.SupplierInn, "supplier-site"),
                        recipientEnterpriseGuid: store.Current.EnterpriseGuids.First(),
                        line.ProductName, line.Gtin,
                        quantity: qty, unit: line.Unit,
                        productionDate: null,
                        expiryDate: body.ExpiryDate?.AddDays(n),
                        batchId: $"П-{line.LineNo}-{n + 1}",
                        waybillNumber: ctx.UpdNumber ?? ctx.Number);
                    created++;
                }
            return Results.Ok(new { created });
        });
    }

    /// <summary>
    /// Input-validation failures on these routes all use this 422 shape with an error object
    /// holding a code and a message. The invalid-settings response uses the same shape and adds an
    /// issues list.
    /// </summary>
    private static IResult Problem(string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: StatusCodes.Status422UnprocessableEntity);
    /// <summary>
    /// The exchange status comes from the first Mercury step of the document's operation. Stock
    /// data comes from the current stock entry, the lot from the document's LotId, and the
    /// reconciliation state from a matching item in the passed run. Each of these is null when its
    /// source is absent.
    /// </summary>
    private static async Task<object> IncomingView(MercuryIncomingDocument d, IMercuryRepository repo, IOperationRepository operations, MercuryReconciliationRun? recon, CancellationToken ct)
    {
        // Статус обмена — из шага Меркурия в операции документа.
        var operation = d.OperationId is { } opId ? await operations.FindAsync(opId, ct) : null;
        // With no operation or no Mercury step, operationStatus and operationError are both null.
        var outbox = operation?.Steps.FirstOrDefault(s => s.System == ExternalSystem.Mercury);
        // Текущее состояние записи, а не слепок момента приёмки.
        var ourEntry = d.ResultStockEntryGuid is not null ? await repo.CurrentStockEntryAsync(d.ResultStockEntryGuid, ct) : null;
        // The lot is looked up only when the document has a LotId, and it supplies the recorded
        // lot number and expiry.
        var lot = d.LotId is { } lotId ? await repo.FindLotAsync(lotId, ct) : null;
        // Reconciliation items are matched to the document by the stock entry guid it produced.
        var item = recon?.Items.FirstOrDefault(i => i.StockEntryGuid == d.ResultStockEntryGuid);
        return new
        {
            id = d.Id, number = d.Document.Number, uuid = Short(d.Document.Uuid), status = ApiEnum.Name(d.Document.Status),
            supplier = d.Document.Consignor.Name, supplierInn = d.Document.Consignor.Inn,
            productName = d.Document.ProductName, volume = d.Document.Volume, unit = d.Document.Unit,
            expiryDate = d.Document.ExpiryDate, batch = d.Document.BatchId, waybill = d.Document.WaybillNumber,
            matchState = ApiEnum.Name(d.MatchState), problems = d.ProblemList, taskId = d.TaskId, lineNo = d.LineNo,
            operationStatus = outbox is null ? null : ApiEnum.Name(ExternalActionStates.From(outbox)), operationError = outbox?.LastError, operation = operation?.Id,
            recordedGuid = Short(d.ResultStockEntryGuid), recordedUuid = Short(ourEntry?.StockEntryUuid ?? d.ResultStockEntryUuid),
            // Остаток по записи: 0, если она уже не на остатке.
            recordedQuantity = ourEntry is null ? (decimal?)null : ourEntry.Status == MercuryStockEntryStatus.Active ? ourEntry.Quantity : 0m,
            recordedUnit = ourEntry?.Unit,
            recordedLot = lot?.LotNumber, recordedExpiry = lot?.ExpiryDate,
            reconciliation = item is null ? null : ApiEnum.Name(item.State),
            reconciliationNote = item?.Note,
            edoDocumentId = d.EdoDocumentId,
        };
    }

    // === Ответы ===

    private static object ReconciliationView(MercuryReconciliationRun run, IReadOnlyDictionary<Guid, ZennoZoLot>? lots) => new
    {
        id = run.Id, at = run.At, by = run.By, error = run.Error,
        // Номер партии — наш, по связанной записи.
        items = run.Items.Select(i => new { entry = Short(i.StockEntryGuid), expectedUuid = Short(i.ExpectedUuid), mercuryUuid = Short(i.MercuryUuid),
            expected = i.Expected, inMercury = i.InMercury, difference = i.Difference, unit = i.Unit,
            state = ApiEnum.Name(i.State), stateText = MercuryReconciler.Title(i.State), note = i.Note,
            lot = i.LotId is { } lotId && lots is not null && lots.TryGetValue(lotId, out var lot) ? lot.LotNumber : null }),
    };
    // === Схемы тел запросов ===

    /// <summary>
    /// ApiKey и Password необязательны; наружу они не отдаются — чтение настроек возвращает только признак,
    /// что они заданы.
    /// </summary>
    public sealed record SettingsBody(string? Provider, string? Environment, string? OrganizationName, string? Inn,
        string? BusinessEntityGuid, string? InitiatorLogin, string? ApiLogin, string? ApiKey, string? Password,
        string? TestEndpoint, string? ProductionEndpoint, List<MercuryEnterpriseSetting>? Enterprises,
        string? DefaultAllocationPolicy, bool? AutoExtinguish, string? OutgoingPurposeGuid, string? CargoExpertized);

    /// <summary>
    /// TaskId and LineNo name the receipt line that ConfirmIncomingAsync links the incoming
    /// document to. Reason is optional.
    /// </summary>
    public sealed record ConfirmBody(Guid TaskId, int LineNo, string? Reason);

    /// <summary>
    /// Choices is passed straight to SetManualAllocationAsync.
    /// </summary>
    public sealed record AllocationBody(IReadOnlyList<MercuryManualChoice>? Choices);

    /// <summary>
    /// Kind is free text that is parsed when the disposition is recorded. StockEntryGuid may be
    /// null.
    /// </summary>
    public sealed record DispositionBody(string Kind, Guid ProductId, decimal Quantity, string? Reason, string? StockEntryGuid);

    /// <summary>ExpiryDate — срок годности первого документа (каждый следующий — на день позже), null — без срока;
    /// Split — на сколько документов делить каждую строку приёмки, остаток — на последнем.</summary>
    public sealed record DemoIncomingBody(Guid TaskId, DateOnly? ExpiryDate, int? Split);

    /// <summary>
    /// Shared by rebuild and annul, where a null Reason becomes an empty string.
    /// </summary>
    public sealed record ReasonBody(string? Reason);
}
