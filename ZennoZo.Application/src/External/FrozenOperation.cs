using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.External;

/// <summary>
/// Записанная внешняя операция; <paramref name="Created"/> ложно, когда такая операция уже была
/// записана раньше и возвращена она.
/// </summary>
public sealed record FrozenOperation(OperationExecution Operation, bool Created);
