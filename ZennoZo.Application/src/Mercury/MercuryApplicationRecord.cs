namespace ZennoZo.Application.Mercury;

/// <summary>Запись о заявке в «Меркурий»: идентификатор заявки, идентификатор операции, вид, статус, результат и ошибки.</summary>
public sealed record MercuryApplicationRecord(
    string ApplicationId,
    Guid OperationId,
    string Kind,
    string Status,
    string? Result,
    string? Errors,
    DateTimeOffset RecordedAt);
