using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.External;

/// <summary>
/// **Нетипизированная** сторона обработчика: работник владеет всеми видами вызовов и не знает
/// входного типа — только то, что обработчик признаёт своим (<c>Owns</c>).
/// </summary>
public interface IExternalOperationHandler
{
    string Key { get; }
    ExternalSystem System { get; }
    string AuditActor { get; }

    /// <summary>Тема записи аудита: своя у каждой системы.</summary>
    string AuditTopic(OperationExecution operation);

    /// <summary>
    /// Принадлежит ли вызов этому обработчику. Обязан быть **точным**: несколько разных типов
    /// вызовов лежат в одной таблице, и этот признак — то, чем они различимы.
    /// </summary>
    bool Owns(OperationExecution operation);

    /// <summary>Способы ВЫЗОВА. Отправка и опрос — НЕЗАВИСИМЫЕ стороны, ни одна не предполагает
    /// другую.</summary>
    bool CanSend { get; }
    bool CanTrack { get; }
    ExternalOperationTiming Timing { get; }

    /// <summary>
    /// Rebuilds the stored request for one step from the saved operation.
    /// </summary>
    FrozenRequest Thaw(OperationExecution operation, ExternalStep step);

    /// <summary>
    /// Called with the prepared content before submission, so the signature kind is known before
    /// anything is sent.
    /// </summary>
    Task<RegulatoryResult<SignatureRequirement>> SignRequirementsAsync(
        OperationExecution operation, FrozenRequest request, PreparedContent prepared, CancellationToken ct);

    Task<RegulatoryResult<ExternalSubmission>> SubmitAsync(
        OperationExecution operation, FrozenRequest request, SignedRequest signed, CancellationToken ct);

    /// <summary>
    /// Looks up a possibly sent call from the time it was first sent. A null reference in the
    /// result means nothing was found.
    /// </summary>
    Task<RegulatoryResult<string?>> LookupAsync(
        OperationExecution operation, FrozenRequest request, DateTimeOffset firstSentAt, CancellationToken ct);

    /// <summary>
    /// Needs the external reference returned by submission or by lookup.
    /// </summary>
    Task<RegulatoryResult<ExternalPollResult>> PollAsync(
        OperationExecution operation, FrozenRequest request, string externalReference, CancellationToken ct);

    /// <summary>
    /// Each handler maps its own system's errors onto the shared classes.
    /// </summary>
    ExternalErrorClass ClassifyError(RegulatoryError error);
}

/// <summary>
/// **Типизированная** сторона обработчика: создание операции из входного типа.
/// Нетипизированная сторона — выше.
/// </summary>
public interface IExternalOperationHandler<in TInput> : IExternalOperationHandler
{
    /// <summary>
    /// Build returns a RegulatoryResult, so invalid input is reported instead of throwing.
    /// </summary>
    RegulatoryResult<BuiltOperation> Build(TInput input);
}

/// <summary>
/// Источник работы, которая ещё не имеет вызова: подготавливает назревшие операции и
/// возвращает их число.
/// </summary>
public interface IExternalOperationSource
{
    /// <summary>
    /// Returns how many operations were prepared; zero means nothing was due.
    /// </summary>
    Task<int> PrepareDueAsync(CancellationToken ct = default);
}
