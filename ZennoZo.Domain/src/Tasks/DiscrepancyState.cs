namespace ZennoZo.Domain.Tasks;

/// <summary>
/// Immutable snapshot of a <see cref="Discrepancy"/>.
/// </summary>
public sealed record DiscrepancyState(
    Guid Id,
    DiscrepancyType Type,
    int? LineNo,
    decimal Quantity,
    string RawPayload,
    string Note,
    bool IsAutomatic,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    DiscrepancyResolution? Resolution,
    DateTimeOffset? ResolvedAt,
    string? ResolvedBy,
    string? ResolutionNote)
{
    /// <summary>Captures the current state of <paramref name="d"/> as a frozen value record.</summary>
    public static DiscrepancyState From(Discrepancy d) => new(d.Id, d.Type, d.LineNo, d.Quantity, d.RawPayload, d.Note, d.IsAutomatic, d.CreatedAt, d.CreatedBy, d.Resolution, d.ResolvedAt, d.ResolvedBy, d.ResolutionNote);

    /// <summary>Rehydrates into a <see cref="Discrepancy"/>.</summary>
    public Discrepancy ToDiscrepancy() => new(Id, Type, LineNo, Quantity, RawPayload, Note, IsAutomatic, CreatedAt, CreatedBy, Resolution, ResolvedAt, ResolvedBy, ResolutionNote);
}
