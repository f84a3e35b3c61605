/*
 * Immutable record carrying warehouse, bin and receiving, shipping or quarantine layout options,
 * each nullable.
 */
namespace ZennoZo.Agent.Setup;

public sealed record StarterLayoutRequest(
    Guid? WarehouseId,
    string? WarehouseSourceId,
    string? WarehouseName,
    int? Bins,
    string? BinPrefix,
    bool? Receiving,
    bool? Shipping,
    bool? Quarantine);
