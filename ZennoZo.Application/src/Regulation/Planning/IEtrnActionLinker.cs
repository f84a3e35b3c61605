using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation.Planning;

/// <summary>
/// Связывает плановое действие с ТрН и сообщает его внешнее состояние.
/// </summary>
public interface IEtrnActionLinker
{
    /// <summary>
    /// Ensures the action is bound to a transport waybill.
    /// </summary>
    Task EnsureLinkedAsync(
        StoredRegulatoryPlan plan,
        StoredPlannedAction action,
        CancellationToken ct = default);

    /// <summary>
    /// Null means no external state is available for this action yet.
    /// </summary>
    Task<(ExternalActionState State, string? Outcome)?> StateAsync(
        StoredRegulatoryPlan plan,
        StoredPlannedAction action,
        CancellationToken ct = default);
}
