/*
 * Exposes the shipment lifecycle as routes under /shipments in the terminal group, so every call
 * has already passed the device-token filter that SkladApi installs. Each route runs one
 * OutboundService operation and renders the resulting shipment through ShowAsync, which also loads
 * the location tree and the dispatch readiness, so every step returns the same shape. Steps done
 * by hand on a phone (picks, loads, unloads, returns) also pass the device id and an actor string
 * read from the request context. The request records turn web-front forms into domain commands.
 */
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Warehouse;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Отгрузки: рейс от создания через отбор и погрузку до отправки, отмена и возврат.</summary>
public static class ShipmentApi
{
    /// <summary>
    /// The group must carry the filter that stores the Device in HttpContext.Items, because
    /// SkladApi.DeviceOf casts that entry without checking it.
    /// </summary>
    public static void MapShipmentApi(this RouteGroupBuilder terminal)
    {
        var shipments = terminal.MapGroup("/shipments");

        // A missing "all" query value means false, and the flag goes straight to the repository;
        // the list uses the short summary shape, not ShowAsync.
        shipments.MapGet("", async (bool? all, IShipmentRepository repository, CancellationToken ct) =>
            Results.Ok((await repository.ListAsync(all ?? false, ct)).Select(ShipmentSummaryDto.From)));
        // A single shipment is rendered the same way as a mutation result, including readiness.
        shipments.MapGet("/{id:guid}", async (Guid id, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.GetAsync(id, ct), ct));

        shipments.MapPost("", async (CreateRequest body, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.CreateAsync(body.ToCommand(), ct), ct));
        // Lets the service choose the allocations itself; the manual alternative is the route
        // below.
        shipments.MapPost("/{id:guid}/auto-allocate", async (Guid id, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.AutoAllocateAsync(id, ct), ct));
        // Manual allocation of one reservation line to a placement, with a quantity and optional
        // marking codes passed through unchanged.
        shipments.MapPost("/{id:guid}/allocations", async (Guid id, AllocateRequest body, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.AllocateAsync(id, body.ReservationId, body.LineNo, body.PlacementId,
                body.Quantity, body.Codes, ct), ct));
        shipments.MapPost("/{id:guid}/confirm-allocation", async (Guid id, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.ConfirmAllocationAsync(id, ct), ct));

        // PickAsync returns more than the shipment, but only its Shipment part reaches the
        // response.
        shipments.MapPost("/{id:guid}/picks", async (Guid id, PickCommand body, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, (await o.PickAsync(id, body, SkladApi.DeviceOf(http).Id, SkladApi.Actor(http), ct)).Shipment, ct));
        // Reports a shortage at the bin for one reservation; no device or actor is recorded for
        // this step.
        shipments.MapPost("/{id:guid}/allocations/{reservationId:guid}/short", async (Guid id, Guid reservationId, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.ReportShortAtBinAsync(id, reservationId, ct), ct));
        // The stop is an integer route segment, so a non-numeric value does not match this route
        // at all.
        shipments.MapPost("/{id:guid}/stops/{stop:int}/picked", async (Guid id, int stop, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.FinishPickingAsync(id, stop, SkladApi.Actor(http), ct), ct));
        // Like picking, only the shipment part of the load result is returned.
        shipments.MapPost("/{id:guid}/loads", async (Guid id, LoadCommand body, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, (await o.LoadAsync(id, body, SkladApi.DeviceOf(http).Id, SkladApi.Actor(http), ct)).Shipment, ct));
        // Confirms that one stop is loaded; unlike loading, it takes no body and no actor.
        shipments.MapPost("/{id:guid}/stops/{stop:int}/loaded", async (Guid id, int stop, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.ConfirmStopLoadedAsync(id, stop, ct), ct));
        // Шлюз Меркурия может отказать: его код и текст приходят как 422.
        shipments.MapPost("/{id:guid}/dispatch", async (Guid id, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, (await o.DispatchAsync(id, SkladApi.Actor(http), ct)).Shipment, ct));
        // The resolution name is parsed before the service is called, so an unknown name throws
        // ArgumentException and the shipment is left untouched.
        shipments.MapPost("/{id:guid}/discrepancies/{discrepancyId:guid}/resolve", async (Guid id, Guid discrepancyId,
                SkladApi.ResolveRequest body, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.ResolveDiscrepancyAsync(id, discrepancyId,
                SkladApi.Parse<DiscrepancyResolution>(body.Resolution), SkladApi.Actor(http), body.Note, ct), ct));
        // The free-text reason goes to the service together with the acting device.
        shipments.MapPost("/{id:guid}/cancel", async (Guid id, CancelRequest body, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.CancelAsync(id, body.Reason, SkladApi.Actor(http), ct), ct));
        // Unload and return pass the device id and the actor in the same way as picks and loads.
        shipments.MapPost("/{id:guid}/unloads", async (Guid id, UnloadCommand body, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, (await o.UnloadAsync(id, body, SkladApi.DeviceOf(http).Id, SkladApi.Actor(http), ct)).Shipment, ct));
        shipments.MapPost("/{id:guid}/returns", async (Guid id, ReturnToStorageCommand body, HttpContext http, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, (await o.ReturnToStorageAsync(id, body, SkladApi.DeviceOf(http).Id, SkladApi.Actor(http), ct)).Shipment, ct));
        // Marks one stop delivered, by its number within the shipment.
        shipments.MapPost("/{id:guid}/stops/{stop:int}/delivered", async (Guid id, int stop, OutboundService o, LocationService l, CancellationToken ct) =>
            await ShowAsync(o, l, await o.MarkStopDeliveredAsync(id, stop, ct), ct));
    }

    /// <summary>Рейс в ответе — с готовностью документов к отправке.</summary>
    private static async Task<IResult> ShowAsync(OutboundService o, LocationService l, Shipment s, CancellationToken ct) =>
        Results.Ok(ShipmentDto.From(s, await l.TreeAsync(ct), await o.DispatchReadinessAsync(s, ct)));

    /// <summary>Машина рейса.</summary>
    public sealed record VehicleRequest(string Id, string Plate, string? Description, string? TrailerPlate);

    /// <summary>Участник рейса (перевозчик, получатель) в форме вебфронта.</summary>
    public sealed record PartyRequest(string Name, string? Address, string? Inn, string? Kpp,
        string? EtrnParticipantId = null, string? OneCCounterpartyId = null,
        string? MercuryBusinessEntityGuid = null, string? MercuryEnterpriseGuid = null)
    {
        /// <summary>
        /// Gathers all identifiers into PartyIds; optional ids a form leaves out stay null.
        /// </summary>
        public Party ToParty() => new(Name, Address,
            new PartyIds(Inn, Kpp, EtrnParticipantId, OneCCounterpartyId, MercuryBusinessEntityGuid, MercuryEnterpriseGuid));
    }

    /// <summary>Новый рейс: машина, дата, точки с их строками.</summary>
    public sealed record CreateRequest(string Number, VehicleRequest Vehicle, DateOnly PlannedDate, IReadOnlyList<StopRequest> Stops,
        Guid? Id = null, Driver? Driver = null, string? RouteId = null, PartyRequest? Carrier = null, PartyRequest? Consignor = null,
        Guid? WarehouseLocationId = null, string? StagingLocation = null, string? ShortShipmentPolicy = null)
    {
        /// <summary>
        /// Stops keep the order of the request and their lines pass unchanged; a missing
        /// ShortShipmentPolicy becomes RequireResolution, and a given one such as
        /// "REQUIRE_RESOLUTION" is parsed with underscores removed and case ignored. The type is
        /// named with its namespace because the property of the same name hides it.
        /// </summary>
        public CreateShipmentCommand ToCommand() => new(Number,
            new Vehicle(Vehicle.Id, Vehicle.Plate, Vehicle.Description, Vehicle.TrailerPlate), PlannedDate,
            [.. Stops.Select(s => new CreateStopCommand(s.Sequence, s.Destination.ToParty(), s.Lines))],
            Id, Driver, RouteId, Carrier?.ToParty(), Consignor?.ToParty(), null, WarehouseLocationId, StagingLocation,
            ShortShipmentPolicy is null ? Domain.Outbound.ShortShipmentPolicy.RequireResolution
                : SkladApi.Parse<ShortShipmentPolicy>(ShortShipmentPolicy));
    }

    /// <summary>
    /// One delivery point: its sequence number, destination party and the lines that go there.
    /// </summary>
    public sealed record StopRequest(int Sequence, PartyRequest Destination, IReadOnlyList<CreateLineCommand> Lines);
    /// <summary>
    /// Codes are optional and stay null when the phone sends none.
    /// </summary>
    public sealed record AllocateRequest(Guid ReservationId, int LineNo, Guid PlacementId, decimal Quantity, IReadOnlyList<string>? Codes = null);
    /// <summary>
    /// Reason for cancelling a shipment, handed to the service as text.
    /// </summary>
    public sealed record CancelRequest(string Reason);
}
