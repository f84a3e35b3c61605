/*
 * Storage port for regulatory plans: current plans are found by event key or subject, listed, and
 * inserted, and planned actions are linked to operations.
 */
namespace ZennoZo.Application.Regulation.Planning;

/// <summary>Порт репозитория регуляторных планов.</summary>
public interface IRegulatoryPlanRepository
{
    Task<StoredRegulatoryPlan?> FindCurrentAsync(
        string eventKey, CancellationToken ct = default);

    Task<IReadOnlyList<StoredRegulatoryPlan>> ListCurrentBySubjectAsync(
        Guid subjectId, CancellationToken ct = default);

    /// <summary>
    /// Callers that omit limit get at most 100 plans.
    /// </summary>
    Task<IReadOnlyList<StoredRegulatoryPlan>> ListCurrentAsync(
        int limit = 100, CancellationToken ct = default);

    Task<IReadOnlySet<string>> EventKeysAsync(CancellationToken ct = default);

    Task<bool> InsertAsync(
        StoredRegulatoryPlan plan, CancellationToken ct = default);

    Task LinkOperationAsync(
        Guid actionId, Guid operationId, CancellationToken ct = default);
}
