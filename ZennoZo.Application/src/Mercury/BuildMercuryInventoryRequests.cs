namespace ZennoZo.Application.Mercury;

/// <summary>
/// One entry in an inventory submission batch: links a product item GUID and document UUID
/// with the new balance from inventory.
/// </summary>
/// <param name="Guid">Product item identifier.</param>
/// <param name="Uuid">Veterinary document identifier.</param>
/// <param name="NewVolume">New balance after the inventory count.</param>
public sealed record MercuryInventoryEntry(
    string Guid,
    string Uuid,
    decimal NewVolume);

/// <summary>
/// Input record for submitting inventory results to Mercury.
/// Records the new balance levels of products after an inventory count.
/// </summary>
/// <param name="LocalTransactionId">Unique transaction identifier.</param>
/// <param name="Initiator">Login of the person submitting the inventory.</param>
/// <param name="EnterpriseGuid">Identifier of the enterprise where the inventory took place.</param>
/// <param name="InventoryDate">Date and time when inventory was performed, with timezone offset.</param>
/// <param name="Entries">Inventory entries.</param>
/// <param name="Reason">Grounds for inventory (optional).</param>
/// <param name="Description">Description of grounds for changing the balance (optional).</param>
public sealed record MercuryInventoryRequest(
    string LocalTransactionId,
    string Initiator,
    string EnterpriseGuid,
    DateTimeOffset InventoryDate,
    IReadOnlyList<MercuryInventoryEntry> Entries,
    string? Reason,
    string? Description);
