namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>
/// Нормализованное складское событие: вид и идентичность субъекта, наши роли,
/// вид транспорта и партии.
/// </summary>
public sealed record WarehouseEvent(
    WarehouseEventType Type,
    /// <summary>Вид субъекта: <see cref="TaskSubject"/>, <see cref="ShipmentSubject"/>, <see cref="DispositionSubject"/>.</summary>
    string SubjectKind,
    /// <summary>Идентификатор субъекта события.</summary>
    Guid SubjectId,
    string? SubjectNumber,
    DateTimeOffset OccurredAt,
    /// <summary>Наши роли в событии.</summary>
    IReadOnlyList<OurRole> OurRoles,
    TransportMode Transport,
    /// <summary>Партии события.</summary>
    IReadOnlyList<PlanningConsignment> Consignments,
    /// <summary>Часть распоряжения; задаётся только для <see cref="WarehouseEventType.Disposition"/>.</summary>
    string? Part = null) {
    /// <summary>
    /// Values for SubjectKind. Key is built from Type and SubjectId, not from these, so events with
    /// equal Type and SubjectId are one event whatever SubjectKind holds.
    /// </summary>
    public const string TaskSubject = "TASK";
    public const string ShipmentSubject = "SHIPMENT";
    /// <summary>
    /// Disposition events may set Part, and Key then gets it as a suffix, as in
    /// "Disposition:{SubjectId}:{Part}", keeping parts of one disposition apart.
    /// </summary>
    public const string DispositionSubject = "MERCURY_DISPOSITION";

    /// <summary>Ключ дедупликации: события с равным Key считаются одним.</summary>
    public string Key => Part is null ? $"{Type}:{SubjectId:D}" : $"{Type}:{SubjectId:D}:{Part}";
}
