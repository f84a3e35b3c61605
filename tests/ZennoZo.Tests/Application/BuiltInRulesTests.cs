using ZennoZo.Application.Regulation.Planning.RulePacks;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Tests.Application;

public sealed class BuiltInRulesTests
{
    static WarehouseEvent Receipt(BusinessTransaction transaction, ChestnyZnakMode mode, bool mercury) =>
        new(WarehouseEventType.ReceiptAccepted, WarehouseEvent.TaskSubject, Guid.NewGuid(), "П-1",
            DateTimeOffset.UnixEpoch, [OurRole.Recipient], TransportMode.Unknown,
            [new PlanningConsignment("supplier", "поставка", new PlanningParty("ООО Поставщик", "7700000000"),
                transaction, null, [new PlanningLine(1, Guid.NewGuid(), "вода", "04600000000000", mode, "water",
                    mercury, false, 10, [])])]);

    [Fact]
    public void A_domestic_marked_receipt_requires_the_buyer_title_and_the_code_acceptance()
    {
        var plan = new RegulatoryOperationPlanner(BuiltInRules.Create())
            .Plan(Receipt(BusinessTransaction.Domestic, ChestnyZnakMode.Individual, mercury: true));

        var required = plan.Required.Select(a => (a.System, a.Operation)).ToList();
        Assert.Contains((ExternalSystem.Edo, "UPD_BUYER_TITLE"), required);
        Assert.Contains((ExternalSystem.ChestnyZnak, "ACCEPTANCE"), required);
        Assert.Contains((ExternalSystem.Mercury, "VSD_INCOMING"), required);
        Assert.Contains((ExternalSystem.OneC, "ACCEPTANCE"), required);
        Assert.Equal("supplier", plan.Required.Single(a => a.System == ExternalSystem.Edo).Consignment);
    }

    [Fact]
    public void An_import_is_left_to_configuration_and_unmarked_goods_need_no_code_actions()
    {
        var import = new RegulatoryOperationPlanner(BuiltInRules.Create())
            .Plan(Receipt(BusinessTransaction.Import, ChestnyZnakMode.Individual, mercury: false));
        var plain = new RegulatoryOperationPlanner(BuiltInRules.Create())
            .Plan(Receipt(BusinessTransaction.Domestic, ChestnyZnakMode.None, mercury: false));

        Assert.All(import.Actions.Where(a => a.System is ExternalSystem.Edo or ExternalSystem.ChestnyZnak),
            a => Assert.Equal(PlannedActionOutcome.NeedsConfiguration, a.Outcome));
        Assert.Equal([ExternalSystem.OneC], plain.Actions.Select(a => a.System));
    }
}
