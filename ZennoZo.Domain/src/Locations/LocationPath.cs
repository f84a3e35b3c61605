namespace ZennoZo.Domain.Locations;

/// <summary>
/// Renders a location's navigable address — the chain its scannable leaf lives in.
/// Pure; no tree walking, works on a pre-built chain.
/// </summary>
public static class LocationPath
{
    /// <summary>
    /// <paramref name="rootToLeaf"/> chain ("Зона 1" … "Отсек 2") → display string.
    /// <paramref name="from"/> skips levels above it: managers think «Полка 1 / Отсек 2»
    /// and the warehouse never enters it.
    /// </summary>
    public static string Display(IReadOnlyList<Location> rootToLeaf, LocationKind from = LocationKind.Zone)
    {
        // Each element must be the direct child of the previous one; gaps or wrong order throw.
        for (var i = 1; i < rootToLeaf.Count; i++)
        {
            if (rootToLeaf[i].ParentId != rootToLeaf[i - 1].Id)
                throw new ArgumentException("Locations must form a single parent→child chain.", nameof(rootToLeaf));
        }

        var shown = rootToLeaf.Where(l => l.Kind >= from).Select(l => l.Name).ToList();
        // When every level sits above from, the leaf name is still shown; an empty chain yields an
        // empty string.
        return shown.Count > 0 ? string.Join(" / ", shown) : rootToLeaf.LastOrDefault()?.Name ?? "";
    }
}
