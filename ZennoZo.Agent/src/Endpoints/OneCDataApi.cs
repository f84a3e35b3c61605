/*
 * Registers admin HTTP endpoints under /integrations/1c that read counterparties and orders, start
 * master-data and order syncs, and build a shipment from chosen orders. The two sync routes run
 * inside Guard, which turns the two 1C exceptions into problem responses; the other routes let
 * exceptions propagate. Order responses pass each OneCOrderView through OrderDto.From, which
 * flattens the order, its import state and any linked shipment into the web front's shape.
 * Shipment creation converts the request into a command, then loads the location tree to render
 * the result.
 */
using Microsoft.AspNetCore.Routing;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Warehouse;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Мастер-данные из 1С.</summary>
public static class OneCDataApi
{
    /// <summary>
    /// Extends the admin route group, so every route here sits under the admin prefix plus
    /// /integrations/1c and inherits whatever conventions were applied to that group.
    /// </summary>
    public static void MapOneCDataApi(this RouteGroupBuilder admin)
    {
        var group = admin.MapGroup("/integrations/1c");

        // Unlike the sync routes, this read is not wrapped in Guard, so a 1C exception raised here
        // would not get the 503 or 501 mapping.
        group.MapGet("/counterparties", async (IOneCMasterDataRepository masterData, CancellationToken ct) =>
            Results.Ok((await masterData.ListCounterpartiesAsync(ct)).Select(CounterpartyDto.From)));

        group.MapPost("/master-data/sync", (OneCMasterDataService service, CancellationToken ct) =>
            Guard(async () =>
            {
                var result = await service.SyncAsync(ct);
                // Only the three counters from the sync result are exposed in the response.
                return Results.Ok(new { result.Counterparties, result.ProductMeasures, result.Skipped });
            }));

        // Заказы 1С: переимпорт и накладная для терминала.
        group.MapGet("/orders", async (OneCOrderService service, CancellationToken ct) =>
            Results.Ok((await service.ListAsync(ct)).Select(OrderDto.From)));

        group.MapPost("/orders/sync", (OneCOrderService service, CancellationToken ct) =>
            Guard(async () =>
            {
                // The sync is attributed to the fixed actor string "admin@local" whoever calls the
                // route.
                var result = await service.SyncAsync("admin@local", ct);
                // The list is reloaded after the sync, so one response carries both the outcome
                // counters and the current full order list.
                var all = await service.ListAsync(ct);
                return Results.Ok(new
                {
                    result.New,
                    result.Unchanged,
                    result.Updated,
                    result.Rebuilt,
                    result.Flagged,
                    result.Errors,
                    Orders = all.Select(OrderDto.From),
                });
            }));

        // Not wrapped in Guard, so the ArgumentException that ToCommand throws for an unknown
        // policy propagates out of the handler.
        group.MapPost("/orders/shipments", async (
            ShipmentFromOrdersRequest request,
            OneCOrderService service,
            LocationService locations,
            CancellationToken ct) =>
        {
            var shipment = await service.CreateShipmentAsync(request.ToCommand(), "admin@local", ct);
            // The location tree is fetched after creation and passed to ShipmentDto.From together
            // with the new shipment.
            var tree = await locations.TreeAsync(ct);
            return Results.Ok(ShipmentDto.From(shipment, tree, null));
        });
    }

    /// <summary>
    /// Awaiting work inside the try lets exceptions from the async body be caught here. Only the
    /// two 1C exception types are mapped, to 503 "onec.unavailable" and 501 "onec.not_supported"
    /// with the message as title. Any other exception escapes.
    /// </summary>
    private static async Task<IResult> Guard(Func<Task<IResult>> work)
    {
        try
        {
            return await work();
        }
        catch (OneCUnavailableException e)
        {
            return Results.Problem(title: e.Message, statusCode: StatusCodes.Status503ServiceUnavailable,
                extensions: new Dictionary<string, object?> { ["code"] = "onec.unavailable" });
        }
        catch (OneCNotSupportedException e)
        {
            return Results.Problem(title: e.Message, statusCode: StatusCodes.Status501NotImplemented,
                extensions: new Dictionary<string, object?> { ["code"] = "onec.not_supported" });
        }
    }

    public sealed record ShipmentFromOrdersRequest(
        IReadOnlyList<string> OrderIds,
        string Number,
        ShipmentApi.VehicleRequest? Vehicle,
        DateOnly? PlannedDate,
        Driver? Driver,
        ShipmentApi.PartyRequest? Carrier,
        string? RouteId,
        Guid? WarehouseLocationId,
        string? StagingLocation,
        string? ShortShipmentPolicy,
        Guid? Id)
    {
        /// <summary>
        /// A null OrderIds becomes an empty list. The policy text has its underscores removed and
        /// is parsed case-insensitively, so "require_resolution" becomes "requireresolution" and
        /// matches RequireResolution. A null policy defaults to RequireResolution, and any other
        /// text that fails to parse throws ArgumentException.
        /// </summary>
        public CreateShipmentFromOrdersCommand ToCommand() =>
            new(
                OrderIds ?? Array.Empty<string>(),
                Number,
                Vehicle is null ? null : new ZennoZo.Domain.Outbound.Vehicle(Vehicle.Id, Vehicle.Plate, Vehicle.Description, Vehicle.TrailerPlate),
                PlannedDate,
                Driver,
                Carrier?.ToParty(),
                RouteId,
                WarehouseLocationId,
                StagingLocation,
                ShortShipmentPolicy is not null
                    && Enum.TryParse<ZennoZo.Domain.Outbound.ShortShipmentPolicy>(ShortShipmentPolicy.Replace("_", ""), ignoreCase: true, out var policy)
                    ? policy
                    : ShortShipmentPolicy is null
                        ? ZennoZo.Domain.Outbound.ShortShipmentPolicy.RequireResolution
                        : throw new ArgumentException("Unknown ShortShipmentPolicy: " + ShortShipmentPolicy),
                Id);
    }

    /// <summary>Контрагент в форме вебфронта.</summary>
    public sealed record CounterpartyDto(
        string Id,
        string Name,
        string? Inn,
        string? Kpp,
        string? Country,
        string? Address,
        string? EdoParticipantId,
        string? EtrnParticipantId)
    {
        /// <summary>
        /// The 1C identifier becomes the DTO's Id.
        /// </summary>
        public static CounterpartyDto From(Domain.Catalog.Counterparty c) =>
            new(c.OneCId, c.Name, c.Inn, c.Kpp, c.CountryCode, c.Address, c.EdoParticipantId, c.EtrnParticipantId);
    }

    /// <summary>Заказ 1С с состоянием импорта и накладной, если она уже собрана.</summary>
    public sealed record OrderDto(
        string Id,
        string? Number,
        DateTimeOffset? Date,
        string? Status,
        string State,
        bool Importable,
        string Flag,
        string? Warehouse,
        CounterpartyDto? Customer,
        string? DeliveryAddress,
        DateOnly? ShipmentDate,
        object? Transport,
        Guid? ShipmentId,
        string? ShipmentNumber,
        string? ShipmentStatus,
        IReadOnlyList<object> Lines)
    {
        /// <summary>
        /// Importable is true only in the New state. An empty warehouse name is sent as null.
        /// Transport and the three shipment fields stay null when the order has no transport or no
        /// linked shipment.
        /// </summary>
        public static OrderDto From(OneCOrderView v) => new(
            v.Order.SourceId,
            v.Order.Number,
            v.Order.Date,
            v.Order.Status,
            ApiEnum.Name(v.State),
            v.State == OneCOrderState.New,
            v.Stored.Flag,
            string.IsNullOrEmpty(v.Order.Warehouse.Name) ? null : v.Order.Warehouse.Name,
            v.Order.Customer is null ? null : CounterpartyDto.From(v.Order.Customer),
            v.Order.DeliveryAddress,
            v.Order.ShipmentDate,
            v.Order.Transport is null ? null : new
            {
                v.Order.Transport.LoadingAddress,
                v.Order.Transport.UnloadingAddress,
                v.Order.Transport.Vehicle,
                v.Order.Transport.Trailer,
                v.Order.Transport.Driver,
                Carrier = v.Order.Transport.Carrier is null ? null : CounterpartyDto.From(v.Order.Transport.Carrier),
            },
            v.Shipment?.Id,
            v.Shipment?.Number,
            v.Shipment is { } sh ? ApiEnum.Name(sh.Status) : null,
            v.Order.Lines.Select(l => (object)new
            {
                // Each line is cast to object so the anonymous shape fits the
                // IReadOnlyList<object> parameter.
                l.LineNo,
                ProductId = l.Product.SourceId,
                Product = l.Product.Name,
                l.Gtin,
                l.Quantity,
                l.Unit,
                l.MarkingCategory,
                l.Measures,
            }).ToList());
    }
}
