using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Domain.PutAway;

/// <summary>
/// A default, NEVER a constraint: the storage area is searched — first where the product
/// lies, then an empty storage leaf, then any storage leaf. QUARANTINE only ever looks for a
/// quarantine node.
/// </summary>
public static class LocationSuggester
{
    // A suggestion must name a real, open leaf location — never an inner node.
    public static Guid? Suggest(
        Guid productId,
        StockState state,
        Guid warehouseId,
        LocationTree tree,
        IEnumerable<StockPlacement> placements)
    {
        // Zero and negative placements are dropped, so they neither attract the product nor mark a
        // location occupied.
        var stock = placements.Where(p => p.Quantity > 0).ToList();

        // Only OPEN locations are candidates: no location that is closed or deactivated is
        // suggested. When nothing is open, no location is suggested at all.
        var open = tree.Subtree(warehouseId)
            .Where(l => l.Id != warehouseId && !tree.HasChildren(l.Id) && tree.IsEffectivelyActive(l.Id))
            .OrderBy(l => l.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Quarantine looks only at quarantine leaves and never falls back to storage; null when
        // none is open.
        if (state is StockState.Quarantine)
        {
            // Candidates are sorted by code ignoring case, so the first quarantine leaf is chosen
            // by code order.
            return open.FirstOrDefault(l => tree.PurposeOf(l.Id) == LocationPurpose.Quarantine)?.Id;
        }

        var storage = open
            .Where(l => tree.PurposeOf(l.Id) == LocationPurpose.Storage)
            .ToList();
        var storageIds = storage.Select(l => l.Id).ToHashSet();

        // Picks the open storage leaf holding the most Available stock of this product; stock in
        // other states is ignored here.
        var hasProduct = stock
            .Where(p => p.ProductId == productId && p.State == StockState.Available && storageIds.Contains(p.LocationId))
            .GroupBy(p => p.LocationId)
            .OrderByDescending(g => g.Sum(p => p.Quantity))
            .FirstOrDefault()?.Key;
        if (hasProduct is not null)
            return hasProduct;

        // Occupancy counts any product in any state, and includes locations outside storage.
        var occupied = stock.Select(p => p.LocationId).ToHashSet();
        // Falls back to the first storage leaf by code even if occupied; null when no storage leaf
        // is open.
        return storage.FirstOrDefault(l => !occupied.Contains(l.Id))?.Id
            ?? storage.FirstOrDefault()?.Id;
    }
}
