namespace ZennoZo.Domain.Inventory;

/// <summary>
/// Current state of one marked unit, keyed by its <see cref="CodeIdentity"/>
/// (GTIN + serial, no crypto tail). Mutable by design: the aggregate books
/// movements, this holds "where is it now" so a scan answers without replaying history.
/// </summary>
public sealed class MarkedUnit
{
    /// <summary>
    /// No validation: callers supply the identity and a consistent state.
    /// </summary>
    public MarkedUnit(
        string codeIdentity,
        Guid productId,
        Guid locationId,
        StockState state,
        Guid lastMovementId,
        DateTimeOffset updatedAt,
        string? lot = null,
        DateOnly? expiryDate = null,
        DateOnly? productionDate = null,
        string? vehicleId = null)
    {
        CodeIdentity = codeIdentity;
        ProductId = productId;
        LocationId = locationId;
        State = state;
        LastMovementId = lastMovementId;
        UpdatedAt = updatedAt;
        Lot = lot;
        ExpiryDate = expiryDate;
        ProductionDate = productionDate;
        VehicleId = vehicleId;
    }

    public string CodeIdentity { get; }
    public Guid ProductId { get; }
    public Guid LocationId { get; private set; }
    public StockState State { get; private set; }
    public Guid LastMovementId { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    // Snapshot from the first scan — the DataMatrix carries these in GS1 AI 10/17/11.
    public string? Lot { get; }
    /// <summary>
    /// Expiry and production dates are fixed at creation and never change on later moves.
    /// </summary>
    public DateOnly? ExpiryDate { get; }
    public DateOnly? ProductionDate { get; }
    public string? VehicleId { get; private set; }

    /// <summary>
    /// Internal so that only the owning aggregate, which books the movement, updates the current
    /// position.
    /// </summary>
    internal void MoveTo(Guid locationId, StockState state, Guid movementId, DateTimeOffset at,
        string? vehicleId = null)
    {
        LocationId = locationId;
        State = state;
        LastMovementId = movementId;
        UpdatedAt = at;
        // A vehicle is kept only in the Loaded state; any other move clears it even if one is
        // passed.
        VehicleId = state == StockState.Loaded ? vehicleId : null;
    }
}
