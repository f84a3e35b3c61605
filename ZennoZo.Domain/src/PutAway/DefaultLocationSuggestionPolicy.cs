namespace ZennoZo.Domain.PutAway;

/// <summary>
/// The built-in suggestion policy: the tree-first algorithm, wrapping
/// <see cref="LocationSuggester"/>. Replaceable without touching consumers; declared
/// Suggested/Built-in in PLUGIN_CATALOG.
/// </summary>
public sealed class DefaultLocationSuggestionPolicy : ILocationSuggestionPolicy
{
    /// <summary>
    /// Passes the request through unchanged; the returned value is null when no location fits.
    /// </summary>
    public Guid? Suggest(SuggestionRequest request) =>
        LocationSuggester.Suggest(request.ProductId, request.State, request.WarehouseId, request.Locations, request.Placements);
}
