using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation.Planning;

/// <summary>
/// Результат плана.
/// </summary>
/// <param name="Plan">Сохранённый план.</param>
/// <param name="Actions">Действия плана.</param>
public sealed record RegulatoryPlanView(
    StoredRegulatoryPlan Plan,
    IReadOnlyList<PlannedActionView> Actions);

/// <summary>
/// Заявленные администратором факты поставщика.
/// </summary>
/// <param name="Supplier">Поставщик.</param>
/// <param name="Transaction">Коммерческое основание.</param>
/// <param name="StatedBy">Кем сообщены.</param>
public sealed record SupplierFacts(
    PlanningParty Supplier,
    BusinessTransaction Transaction = BusinessTransaction.Unknown,
    string StatedBy = "администратор");

/// <summary>
/// Действие плана с состоянием.
/// </summary>
/// <param name="Action">Действие.</param>
/// <param name="State">Состояние.</param>
/// <param name="StateNote">Почему такое состояние.</param>
/// <param name="Operation">Операция фактической подачи.</param>
public sealed record PlannedActionView(
    StoredPlannedAction Action,
    ExternalActionState State,
    string StateNote,
    OperationExecution? Operation);
