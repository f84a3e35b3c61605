using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Application.OneC;

/// <summary>
/// Task-scoped contractor with an optional document number and date.
/// </summary>
public sealed record TaskSupplier(
    Counterparty Counterparty,
    string? DocumentNumber = null,
    DateOnly? DocumentDate = null);

/// <summary>
/// A 1C order as stored, with a SHA-256 of its content. ShipmentId and ShipmentSha256 are null when
/// no shipment is linked, and Flag may be null.
/// </summary>
public sealed record StoredOneCOrder(
    OneCOrder Order,
    string ContentSha256,
    Guid? ShipmentId,
    string? ShipmentSha256,
    string? Flag,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset UpdatedAt);

/// <summary>Result of syncing products and counterparties from a 1C delivery/receipt.</summary>
public sealed record OneCMasterDataSyncResult(
    int Counterparties,
    int ProductMeasures,
    IReadOnlyList<string> Skipped);

/// <summary>Outcome of applying a fresh 1C delivery against what we already have.</summary>
public sealed record OneCOrderSyncResult(
    int New,
    int Unchanged,
    int Updated,
    int Rebuilt,
    int Flagged,
    IReadOnlyList<string> Errors);

/// <summary>What the tasks-section order pane renders from. <see cref="Order"/> is a computed
/// getter over the stored order.</summary>
public sealed record OneCOrderView(
    StoredOneCOrder Stored,
    OneCOrderState State,
    Shipment? Shipment)
{
    /// <summary>
    /// Reads through Stored on every access, so it always matches the stored order instead of
    /// keeping its own value.
    /// </summary>
    public OneCOrder Order => Stored.Order;
}
