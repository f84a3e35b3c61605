using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Abstractions;

public interface IOperationRepository
{
    Task<OperationExecution?> FindAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Finds the task's operation of the given kind without a subject; the overload below narrows
    /// by subject.
    /// </summary>
    Task<OperationExecution?> FindByTaskAsync(Guid taskId, OperationKind kind, CancellationToken ct = default);
    /// <summary>
    /// Adds a subject so one task can hold several operations of the same kind.
    /// </summary>
    Task<OperationExecution?> FindByTaskAsync(Guid taskId, OperationKind kind, string subject,
        CancellationToken ct = default);
    /// <summary>
    /// One call saves the whole operation state.
    /// </summary>
    Task SaveAsync(OperationExecution operation, CancellationToken ct = default);
    Task<IReadOnlyList<OperationExecution>> ListByTaskAsync(Guid taskId, CancellationToken ct = default);
    Task<IReadOnlyList<OperationExecution>> ListAsync(int limit = 200, CancellationToken ct = default);
    /// <summary>
    /// Lists operations not yet finished, so they can be resumed or retried after an interruption.
    /// </summary>
    Task<IReadOnlyList<OperationExecution>> ListUnfinishedAsync(CancellationToken ct = default);

    /// <summary>
    /// Пишет присоединяемое значение <b>только если такого ещё нет</b>; возвращает значение,
    /// которое видят все вызывающие, — первую записанную версию.
    /// </summary>
    Task<string> AttachOnceAsync(Guid operationId, ExternalSystem system, string name, string content,
        CancellationToken ct = default);
    /// <summary>
    /// Reads what AttachOnceAsync stored under the same operation, system and name.
    /// </summary>
    Task<string> FindAttachmentAsync(Guid operationId, ExternalSystem system, string name,
        CancellationToken ct = default);

    /// <summary>Контрольная сумма отправленного по операции пакета; null — не отправлялся.</summary>
    Task<string> PayloadSha256Async(Guid operationId, ExternalSystem system, CancellationToken ct = default);
}
