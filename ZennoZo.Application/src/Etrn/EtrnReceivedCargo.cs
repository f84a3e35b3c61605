namespace ZennoZo.Application.Etrn;

/// <summary>Данные о поступлении груза на склад, заносимые в ПДО.</summary>
public sealed record EtrnReceivedCargo(
    DateTimeOffset ArrivedAt,
    DateTimeOffset DepartedAt,
    DateTimeOffset DeclaredArrival,
    string UnloadingAddress,
    int Places,
    decimal GrossKg,
    decimal? NetKg,
    decimal? VolumeM3,
    string Condition,
    IReadOnlyList<EtrnReceivedLine> Lines,
    string? RefusalReason = null);
