using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.OneC;
using ZennoZo.Agent.Endpoints;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Setup;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Agent.Setup;

// Эндпоинт мастера настройки — он время первого запуска, а не продукт сбора
// кодов, поэтому живёт отдельно от SkladApi: в чужом файле было бы не найти,
// готово ли место работы. Маршруты — внутри /api/v1/admin, то есть за вторым
// входом и под защитой (MapSkladApi защищает всё, что в поставке, отсюда и
// 401 на /api/v1/admin/*).
public static class SetupApi
{
    public static void MapSetupApi(this RouteGroupBuilder admin)
    {
        var setup = admin.MapGroup("/setup");

        // Состояние мастера — то, по чему экран понимает свои ступени и уже
        // вписанное.
        setup.MapGet("/state", (SetupService s, IOptions<AgentOptions> agent) => Results.Ok(State(s, agent.Value)));

        // Организация. То же сохранение, что делает мастер с первого запуска.
        setup.MapPut("/organization", async (SetupService.OrganizationUpdate body,
            SetupService s, IOptions<AgentOptions> agent, CancellationToken ct) =>
            Saved(await s.SaveOrganizationAsync(body, "admin@local", ct), s, agent.Value));

        // Интеграция с 1С — адаптер и его параметры.
        setup.MapPut("/onec", async (SetupService.OneCUpdate body, SetupService s, IOptions<AgentOptions> agent, CancellationToken ct) =>
            Saved(await s.SaveOneCAsync(body, "admin@local", ct), s, agent.Value));

        // Однофайловый флоу ЭТрН через АСТрал.
        setup.MapPut("/etrn/astral", async (SetupService.EtrnAstralUpdate body, SetupService s,
                IOptions<AgentOptions> agent, CancellationToken ct) =>
            Saved(await s.SaveEtrnAstralAsync(body, "admin@local", ct), s, agent.Value));

        // ЭДО по двухфайловому сценарию.
        setup.MapPut("/edo/astral", async (SetupService.EdoAstralUpdate body, SetupService s,
                IOptions<AgentOptions> agent, CancellationToken ct) =>
            Saved(await s.SaveEdoAstralAsync(body, "admin@local", ct), s, agent.Value));

        // Отделения 1С, которым сервер отдаёт задания.
        setup.MapPut("/warehouses", async (WarehousesRequest body, SetupService s,
            IOptions<AgentOptions> agent, CancellationToken ct) =>
            Saved(await s.SaveWarehousesAsync(body.Warehouses, "admin@local", ct), s, agent.Value));

        // Прогресс мастера по шагам.
        setup.MapPut("/wizard", async (SetupService.WizardUpdate body, SetupService s, IOptions<AgentOptions> agent, CancellationToken ct) =>
            Saved(await s.SaveWizardAsync(body, "admin@local", ct), s, agent.Value));

        // Отделения, которые отдал сам 1С. 1С недоступен / прямой режим —
        // перечислить нечего, но запрос не падает: список из того, что уже
        // заведено, error объясняет почему.
        setup.MapGet("/onec/warehouses", async (SetupService s, OneCIntegration oneC,
            ILocationRepository locations, CancellationToken ct) =>
        {
            var rows = new List<WarehouseRow>();
            string? error = null;
            var fromOneC = false;
            try
            {
                foreach (var w in await oneC.Adapter.GetWarehousesAsync(ct))
                    // Имя — то, что в 1С; пусто — показываем код.
                    rows.Add(new WarehouseRow(w.SourceId,
                        string.IsNullOrWhiteSpace(w.Name) ? w.SourceId : w.Name, Origin: "1c"));
                // This is set only after the whole enumeration succeeds, so "source" reports "1c"
                // only when the adapter list came back complete.
                fromOneC = true;
            }
            catch (Exception ex) when (ex is OneCUnavailableException or OneCNotSupportedException)
            {
                // Only these two exceptions are turned into a message. Any other failure from the
                // adapter still propagates, and rows already added before the throw are kept, with
                // fromOneC left false.
                error = ex.Message; // не "Results.Problem 500" — нормальный случай мастера до 1С
            }

            // Отделения, уже заведённые локально со связью с 1С.
            foreach (var loc in await locations.ListAsync(ct))
            {
                if (loc.Kind != LocationKind.Warehouse) continue;
                var sourceId = loc.OneCId; // связь отделения с 1С — OneCId, не SourceId
                // Only warehouse-kind locations with a non-empty OneCId are added, and an id that
                // is already listed is skipped, so an entry from 1C keeps its 1C name and origin
                // over the local copy.
                if (sourceId is null or "" || rows.Any(x => Same(x.SourceId, sourceId))) continue;
                rows.Add(new WarehouseRow(sourceId, loc.Name, Origin: "tasks"));
            }

            // A null selection is read as empty, so "all" below is false and no row is marked
            // Selected. A non-empty selection sets "all" to true.
            var chosen = s.Warehouses ?? Array.Empty<WarehouseSelection>();
            // Chosen ids that neither 1C nor the local locations know are still listed, so a
            // selection saved by hand does not vanish from the screen when 1C is unreachable.
            foreach (var w in chosen)
                if (!rows.Any(x => Same(x.SourceId, w.SourceId)))
                    // Вручную заведённое по id — имя, которое пользователь указал.
                    rows.Add(new WarehouseRow(w.SourceId, w.Name, Origin: "chosen"));

            return Results.Ok(new
            {
                source = fromOneC ? "1c" : "local",
                error, // почему список неполный (1с недоступен), иначе null
                all = chosen.Count > 0,
                warehouses = rows.Select(w => w with
                {
                    Selected = chosen.Any(f => Same(f.SourceId, w.SourceId)),
                }),
            });
        });

        // Базовые отделения — вариант онбординга. Повтор вернёт их же, второй
        // комплект не заводит.
        setup.MapPost("/locations/starter", async (StarterLayoutRequest body, ILocationRepository locations,
            IUnitOfWork uow, ZennoZo.Licensing.IEntitlements entitlements, CancellationToken ct) =>
        {
            // This call always comes before the tree is built, so the tree includes the locations
            // it just created. A repeat call returns the same warehouse and creates no second set.
            var result = await StarterLayout.CreateAsync(body, locations, uow, ct, entitlements);
            var tree = new LocationTree(await locations.ListAsync(ct));
            return Results.Ok(new
            {
                warehouse = LocationDto.From(tree.Find(result.WarehouseId), tree),
                created = result.Created,
                skipped = result.Skipped,
            });
        });

        // Сводка настройки — все разделы на одном экране.
        setup.MapGet("/summary", async (SetupSummaryService summary, CancellationToken ct) =>
            Results.Ok(await summary.BuildAsync(null, "admin@local", ct)));

        // Проверить прямо со страницы: отметить разделы и вернуть обновлённую
        // же сводку. По умолчанию — все разделы, что можно проверить; "only" —
        // только перечисленные ("only=integration,edo").
        setup.MapPost("/summary/check", async (string? only, SetupSummaryService summary, CancellationToken ct) =>
        {
            // A blank or whitespace "only" means every checkable section. "only=, ," splits to an
            // empty list, passes validation, and is sent on as an empty set rather than as all
            // sections.
            var sections = string.IsNullOrWhiteSpace(only)
                ? SetupSummaryService.Checkable
                : only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Validation happens before any section is checked, so one bad name such as
            // "only=edo,foo" rejects the whole request with 400 and nothing is marked. The name
            // comparison uses the default comparer of Checkable.
            var unknown = sections.FirstOrDefault(k => !SetupSummaryService.Checkable.Contains(k));
            if (unknown is not null)
                return Results.Problem(
                    statusCode: StatusCodes.Status400BadRequest,
                    title: $"Нельзя проверить «{unknown}». Можно: {string.Join(", ", SetupSummaryService.Checkable)}.");

            // Duplicate names in "only" collapse here, so "edo,edo" checks that section once.
            return Results.Ok(await summary.BuildAsync(sections.ToHashSet(),
                "admin@local", ct));
        });
    }

    /// <summary>
    /// Every id match here ignores case, so "WH1" from 1C and "wh1" from the saved selection count
    /// as one warehouse, and no duplicate row is added.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // Ошибки сохранения — Results.Problem с кодом 400. Сообщения — на русском
    // как есть: интерфейс и так по-русски.
    private static IResult Saved(IReadOnlyList<string> problems, SetupService s, AgentOptions agent) =>
        problems.Count == 0
            ? Results.Ok(State(s, agent))
            : Results.Problem(title: string.Join(" ", problems),
                statusCode: StatusCodes.Status400BadRequest,
                extensions: new Dictionary<string, object?> { ["problems"] = problems });

    /// <summary>
    /// Every PUT sends back this same shape, so the wizard screen reads one format whether it loads
    /// the state or saves a step.
    /// </summary>
    private static object State(SetupService s, AgentOptions agent)
    {
        var stored = s.Stored;
        var doc = s.Document;
        var org = s.Organization;
        return new
        {
            firstRun = s.FirstRun,
            serviceMode = agent.ServiceMode, // служба Windows — автозапуск с ОС
            steps = SetupService.Steps, // по порядку — по нему же экран рисует полоску
            organization = new { name = org.Name, inn = org.Inn, kpp = org.Kpp, certificateThumbprint = org.CertificateThumbprint, source = org.Source, configured = org.Configured },
            oneC = s.OneCView(),
            oneCAdapters = s.OfferedAdapters.Select(a => new { a.Id, edition = OneCCompatibilityReport.Code(a.Edition), package = a.Package, status = a.Status.ToString().ToUpperInvariant() }),
            oneCPackage = s.OneCPackageView(),
            // Однофайловый ЭТрН через АСТрал и ЭДО — каждый своим блоком.
            etrnAstral = s.EtrnAstralView(),
            edoAstral = s.EdoAstralView(),
            warehouses = doc.Warehouses,
            wizard = doc.Wizard,
            checks = doc.Checks,
            updatedAt = stored?.UpdatedAt,
            updatedBy = stored?.UpdatedBy,
        };
    }

    // Выбор отделений целиком.
    public sealed record WarehousesRequest(IReadOnlyList<WarehouseSelection> Warehouses);

    // Строка списка отделений 1С с происхождением и отметкой выбора.
    public sealed record WarehouseRow(string SourceId, string Name, string Origin = "1c", bool Selected = false);

}
