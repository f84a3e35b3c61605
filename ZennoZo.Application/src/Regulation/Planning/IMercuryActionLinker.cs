using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation.Planning;

/// <summary>
/// Приводит исход заявления Меркурия к состоянию планового действия.
/// </summary>
public interface IMercuryActionLinker
{
    /// <summary>
    /// Null means the Mercury application has no outcome available yet.
    /// </summary>
    Task<(ExternalActionState State, string? Outcome)?> StateAsync(
        StoredRegulatoryPlan plan,
        StoredPlannedAction action,
        CancellationToken ct = default);
}
