using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.PutAway;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Замечание с открытым ответом.</summary>
public sealed record DiscrepancyDto(
    Guid Id, string Type, int? LineNo, decimal Quantity, string? Note, bool Mandatory,
    string? Resolution, string? ResolvedBy, DateTimeOffset CreatedAt);

/// <summary>Ячейка с открытым ответом: без <c>CreatedAt</c> / <c>UpdatedAt</c> учёта и внутренних флажков; путь —
/// строка, чтобы клиенту не нужно было обходить дерево ещё раз.</summary>
public sealed record LocationDto(
    Guid Id, Guid? ParentId, string Kind, string Code, string Name, string Purpose, bool Active,
    string Path, IReadOnlyList<string> PathParts)
{
    public static LocationDto From(Location l, LocationTree tree)
    {
        IReadOnlyList<Location> chain = tree.Chain(l.Id);
        // Purpose and Active come from the tree, not the cell's own fields. Path joins the chain's
        // names in order, so names A and B give "A → B".
        return new LocationDto(
            l.Id, l.ParentId, ApiEnum.Name(l.Kind), l.Code, l.Name, ApiEnum.Name(tree.PurposeOf(l.Id)),
            tree.IsEffectivelyActive(l.Id), string.Join(" → ", chain.Select(c => c.Name)),
            chain.Select(c => c.Name).ToList());
    }
}

/// <summary>Задание размещения с открытым ответом.</summary>
public sealed record PutAwayDto(
    Guid Id, Guid ReceivingTaskId, string ReceivingTaskNumber, string Status,
    LocationDto? ReceivingArea, IReadOnlyList<PutAwayLineDto> Lines)
{
    public static PutAwayDto From(PutAwayTask t, LocationTree tree)
    {
        // A null id and an id the tree cannot find both yield null, so an unknown cell shows as
        // null instead of failing.
        LocationDto? ToLoc(Guid? id) => id is { } g && tree.Find(g) is { } l ? LocationDto.From(l, tree) : null;
        // A placement counts as following the suggestion when none was given. Receiving lines
        // report Available as their second state, as the ledger moves them; other states pass
        // through. Null MarkedCodes count as zero.
        return new(
            t.Id, t.ReceivingTaskId, t.ReceivingTaskNumber, ApiEnum.Name(t.Status), ToLoc(t.ReceivingLocationId),
            t.Lines.Select(l => new PutAwayLineDto(
                l.LineNo, l.Spec.SourceLineNo, l.ProductId, l.Spec.ProductName, l.Spec.Unit, l.Quantity,
                l.PlacedQuantity, l.RemainingQuantity, l.IsTracked, l.RemainingCodes.Count,
                ApiEnum.Name(l.State), ApiEnum.Name(l.State == StockState.Receiving ? StockState.Available : l.State),
                ToLoc(l.SuggestedLocationId),
                l.Placements.Select(p => new PutAwayPlacementDto(
                        p.MovementId, ToLoc(p.LocationId), p.Quantity,
                        p.SuggestedLocationId is null || p.SuggestedLocationId == p.LocationId,
                        p.At, p.MarkedCodes?.Count ?? 0))
                    .ToList()))
            .ToList());
    }
}
