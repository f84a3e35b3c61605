using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Tasks;

/// <summary>
/// A finding on a task or shipment: what differs from the expectation, on which line,
/// how much, and how it was settled. An open finding blocks confirmation until it is
/// resolved. <see cref="DiscrepancyState"/> is its stored snapshot.
/// </summary>
public sealed class Discrepancy
{
    public Discrepancy(
        Guid id, DiscrepancyType type, int? lineNo, decimal quantity, string? rawPayload, string? note,
        bool isAutomatic, DateTimeOffset createdAt, string createdBy,
        DiscrepancyResolution? resolution = null, DateTimeOffset? resolvedAt = null,
        string? resolvedBy = null, string? resolutionNote = null)
    {
        Id = id; Type = type; LineNo = lineNo; Quantity = quantity; RawPayload = rawPayload; Note = note;
        IsAutomatic = isAutomatic; CreatedAt = createdAt; CreatedBy = createdBy;
        Resolution = resolution; ResolvedAt = resolvedAt; ResolvedBy = resolvedBy; ResolutionNote = resolutionNote;
    }

    public Guid Id { get; }
    public DiscrepancyType Type { get; }
    public int? LineNo { get; }
    public decimal Quantity { get; private set; }
    /// <summary>The scanned payload the finding is about, if a unit code names it.</summary>
    public string? RawPayload { get; }
    public string? Note { get; }
    /// <summary>Raised by the system from scans and counts rather than reported by a person.</summary>
    public bool IsAutomatic { get; }
    public DateTimeOffset CreatedAt { get; }
    public string CreatedBy { get; }

    public DiscrepancyResolution? Resolution { get; private set; }
    public DateTimeOffset? ResolvedAt { get; private set; }
    public string? ResolvedBy { get; private set; }
    public string? ResolutionNote { get; private set; }

    public bool IsOpen => Resolution is null;

    /// <summary>Stops physical confirmation (and dispatch) while it is open.</summary>
    public bool BlocksConfirmation => IsOpen;

    /// <summary>Grows an open finding, e.g. repeated excess scans of loose goods.</summary>
    internal void AddQuantity(decimal quantity)
    {
        if (!IsOpen)
            throw new DomainException("discrepancy.already_resolved", "A resolved discrepancy cannot change.");
        Quantity += quantity;
    }

    internal void Resolve(DiscrepancyResolution resolution, string by, DateTimeOffset at, string? note)
    {
        if (!IsOpen)
            throw new DomainException("discrepancy.already_resolved", "Discrepancy is already resolved.");
        if (string.IsNullOrWhiteSpace(by))
            throw new DomainException("discrepancy.actor_required", "Who resolved the discrepancy must be recorded.");
        Resolution = resolution;
        ResolvedAt = at;
        ResolvedBy = by;
        ResolutionNote = note;
    }
}
