namespace ZennoZo.Domain.Outbound;

/// <summary>One PICKED slice to stage on truck bridge.</summary>
public sealed record LoadPortion(
    Guid PickEventId,
    decimal Quantity,
    IReadOnlyList<string> Codes,
    Guid MovementId);
