/*
 * Adds a GET endpoint to the admin route group that runs the 1C integration check and returns its
 * status as a flat JSON object. The optional refresh flag is passed to OneCIntegration.CheckAsync,
 * which decides what refreshing means. Dto then projects the status so that every field stays
 * present even when no capability data was obtained.
 */
using ZennoZo.Application.OneC;

namespace ZennoZo.Agent.Endpoints;

public static class OneCIntegrationApi
{
    public static void MapOneCIntegrationApi(this RouteGroupBuilder admin)
    {
        // refresh binds as a nullable query value, and an absent value becomes false.
        // OneCIntegration comes from the service container.
        admin.MapGet("/integrations/1c", async (bool? refresh, OneCIntegration oneC, CancellationToken ct) =>
            Results.Ok(Dto(await oneC.CheckAsync(refresh ?? false, ct))));
    }

    /// <summary>
    /// With null Capabilities, supported is false and missing is an empty array. report falls back
    /// to a Russian "1C unavailable" message followed by the error text, and editionCode, source,
    /// configuration, features and platform are null. package is null whenever Capabilities or its
    /// Package is missing. source is the enum's text upper-cased. The edition display name combines
    /// the edition with the configuration details.
    /// </summary>
    private static object Dto(OneCIntegrationStatus s) => new
    {
        adapter = s.Adapter,
        reachable = s.Reachable,
        checkedAt = s.CheckedAt,
        elapsedMs = s.ElapsedMs,
        error = s.Error,
        supported = s.Capabilities?.Supported ?? false,
        report = s.Capabilities?.Report ?? $"1С недоступна: {s.Error}",
        reason = s.Capabilities?.Reason,
        editionCode = s.Capabilities is null ? null : OneCCompatibilityReport.Code(s.Capabilities.Edition),
        source = s.Capabilities?.Source.ToString().ToUpperInvariant(),
        configuration = s.Capabilities?.Configuration is null ? null : new
        {
            name = s.Capabilities.Configuration.Name,
            synonym = s.Capabilities.Configuration.Synonym,
            version = s.Capabilities.Configuration.Version,
            vendor = s.Capabilities.Configuration.Vendor,
            edition = OneCCompatibilityReport.DisplayName(s.Capabilities.Edition, s.Capabilities.Configuration)
        },
        package = s.Capabilities?.Package is { } p ? new { name = p.Name, adapter = p.Adapter, version = p.Version, contract = p.Contract } : null,
        platform = s.Capabilities?.Platform,
        features = s.Capabilities is null ? null : new
        {
            receiving = s.Capabilities.Features.Receiving,
            acceptance = s.Capabilities.Features.Acceptance,
            placement = s.Capabilities.Features.Placement,
            marking = s.Capabilities.Features.Marking,
            picking = s.Capabilities.Features.Picking,
            shipping = s.Capabilities.Features.Shipping,
            warehouses = s.Capabilities.Features.Warehouses,
            products = s.Capabilities.Features.Products,
            counterparties = s.Capabilities.Features.Counterparties,
            receiptSupplier = s.Capabilities.Features.ReceiptSupplier,
            productMeasures = s.Capabilities.Features.ProductMeasures,
            orders = s.Capabilities.Features.Orders
        },
        missing = s.Capabilities?.Missing ?? Array.Empty<string>()
    };
}
