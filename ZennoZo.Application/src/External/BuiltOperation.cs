using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.External;

/// <summary>
/// Операция, собранная обработчиком из входных данных: ещё не записана, координатор сохраняет её
/// вместе с замороженным содержимым шага.
/// </summary>
/// <param name="Subject">Вторая часть ключа идемпотентности рядом с задачей и видом.</param>
/// <param name="Payload">Замороженное содержимое шага системы обработчика.</param>
/// <param name="AuditDetails">Что попадает в запись журнала о планировании.</param>
public sealed record BuiltOperation(
    Guid OperationId,
    Guid SubjectId,
    OperationKind Kind,
    Guid? ParentId,
    string Subject,
    string Payload,
    object? AuditDetails);
