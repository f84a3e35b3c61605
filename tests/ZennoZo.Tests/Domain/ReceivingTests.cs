/*
 * Walks a receiving WarehouseTask from start to put-away and checks its guards: manual counts and
 * excess, marked-code scans and their findings, matching a code to the right line, lifecycle
 * transitions, and ledger rules for put-away movements. Started creates a task in the rig's
 * warehouse and passes it through MarkReady and Start with one device, which every scan and count
 * then uses. The ledger tests apply movements made by PutAwayTask to show how received stock
 * leaves the receiving zone.
 */
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Tests.Domain;

public sealed class ReceivingTests
{
    static readonly DateTimeOffset T = DomainRig.T;
    static readonly Guid Device = Guid.NewGuid();

    /// <summary>
    /// A task must be made ready before it can start; the lifecycle test shows Start refused on a
    /// fresh task.
    /// </summary>
    static WarehouseTask Started(DomainRig rig, params TaskLineSpec[] lines)
    {
        var task = WarehouseTask.Create(Guid.NewGuid(), "1c:ПТ-1", "ПТ-1", WarehouseTaskType.Receiving, T,
            rig.Warehouse.Id, "Склад", lines, T);
        task.MarkReady();
        task.Start(Device, T);
        return task;
    }

    [Fact]
    public void A_counted_receipt_with_accepted_excess_is_put_away_into_the_ledger()
    {
        var rig = new DomainRig();
        var product = Guid.NewGuid();
        var task = Started(rig, new TaskLineSpec(1, product, "Молоко", "04006381333931", "шт", 10, ReconciliationMode.Quantity));

        // Counting 12 against an expected 10 makes an excess of 2 and sends the task to review.
        task.RecordManualCount(Guid.NewGuid(), 1, 12, Device, T, T);
        Assert.Equal(WarehouseTaskStatus.NeedsReview, task.FinishScanning("кладовщик", T));
        var excess = Assert.Single(task.Discrepancies);
        Assert.Equal((DiscrepancyType.Excess, 2m), (excess.Type, excess.Quantity));
        // Back to scanning and done again: the excess found at scan time is still there.
        task.ReturnToScanning();
        Assert.Equal(WarehouseTaskStatus.NeedsReview, task.FinishScanning("кладовщик", T));
        Assert.Equal(excess, Assert.Single(task.Discrepancies));
        // The excess must be settled before confirmation, since an open discrepancy blocks it.
        task.ResolveDiscrepancy(excess.Id, DiscrepancyResolution.Accepted, "старший", T);
        task.ConfirmAfterReview("старший", T);
        Assert.Equal(WarehouseTaskStatus.PhysicallyConfirmed, task.Status);

        // The accepted excess is received too: the plan holds all 12, still in the Receiving
        // state.
        var plan = PutAwayPlanner.Plan(task);
        var line = Assert.Single(plan);
        Assert.Equal((12m, StockState.Receiving), (line.Quantity, line.State));

        var putAway = PutAwayTask.Create(Guid.NewGuid(), task, rig.Warehouse.Id, rig.Receiving.Id, plan, T);
        var ledger = rig.Ledger();
        // Receipt movements first bring the goods into the receiving zone, so the placement has
        // stock to move.
        foreach (var m in putAway.ReceiptMovements("кладовщик", T)) ledger.Apply(m);
        // Placing all 12 returns the movement to apply and completes the put-away task.
        var placed = putAway.Place(Guid.NewGuid(), 1, rig.Bin1, rig.Tree.PurposeOf(rig.Bin1.Id), true, 12, Device, "кладовщик", T)!;
        Assert.True(ledger.Apply(placed));

        Assert.Equal(PutAwayStatus.Completed, putAway.Status);
        Assert.Equal(12m, ledger.Find(new StockKey(product, rig.Bin1.Id, StockState.Available))!.Available);
        // The receiving placement stays in the ledger at zero.
        Assert.Equal(0m, ledger.Find(new StockKey(product, rig.Receiving.Id, StockState.Receiving))!.Quantity);
    }

    [Fact]
    public void Marked_scans_are_judged_and_an_open_finding_blocks_confirmation()
    {
        var rig = new DomainRig();
        const string Gs = "\u001D";
        var expected = new[] { "010400638133393121AAA0001", "010400638133393121AAA0002" };
        var task = Started(rig, new TaskLineSpec(1, Guid.NewGuid(), "Сыр", "04006381333931", "шт", 2,
            ReconciliationMode.Individual, ExpectedCodes: expected));
        ScanResult Scan(string raw) => task.RegisterScan(new ScanInput(Guid.NewGuid(), Device, raw, T), T).Result;

        // The first scan has another element after GS yet matches AAA0001; scanning the same
        // serial again is a Duplicate even with nothing after GS.
        Assert.Equal(ScanResult.Match, Scan("0104006381333931" + "21AAA0001" + Gs + "93ab12"));
        Assert.Equal(ScanResult.Duplicate, Scan("010400638133393121AAA0001" + Gs));
        // A well-formed code the line did not expect is UnexpectedCode, while a bare GTIN is
        // InvalidCode here.
        Assert.Equal(ScanResult.UnexpectedCode, Scan("010400638133393121ZZZ0009" + Gs));
        Assert.Equal(ScanResult.InvalidCode, Scan("04006381333931"));

        // One unit is missing and a foreign code was scanned: review, and no confirmation while open.
        Assert.Equal(WarehouseTaskStatus.NeedsReview, task.FinishScanning("кладовщик", T));
        Assert.Equal("task.open_discrepancies",
            Assert.Throws<DomainException>(() => task.ConfirmAfterReview("старший", T)).Code);
        // Rejecting both findings, the missing AAA0002 and the foreign ZZZ0009, lets confirmation
        // through, and only the matched code reaches the put-away plan.
        foreach (var d in task.Discrepancies) task.ResolveDiscrepancy(d.Id, DiscrepancyResolution.Rejected, "старший", T);
        task.ConfirmAfterReview("старший", T);

        Assert.Equal(new[] { "010400638133393121AAA0001" }, PutAwayPlanner.Plan(task).Single().MarkedCodes);
    }

    [Fact]
    public void A_marking_code_goes_to_the_line_of_the_same_product_that_expects_it()
    {
        var rig = new DomainRig();
        var product = Guid.NewGuid();
        var task = Started(rig,
            new TaskLineSpec(1, product, "Сыр", "04006381333931", "шт", 1, ReconciliationMode.Individual, ExpectedCodes: ["010400638133393121AAA0001"]),
            new TaskLineSpec(2, product, "Сыр", "04006381333931", "шт", 1, ReconciliationMode.Individual, ExpectedCodes: ["010400638133393121AAA0002"]));

        var scan = task.RegisterScan(new ScanInput(Guid.NewGuid(), Device, "010400638133393121AAA0002\u001D", T), T);
        Assert.Equal((ScanResult.Match, (int?)2), (scan.Result, scan.LineNo));
        Assert.Empty(task.Discrepancies);
    }

    [Fact]
    public void The_task_lifecycle_refuses_illegal_moves_and_unblocks_to_where_it_stopped()
    {
        var rig = new DomainRig();
        var task = WarehouseTask.Create(Guid.NewGuid(), "1c:ПТ-2", "ПТ-2", WarehouseTaskType.Receiving, T,
            rig.Warehouse.Id, "Склад", [new TaskLineSpec(1, Guid.NewGuid(), "Молоко", null, "шт", 1, ReconciliationMode.Quantity)], T);

        // A newly created task is not yet Ready, so Start is illegal.
        Assert.Equal("task.illegal_transition", Assert.Throws<DomainException>(() => task.Start(Device, T)).Code);
        task.MarkReady();
        // While the task is blocked, review actions are refused; Unblock returns it to Ready, the
        // status it held before Block.
        task.Block("инвентаризация");
        Assert.Equal("task.not_reviewable", Assert.Throws<DomainException>(() =>
            task.ResolveDiscrepancy(Guid.NewGuid(), DiscrepancyResolution.Accepted, "старший", T)).Code);
        task.Unblock();
        Assert.Equal(WarehouseTaskStatus.Ready, task.Status);
        // Cancel is final: MarkReady afterwards is illegal.
        task.Cancel("ошибка 1С");
        Assert.Equal("task.illegal_transition", Assert.Throws<DomainException>(() => task.MarkReady()).Code);
    }

    [Fact]
    public void The_ledger_refuses_a_put_away_that_keeps_goods_in_receiving_or_changes_their_state()
    {
        var rig = new DomainRig();
        var product = Guid.NewGuid();
        var ledger = rig.Ledger(new StockPlacement(Guid.NewGuid(), new StockKey(product, rig.Receiving.Id, StockState.Receiving), 5, 0, T));
        Movement PutAway(Guid to, StockState state) => new(Guid.NewGuid(), MovementType.PutAway, product, 5,
            rig.Receiving.Id, StockState.Receiving, to, state, T, "кладовщик");

        // A put-away must leave the receiving zone and may not change state to Damaged; each
        // breach has its own code.
        Assert.Equal("putaway.target_is_receiving",
            Assert.Throws<DomainException>(() => ledger.Apply(PutAway(rig.Receiving.Id, StockState.Available))).Code);
        Assert.Equal("movement.not_allowed",
            Assert.Throws<DomainException>(() => ledger.Apply(PutAway(rig.Bin1.Id, StockState.Damaged))).Code);

        var ok = PutAway(rig.Bin1.Id, StockState.Available);
        // Applying the same movement again returns false and moves nothing more, so Bin1 holds 5.
        Assert.True(ledger.Apply(ok));
        Assert.False(ledger.Apply(ok));
        Assert.Equal(5m, ledger.Find(new StockKey(product, rig.Bin1.Id, StockState.Available))!.Quantity);
    }
}
