/*
 * Wires the agent's HTTP routes: the admin group, the pairing claim that needs no token, and the
 * device-authenticated /api/v1 terminal group with tasks, receiving, put-away, code lookup,
 * locations and shipments. Two endpoint filters guard the groups: admin refuses callers from a
 * non-loopback address, and terminal resolves the bearer token through DeviceService and stores
 * the Device in HttpContext.Items, where DeviceOf and Actor read it later. Handlers call the
 * application services and shape DTOs or anonymous objects. Every receipt endpoint goes through
 * ReceiptBody, so a scan and a state change return the same receipt shape.
 */
using System.Net;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Devices;
using ZennoZo.Application.Sync;
using ZennoZo.Application.Tasks;
using ZennoZo.Application.Warehouse;
using ZennoZo.Domain.Devices;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Agent.Endpoints;

/// <summary>
/// Маршруты склада для телефонов — под <c>/api/v1</c>, по токену устройства из сопряжения
/// (<c>Authorization: Bearer …</c>): задания, приёмка, размещение, поиск по коду, ячейки,
/// отгрузки. Защищает и группу администратора: она отвечает только на этой машине («admin@local»),
/// с другого адреса — 401.
/// </summary>
public static class SkladApi
{
    /// <summary>
    /// Needs the admin group from the caller because the loopback filter and the admin routes are
    /// attached to it here.
    /// </summary>
    public static void MapSkladApi(this IEndpointRouteBuilder app, RouteGroupBuilder admin)
    {
        // A 401 with "admin.local_only" is sent only when a remote address is known and is not
        // loopback; otherwise the request goes on.
        admin.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Connection.RemoteIpAddress is { } ip && !IPAddress.IsLoopback(ip)
                ? Unauthorized("admin.local_only")
                : await next(context));
        // The device admin routes live in this group and so share the loopback filter.
        admin.MapDeviceAdminApi();
        // Retries one write-back operation by id and returns its updated state.
        admin.MapPost("/operations/{id:guid}/retry", async (Guid id, WriteBackService writeBack, CancellationToken ct) =>
            Results.Ok(OperationDto.From(await writeBack.RetryAsync(id, ct))));

        // Код сопряжения телефон предъявляет ещё без токена.
        app.MapGroup("/api/v1").MapDevicePairingApi();

        // The pairing claim sits on its own group with the same prefix, so this token filter never
        // applies to it.
        var terminal = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            // A missing header gives an empty string, which fails the prefix check below.
            var header = http.Request.Headers.Authorization.ToString();
            // The scheme is matched case-insensitively and the token is what follows, trimmed;
            // "bearer  abc " yields "abc". The client address, which may be null, goes to the
            // service along with it.
            var device = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? await http.RequestServices.GetRequiredService<DeviceService>().AuthenticateAsync(
                    header["Bearer ".Length..].Trim(), http.Connection.RemoteIpAddress?.ToString(), http.RequestAborted)
                : null;
            // No Bearer scheme and a null from AuthenticateAsync both end here with
            // "device.unauthorized".
            if (device is null) return Unauthorized("device.unauthorized");
            // DeviceOf reads this same key, so every terminal handler relies on this filter having
            // run first.
            http.Items[typeof(Device)] = device;
            return await next(context);
        });

        // Активные задания: импорт из 1С (по refresh=true — сразу), затем список со свежестью.
        terminal.MapGet("/tasks", async (bool? refresh, TaskFeedService feed, CancellationToken ct) =>
        {
            // Without the refresh query the import is not forced; the response reports source
            // availability, last import time and error next to the tasks.
            var f = await feed.GetActiveAsync(refresh ?? false, ct);
            return Results.Ok(new
            {
                f.SourceAvailable,
                f.LastImportAt,
                f.LastImportError,
                Tasks = f.Tasks.Select(t => new
                {
                    t.Id, t.Number, Type = ApiEnum.Name(t.Type), Status = ApiEnum.Name(t.Status),
                    t.WarehouseName, t.DocumentDate, Lines = t.Lines.Select(Line),
                }),
            });
        });

        // Приёмка.
        var receipts = terminal.MapGroup("/receipts/{taskId:guid}");
        receipts.MapGet("", async (Guid taskId, ReceivingService r, CancellationToken ct) =>
            Receipt(await r.GetAsync(taskId, ct)));
        // Starting a receipt records which device took it.
        receipts.MapPost("/start", async (Guid taskId, HttpContext http, ReceivingService r, CancellationToken ct) =>
            Receipt(await r.StartAsync(taskId, DeviceOf(http).Id, ct)));
        // The client's EventId and optional device timestamp and location go with the scan; the
        // reply holds both the receipt and the scan event.
        receipts.MapPost("/scans", async (Guid taskId, ScanRequest body, HttpContext http, ReceivingService r, CancellationToken ct) =>
            Scanned(await r.ScanAsync(taskId, body.EventId, body.Code, DeviceOf(http).Id, body.DeviceTimestamp, body.LocationId, ct)));
        // A manual count addresses a line by number instead of a scanned code.
        receipts.MapPost("/counts", async (Guid taskId, CountRequest body, HttpContext http, ReceivingService r, CancellationToken ct) =>
            Scanned(await r.CountAsync(taskId, body.EventId, body.LineNo, body.Quantity, DeviceOf(http).Id, body.DeviceTimestamp, ct)));
        // Finishing, resolving and confirming record the actor string rather than the raw device
        // id.
        receipts.MapPost("/finish", async (Guid taskId, HttpContext http, ReceivingService r, CancellationToken ct) =>
            Receipt(await r.FinishAsync(taskId, Actor(http), ct)));
        // Parse drops underscores and ignores case, then demands a defined member, so a numeric
        // string that TryParse would accept is still refused.
        receipts.MapPost("/discrepancies/{discrepancyId:guid}/resolve", async (Guid taskId, Guid discrepancyId,
                ResolveRequest body, HttpContext http, ReceivingService r, CancellationToken ct) =>
            Receipt(await r.ResolveDiscrepancyAsync(taskId, discrepancyId, Parse<DiscrepancyResolution>(body.Resolution),
                Actor(http), body.Note, ct)));
        receipts.MapPost("/confirm", async (Guid taskId, HttpContext http, ReceivingService r, CancellationToken ct) =>
            Receipt(await r.ConfirmAfterReviewAsync(taskId, Actor(http), ct)));

        // Размещение принятого по ячейкам.
        receipts.MapGet("/put-away", async (Guid taskId, PutAwayService p, LocationService l, CancellationToken ct) =>
            Results.Ok(PutAwayDto.From(await p.GetAsync(taskId, ct), await l.TreeAsync(ct))));
        // The target location comes as a string, and marking codes are optional.
        receipts.MapPost("/put-away/placements", async (Guid taskId, PlacementRequest body, HttpContext http,
            PutAwayService p, LocationService l, CancellationToken ct) =>
        {
            var putAway = await p.ConfirmAsync(taskId, body.MovementId, body.LineNo, body.Location, body.Quantity,
                DeviceOf(http).Id, Actor(http), body.Codes, ct);
            // The tree is loaded after the confirmation, so the response sees its result.
            return Results.Ok(PutAwayDto.From(putAway, await l.TreeAsync(ct)));
        });

        // Что за код отсканирован: ячейка, товар, экземпляр маркированного товара и где он лежит.
        terminal.MapGet("/lookup", async (string code, LocationService l, IProductRepository products,
            IStockRepository stock, CancellationToken ct) =>
        {
            // Loaded first because both the location branch and the product branch need it.
            var tree = await l.TreeAsync(ct);
            var scan = ScanCodeParser.Parse(code);
            // A code is tried as a location code (trimmed) only when the scan parser marks it
            // Invalid; the answer then has kind "LOCATION" and the stock there, named from the
            // full product list.
            if (scan.Kind == CodeKind.Invalid && tree.FindByCode(code.Trim()) is { } location)
                return Results.Ok(new LookupDto("LOCATION", LocationDto.From(location, tree), null, "",
                    Placed(await stock.ListPlacementsAsync(locationId: location.Id, ct: ct), await products.ListAsync(ct), tree)));
            // A product is looked up only when the parser found a GTIN.
            var product = scan.Gtin is null ? null : await products.FindByGtinAsync(scan.Gtin, ct);
            // Of the units found for the identity key, only the first is used.
            var unit = scan.IdentityKey is null ? null
                : (await stock.FindMarkedUnitsAsync([scan.IdentityKey], ct)).FirstOrDefault();
            // The reply shows the serial, else the SSCC, else an empty string; an unknown product
            // gives an empty placement list.
            return Results.Ok(new LookupDto(ApiEnum.Name(scan.Kind), null,
                product is null ? null : new ProductDto(product.Id, product.Name, product.Gtin, product.Unit, product.IsMarked),
                scan.Serial ?? scan.Sscc ?? "",
                product is null ? [] : Placed(await stock.ListPlacementsAsync(product.Id, ct: ct), [product], tree),
                MarkedUnitDto.From(unit, tree)));
        });

        // Дерево мест хранения.
        terminal.MapGet("/locations", async (LocationService l, CancellationToken ct) =>
        {
            var tree = await l.TreeAsync(ct);
            // Every location is returned flat, each rendered against the whole tree.
            return Results.Ok(tree.All.Select(x => LocationDto.From(x, tree)));
        });
        // Kind is required and parsed, while a missing Purpose becomes Storage.
        terminal.MapPost("/locations", async (LocationRequest body, LocationService l, CancellationToken ct) =>
            await LocationAsync(await l.CreateAsync(body.ParentId, Parse<LocationKind>(body.Kind), body.Code, body.Name,
                body.Purpose is null ? LocationPurpose.Storage : Parse<LocationPurpose>(body.Purpose), ct), l, ct));
        // Activation and deactivation share one service call that differs only by the flag.
        terminal.MapPost("/locations/{id:guid}/activate", async (Guid id, LocationService l, CancellationToken ct) =>
            await LocationAsync(await l.SetActiveAsync(id, true, ct), l, ct));
        terminal.MapPost("/locations/{id:guid}/deactivate", async (Guid id, LocationService l, CancellationToken ct) =>
            await LocationAsync(await l.SetActiveAsync(id, false, ct), l, ct));

        // Registered on the terminal group, so shipment routes inherit the token filter.
        terminal.MapShipmentApi();
    }

    /// <summary>Устройство, чей токен принял фильтр группы терминала.</summary>
    internal static Device DeviceOf(HttpContext http) => (Device)http.Items[typeof(Device)]!;

    /// <summary>Кто действует с телефона — как его пишет аудит сопряжения.</summary>
    internal static string Actor(HttpContext http) => $"device:{DeviceOf(http).Id}";

    /// <summary>Значение перечисления по его имени в API (UPPER_SNAKE_CASE или как есть).</summary>
    internal static T Parse<T>(string value) where T : struct, Enum =>
        Enum.TryParse<T>(value.Replace("_", ""), ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw new ArgumentException($"Unknown {typeof(T).Name}: {value}");

    /// <summary>
    /// The 401 problem shape shared by both filters, with the reason in the "code" extension.
    /// </summary>
    private static IResult Unauthorized(string code) =>
        Results.Problem(statusCode: StatusCodes.Status401Unauthorized,
            extensions: new Dictionary<string, object?> { ["code"] = code });

    /// <summary>
    /// A missing unit is sent as an empty string, and the mode is sent by its API name.
    /// </summary>
    private static TaskLineDto Line(TaskLine l) => new(l.LineNo, l.ProductId, l.ProductName, l.Gtin, l.Unit ?? "",
        l.ExpectedQuantity, l.ProcessedQuantity, l.ActualQuantity, ApiEnum.Name(l.Mode));

    private static IResult Receipt(ReceiptView v) => Results.Ok(ReceiptBody(v));

    /// <summary>
    /// Stage is null when the view has none; the put-away summary sums planned and placed
    /// quantities, so lines of 5 and 3 with 2 and 3 placed give 8 and 5.
    /// </summary>
    private static object ReceiptBody(ReceiptView v) => new
    {
        v.Task.Id,
        v.Task.Number,
        Type = ApiEnum.Name(v.Task.Type),
        Status = ApiEnum.Name(v.Task.Status),
        Stage = v.Stage is { } stage ? ApiEnum.Name(stage) : null,
        Lines = v.Task.Lines.Select(Line),
        Discrepancies = v.Task.Discrepancies.Select(d => new DiscrepancyDto(d.Id, ApiEnum.Name(d.Type), d.LineNo,
            d.Quantity, d.Note, d.BlocksConfirmation, d.Resolution is { } r ? ApiEnum.Name(r) : null, d.ResolvedBy, d.CreatedAt)),
        PutAway = v.PutAway is { } p
            ? new PutAwaySummaryDto(p.Id, ApiEnum.Name(p.Status), p.Lines.Sum(l => l.Quantity), p.Lines.Sum(l => l.PlacedQuantity))
            : null,
    };

    /// <summary>
    /// Bundles the updated receipt with what the scan did: its line, code kind, result and the
    /// quantities counted and accepted.
    /// </summary>
    private static IResult Scanned((ReceiptView View, ScanEvent Scan) r) => Results.Ok(new
    {
        Receipt = ReceiptBody(r.View),
        Scan = new { r.Scan.EventId, r.Scan.LineNo, Kind = ApiEnum.Name(r.Scan.CodeKind), Result = ApiEnum.Name(r.Scan.Result),
            r.Scan.Quantity, r.Scan.AcceptedQuantity },
    });

    /// <summary>
    /// Placements with zero or negative quantity are dropped, and the product name is null when its
    /// id is not in the given list.
    /// </summary>
    private static IReadOnlyList<PlacementDto> Placed(IEnumerable<ZennoZo.Domain.Inventory.StockPlacement> placements,
        IReadOnlyList<ZennoZo.Domain.Catalog.Product> products, LocationTree tree) =>
        [.. placements.Where(p => p.Quantity > 0)
            .Select(p => PlacementDto.From(p, products.FirstOrDefault(x => x.Id == p.ProductId)?.Name, tree))];

    /// <summary>
    /// Reloads the tree so the response reflects the change, and falls back to the returned
    /// location when the tree lacks it.
    /// </summary>
    private static async Task<IResult> LocationAsync(Location location, LocationService l, CancellationToken ct)
    {
        var tree = await l.TreeAsync(ct);
        return Results.Ok(LocationDto.From(tree.Find(location.Id) ?? location, tree));
    }

    /// <summary>
    /// EventId comes from the phone, and the device timestamp and location are optional.
    /// </summary>
    public sealed record ScanRequest(Guid EventId, string Code, DateTimeOffset? DeviceTimestamp = null, Guid? LocationId = null);
    public sealed record CountRequest(Guid EventId, int LineNo, decimal Quantity, DateTimeOffset? DeviceTimestamp = null);
    public sealed record ResolveRequest(string Resolution, string? Note = null);
    /// <summary>
    /// Location is the target as text, not an id.
    /// </summary>
    public sealed record PlacementRequest(Guid MovementId, int LineNo, string Location, decimal Quantity, IReadOnlyList<string>? Codes = null);
    public sealed record LocationRequest(Guid? ParentId, string Kind, string Code, string Name, string? Purpose = null);
}
