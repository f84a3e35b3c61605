/*
 * Runs the regulatory planning service over a SQLite-backed rig and a task the rig has already
 * received. Planning is repeatable per task, its actions link to operations the receipt already
 * made, and new supplier facts add a second revision without losing that link. Planning wires the
 * service from the rig's repositories and a fixed business transaction, so each test decides which
 * transaction the planner sees.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Application.Regulation.Planning.RulePacks;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;
using ZennoZo.Infrastructure.Sqlite;
using ZennoZo.Tests.Sqlite;

namespace ZennoZo.Tests.Application;

public sealed class PlanningJobTests
{
    /// <summary>
    /// Builds a fresh service on the rig's database. The options factory always returns the given
    /// transaction, which lets one test plan as Domestic and the other start as Unknown.
    /// </summary>
    static RegulatoryPlanningService Planning(SqliteRig rig, BusinessTransaction transaction) =>
        new(new SqliteRegulatoryPlanRepository(rig.Db),
            new RegulatoryRulePackService(new SqliteRulePackRepository(rig.Db), rig.Get<IAuditLog>(), rig.Clock),
            rig.Get<ITaskRepository>(), rig.Get<IShipmentRepository>(), rig.Get<IOperationRepository>(),
            rig.Get<RegulatoryProfileService>(), rig.Clock, new SqliteOneCMasterDataRepository(rig.Db),
            () => new RegulatoryPlannerOptions { Transaction = transaction });

    [Fact]
    public async Task A_confirmed_receipt_is_planned_once_and_its_actions_link_to_the_operations_already_made()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        var planning = Planning(rig, BusinessTransaction.Domestic);

        // Called twice on purpose: the assertions expect a single view at revision 1, so the
        // second call must not add a plan.
        await planning.EnsurePlannedForTaskAsync(taskId);
        await planning.EnsurePlannedForTaskAsync(taskId);

        var view = Assert.Single(await planning.ViewSubjectAsync(taskId));
        Assert.Equal(1, view.Plan.Revision);
        // The receipt made by the rig already produced a ReceiptAcceptance operation, and the 1C
        // action must point at it.
        var oneC = view.Actions.Single(a => a.Action.System == ExternalSystem.OneC);
        Assert.Equal(OperationKind.ReceiptAcceptance, oneC.Operation?.Kind);
        var edo = view.Actions.Single(a => a.Action.System == ExternalSystem.Edo);
        Assert.Equal((PlannedActionOutcome.Required, "UPD_BUYER_TITLE"), (edo.Action.Outcome, edo.Action.Operation));
        Assert.Equal([1], edo.Action.Lines);
    }

    [Fact]
    public async Task New_facts_add_a_revision_that_keeps_the_linked_operation()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        // Starts as Unknown so that the Domestic supplier facts given below are new and the
        // planner has cause to add a revision.
        var planning = Planning(rig, BusinessTransaction.Unknown);
        await planning.EnsurePlannedForTaskAsync(taskId);
        var task = (await rig.Get<ITaskRepository>().FindByIdAsync(taskId))!;

        var stated = await planning.ReceiptEventAsync(task, WarehouseEventType.ReceiptAccepted,
            new SupplierFacts(new PlanningParty("ООО Поставщик", "7700000001"), BusinessTransaction.Domestic));
        // PlanAsync stores the stated event as the next plan revision.
        var (plan, stored) = await planning.PlanAsync(stated!, "admin");

        Assert.Equal(2, stored.Revision);
        Assert.Contains(plan.Required, a => a.System == ExternalSystem.Edo);
        // Read back through the stored view rather than the returned plan, to show the 1C
        // operation link carries into revision 2.
        var oneC = (await planning.ViewSubjectAsync(taskId)).Single().Actions.Single(a => a.Action.System == ExternalSystem.OneC);
        Assert.NotNull(oneC.Action.OperationId);
    }
}
