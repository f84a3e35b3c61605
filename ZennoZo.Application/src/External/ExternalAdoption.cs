using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.External;

/// <summary>
/// Состояние, которого операция уже достигла вне очереди: с ним она принимается
/// (<see cref="ExternalOperationCoordinator.AdoptAsync{TInput}"/>).
/// </summary>
/// <param name="Signature">Подпись, сделанная ранее; повторно документ не подписывается.</param>
/// <param name="AwaitsPerson">Неясный шаг ждёт человека, а не автоматической проверки.</param>
public sealed record ExternalAdoption(
    ExternalStepStatus Status,
    string? ExternalReference,
    string? LastError,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    byte[]? Signature,
    DateTimeOffset? NotBefore,
    bool AwaitsPerson,
    string? ProviderStatus);
