/*
 * Turns a Shipment domain object into the API response record, resolving location ids through the
 * LocationTree and deciding whether dispatch is allowed. From maps stops with their lines and
 * allocations, then discrepancies, shortages and held goods, and derives one blocking code from
 * shipment state, discrepancies and the optional regulatory check. All parts that need a full
 * location object go through the shared local LocateStaging.
 */
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.Tasks;
using ZennoZo.Agent.Endpoints;

namespace ZennoZo.Agent.Endpoints;

public sealed record ShipmentDto(
    Guid Id,
    string Number,
    string Status,
    ShipmentVehicleDto Vehicle,
    string? Driver,
    DateOnly PlannedDate,
    string Policy,
    LocationDto? Staging,
    IReadOnlyList<int> LoadingOrder,
    IReadOnlyList<ShipmentStopDto> Stops,
    IReadOnlyList<DiscrepancyDto> Discrepancies,
    IReadOnlyList<ShortageDto> Shortages,
    bool CanDispatch,
    string? DispatchBlockedBy,
    DateTimeOffset? DispatchedAt,
    bool Cancelling = false,
    string? CancelReason = null,
    IReadOnlyList<HeldGoodsDto>? Held = null,
    string? DispatchBlockedMessage = null)
{
    /// <summary>
    /// When regulatory is null, only cancellation, status and discrepancies can block dispatch.
    /// </summary>
    public static ShipmentDto From(Shipment s, LocationTree tree, ZennoZo.Application.Outbound.DispatchReadiness? regulatory = null)
    {
        var stops = s.Stops
            .Select(stop => new ShipmentStopDto(
                stop.Sequence,
                stop.Destination.Name,
                stop.Destination.Address,
                stop.Destination.Ids.Inn,
                ApiEnum.Name(stop.Status),
                stop.IsActive,
                stop.Documents.Select(d => d.Number ?? d.Id).ToList(),
                stop.PickedQuantity,
                stop.LoadedQuantity,
                stop.LeftToLoad,
                stop.Lines.Select(line =>
                {
                    // Sums s.LeftInStaging over every pick whose LineNo matches this line.
                    var leftInStaging = s.Picks.Where(p => p.LineNo == line.LineNo).Sum(s.LeftInStaging);
                    // Only the first allocation that still has remaining quantity sets the line's
                    // staging location. If none has any, null is passed on and the staging field
                    // ends up null.
                    var firstAllocation = line.Allocations.FirstOrDefault(a => a.RemainingQuantity > 0);
                    // The outstanding quantity is clamped at zero, so ordered 5 and picked 7 gives
                    // 0, not -2. An allocation whose location is missing from the tree shows the
                    // code "?".
                    return new ShipmentLineDto(
                        line.LineNo, line.ProductId, line.ProductName, line.Gtin, line.Unit, ApiEnum.Name(line.Tracking),
                        line.OrderedQuantity, line.AllocatedQuantity, line.PickedQuantity, leftInStaging, line.LoadedQuantity,
                        Math.Max(0, line.OrderedQuantity - line.PickedQuantity), line.SourceOrderId, line.SourceOrderNumber,
                        LocateStaging(firstAllocation?.LocationId),
                        line.Allocations.Select(a => new ShipmentAllocationDto(
                            a.ReservationId,
                            tree.Find(a.LocationId)?.Code ?? "?",
                            a.Lot, a.ExpiryDate, a.Quantity, a.PickedQuantity, a.RemainingQuantity, a.IsReleased, a.Codes?.Count ?? 0)).ToList());
                }).ToList()))
            .ToList();
        // Blocking discrepancies stop dispatch unless the policy is AllowShortShipment and every one of
        // them is a shortage. Open non-blocking ones never affect dispatch.
        var blocking = s.Discrepancies.Where(d => d.BlocksConfirmation).ToList();
        // Resolved and open discrepancies are both listed, and the resolution name is null while a
        // discrepancy is unresolved.
        var discrepancies = s.Discrepancies.Select(d => new DiscrepancyDto(
            d.Id,
            ApiEnum.Name(d.Type),
            d.LineNo,
            d.Quantity,
            d.Note,
            d.BlocksConfirmation,
            d.Resolution is { } resolution ? ApiEnum.Name(resolution) : null,
            d.ResolvedBy,
            d.CreatedAt)).ToList();
        // Shortage discrepancies must carry a LineNo, because the forced .Value throws otherwise.
        // Resolved shortages stay in the list and are marked through IsOpen.
        var shortages = s.Discrepancies.Where(d => d.Type == DiscrepancyType.Shortage).Select(d =>
        {
            var line = s.Line(d.LineNo!.Value);
            return new ShortageDto(d.Id, line.StopSequence, s.Stop(line.StopSequence).Destination.Name, line.LineNo, line.ProductName, line.Unit, d.Quantity, d.IsOpen, d.ResolvedBy);
        }).ToList();

        // Порядок — продуктовый, не UI-детал: сначала что физически мешает,
        // потом «открыто несоответствий: N».
        string? blockedBy = s.IsCancelling ? "shipment.cancelling"
            : s.Status != OutboundStatus.Loaded ? "shipment.not_loaded"
            : ((blocking.Count > 0 && !(s.Policy == ShortShipmentPolicy.AllowShortShipment && blocking.All(d => d.Type == DiscrepancyType.Shortage)))
                ? "shipment.open_discrepancies"
                : (regulatory is { Allowed: false } ? regulatory.Code ?? "shipment.not_ready" : null));
        // Текст под блокировкой — деталь (что именно не готово), из DomainException; код — контракт.
        string? blockedMessage = blockedBy is not null && regulatory is { Allowed: false } && blockedBy == regulatory.Code ? regulatory.Message : null;
        // CanDispatch is exactly blockedBy being null. For example, take a Loaded shipment with
        // policy AllowShortShipment and one blocking shortage, plus regulatory Allowed false with
        // Code null. The discrepancy check passes, so blockedBy becomes "shipment.not_ready". The
        // message is null because that code differs from regulatory.Code.
        return new ShipmentDto(s.Id, s.Number, ApiEnum.Name(s.Status),
            new ShipmentVehicleDto(s.Route.Vehicle.Id, s.Route.Vehicle.Plate, s.Route.Vehicle.Description),
            s.Route.Driver?.Name, s.Route.PlannedDate, ApiEnum.Name(s.Policy), LocateStaging(s.StagingLocationId),
            s.LoadingOrder, stops, discrepancies, shortages, blockedBy is null, blockedBy, s.DispatchedAt,
            s.IsCancelling, s.CancelReason,
            s.Held.Select(h =>
            {
                // Each held entry must match an existing line and stop. A staging location missing
                // from the tree shows the code "?".
                var line = s.Line(h.LineNo);
                return new HeldGoodsDto(h.StopSequence,
                    s.Stop(h.StopSequence).Destination.Name, h.LineNo, line.ProductName, line.Unit,
                    ApiEnum.Name(line.Tracking), h.OnVehicle, h.Quantity, h.Codes, h.Lot, h.ExpiryDate,
                    tree.Find(h.StagingLocationId)?.Code ?? "?",
                    LocateStaging(h.FromLocationId));
            }).ToList(),
            blockedMessage);

        // Returns null, despite the non-nullable return type, when the id is null or not found in
        // the tree.
        LocationDto LocateStaging(Guid? id) => id switch { { } locId when tree.Find(locId) is { } loc => LocationDto.From(loc, tree), _ => null! };
    }
}
