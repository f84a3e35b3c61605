/*
 * Covers two pure planners. MercuryAllocator splits demand lines over stock entries by FEFO, FIFO
 * or manual choice, and RegulatoryOperationPlanner turns a dispatch event and a rule set into one
 * action per external system. Entry builds a candidate in which only lot, expiry, receipt day and
 * quantity vary; the stock entry guid doubles as its name in the assertions.
 */
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Regulation;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Tests.Domain;

/// <summary>Mercury write-off allocation and the regulatory plan of a warehouse event.</summary>
public sealed class PlanningTests
{
    static readonly DateTimeOffset T = DomainRig.T;
    static readonly Guid Milk = Guid.NewGuid();

    static MercuryAllocationCandidate Entry(string guid, string lot, DateOnly? expiry, int receivedDay, decimal quantity) =>
        new(new ZennoZoLot(Guid.NewGuid(), Milk, lot, null, expiry, T.AddDays(receivedDay), null, null),
            new MercuryStockEntry("ent", guid, guid + "-u", "prod", null, null, quantity, "кг", null, null, null, null,
                MercuryStockEntryStatus.Active, T),
            quantity);

    /// <summary>
    /// soon expires before late, and older has no expiry but was received five days before T, the
    /// earliest of the three. Total stock is 24.
    /// </summary>
    static readonly MercuryAllocationCandidate[] Candidates =
    [
        Entry("late", "L1", new DateOnly(2026, 5, 1), 0, 10),
        Entry("soon", "L2", new DateOnly(2026, 4, 1), 3, 4),
        Entry("older", "L3", null, -5, 10),
    ];

    [Fact]
    public void Mercury_allocation_takes_the_nearest_expiry_first_or_the_operators_choice()
    {
        var demand = new[] { new MercuryDemand(1, Milk, 6, "кг"), new MercuryDemand(2, Milk, 30, "кг") };

        var fefo = MercuryAllocator.Allocate(demand, Candidates, null);
        Assert.Equal(MercuryAllocationPolicy.Fefo, fefo.Policy);
        Assert.Equal(new[] { (1, "soon", 4m), (1, "late", 2m), (2, "late", 8m), (2, "older", 10m) },
            fefo.Portions.Select(p => (p.LineNo, p.Source.Entry.StockEntryGuid, p.Quantity)));
        Assert.False(fefo.Complete);
        Assert.Contains("не хватает 12", Assert.Single(fefo.Problems));

        var fifo = MercuryAllocator.Allocate(demand[..1], Candidates, MercuryAllocationPolicy.Fifo);
        Assert.Equal("older", Assert.Single(fifo.Portions).Source.Entry.StockEntryGuid);

        // Six from late fits the demanded lot L1 and late's 10, so the allocation is complete.
        var manual = MercuryAllocator.Allocate([new MercuryDemand(1, Milk, 6, "кг", Lot: "L1")], Candidates,
            MercuryAllocationPolicy.Manual, [new MercuryManualChoice(1, "late", 6)]);
        Assert.True(manual.Complete);
        Assert.Equal(("late", 6m), (manual.Portions.Single().Source.Entry.StockEntryGuid, manual.Portions.Single().Quantity));

        // soon belongs to lot L2 while the demand asks for L1, and 11 exceeds late's 10. The whole
        // manual allocation is then dropped rather than partly kept, with three problems listed.
        var refused = MercuryAllocator.Allocate([new MercuryDemand(1, Milk, 6, "кг", Lot: "L1")], Candidates,
            MercuryAllocationPolicy.Manual, [new MercuryManualChoice(1, "soon", 4), new MercuryManualChoice(1, "late", 11)]);
        Assert.Empty(refused.Portions);
        Assert.Equal(3, refused.Problems.Count);
    }

    /// <summary>
    /// Every rule is Required and fires on ShipmentDispatched; empty countries or modes restrict
    /// nothing, as etrn.t1 covering both lines shows.
    /// </summary>
    static RegulatoryRule Rule(string id, ExternalSystem system, string operation, IReadOnlyList<string>? countries = null,
        IReadOnlyList<ChestnyZnakMode>? modes = null) => new()
    {
        Id = id, System = system, Operation = operation, Outcome = PlannedActionOutcome.Required,
        Events = [WarehouseEventType.ShipmentDispatched], Title = operation, Explanation = "Нужно.", Source = "закон",
        Countries = countries ?? [], Modes = modes ?? [],
    };

    [Fact]
    public void A_dispatch_is_planned_by_the_rules_that_match_each_line_and_the_rest_asks_for_configuration()
    {
        var rules = new RegulatoryRuleSet("2026.1",
        [
            Rule("cz.ship", ExternalSystem.ChestnyZnak, "LP_SHIP_GOODS", modes: [ChestnyZnakMode.Individual]),
            Rule("cz.pack", ExternalSystem.ChestnyZnak, "AGGREGATION", modes: [ChestnyZnakMode.Aggregate]),
            Rule("etrn.t1", ExternalSystem.Etrn, "T1"),
            Rule("vsd.kz", ExternalSystem.Mercury, "VSD_EXPORT", countries: ["KZ"]),
        ]);
        var consignment = new PlanningConsignment("c1", "Заказ 1", new PlanningParty("Магазин", "7701000001", "RU"),
            BusinessTransaction.Domestic, "ИНН получателя",
            [
                new PlanningLine(1, Guid.NewGuid(), "Сыр", null, ChestnyZnakMode.Individual, "milk", false, true, 2, ["c1", "c2"]),
                new PlanningLine(2, Guid.NewGuid(), "Мясо", null, ChestnyZnakMode.None, null, true, false, 5, []),
            ]);
        var e = new WarehouseEvent(WarehouseEventType.ShipmentDispatched, WarehouseEvent.ShipmentSubject, Guid.NewGuid(), "ОТГ-6",
            T, [OurRole.Sender], TransportMode.Road, [consignment]);

        var plan = new RegulatoryOperationPlanner(rules).Plan(e);

        Assert.Equal(new[]
            {
                (ExternalSystem.OneC, "?", PlannedActionOutcome.NeedsConfiguration, "1,2"),
                (ExternalSystem.Edo, "?", PlannedActionOutcome.NeedsConfiguration, "1"),
                (ExternalSystem.ChestnyZnak, "LP_SHIP_GOODS", PlannedActionOutcome.Required, "1"),
                (ExternalSystem.Etrn, "T1", PlannedActionOutcome.Required, "1,2"),
                (ExternalSystem.Mercury, "?", PlannedActionOutcome.NeedsConfiguration, "2"),
            },
            plan.Actions.Select(a => (a.System, a.Operation, a.Outcome, string.Join(",", a.Lines))));
        Assert.Equal(new[] { "c1", "c2" }, plan.Actions[2].Codes);
        // The reason names the rule the action came from.
        Assert.Contains("Правило etrn.t1 v1", plan.Actions[3].Reason);
        Assert.Equal("2026.1", plan.RuleSetVersion);
    }
}
