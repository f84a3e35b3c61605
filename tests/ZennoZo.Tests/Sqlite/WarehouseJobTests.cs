/*
 * Runs the receipt write-back, outbound and pairing flows end to end over the SQLite rig. Each
 * test starts from ReceiveAsync, a confirmed receipt with its excess accepted. Most then place it
 * with PutAwayAsync, which leaves two operations to send: the acceptance and the placement.
 * Failures are injected through rig.OneC.Next and time is moved through rig.Clock, since the
 * services read both from the rig.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Pairing;
using ZennoZo.Application.Sync;
using ZennoZo.Application.Warehouse;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Tests.Sqlite;

/// <summary>The warehouse jobs through the application services over a real SQLite database.</summary>
public sealed class WarehouseJobTests
{
    [Fact]
    public async Task The_acceptance_and_placement_of_a_finished_receipt_are_sent_to_1C_and_retried_after_a_failure()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        await rig.PutAwayAsync(taskId);
        var writeBack = rig.Get<WriteBackService>();
        var operations = rig.Get<IOperationRepository>();

        rig.OneC.Next = WriteBackOutcome.Unavailable;
        await writeBack.SendDueAsync();     // the acceptance fails; the placement waits for it
        var acceptance = (await operations.FindByTaskAsync(taskId, OperationKind.ReceiptAcceptance))!;
        Assert.Equal(ExternalStepStatus.Failed, acceptance.Step(ExternalSystem.OneC).Status);
        // The failed send is not recorded, and the placement never went out.
        Assert.Empty(rig.OneC.Received);
        Assert.Equal(0, await writeBack.SendDueAsync());   // still cooling down

        // RetryDelay(1) is the wait after the first failure, so moving the clock by exactly that
        // makes the acceptance due again.
        rig.Clock.Now += WriteBackService.RetryDelay(1);
        await writeBack.SendDueAsync();
        // Two passes are needed: the first sends the acceptance and the second sends the placement
        // that waited for it.
        await writeBack.SendDueAsync();

        // Both packages belong to the same receipt, so both carry its source id.
        Assert.Equal(new[] { "1c-receipt-1", "1c-receipt-1" }, rig.OneC.Received.Select(r => r.TaskSourceId));
        Assert.All(await operations.ListByTaskAsync(taskId), o => Assert.Equal(ExternalStepStatus.Succeeded, o.Step(ExternalSystem.OneC).Status));
        Assert.Equal(WarehouseTaskStatus.Completed, (await rig.Get<ITaskRepository>().FindByIdAsync(taskId))!.Status);
    }

    [Fact]
    public async Task An_acceptance_1C_rejects_fails_the_receipt_until_it_is_retried_by_hand()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        await rig.PutAwayAsync(taskId);
        var writeBack = rig.Get<WriteBackService>();
        var tasks = rig.Get<ITaskRepository>();

        rig.OneC.Next = WriteBackOutcome.Rejected;
        await writeBack.SendDueAsync();
        Assert.Equal(WarehouseTaskStatus.SyncFailed, (await tasks.FindByIdAsync(taskId))!.Status);
        rig.Clock.Now += TimeSpan.FromHours(1);
        // Even an hour later nothing is sent, so a rejection stays failed until RetryAsync is
        // called.
        Assert.Equal(0, await writeBack.SendDueAsync());   // a rejection is not retried on its own

        var acceptance = (await rig.Get<IOperationRepository>().FindByTaskAsync(taskId, OperationKind.ReceiptAcceptance))!;
        await writeBack.RetryAsync(acceptance.Id);
        Assert.Equal(WarehouseTaskStatus.Synchronizing, (await tasks.FindByIdAsync(taskId))!.Status);
        await writeBack.SendDueAsync();
        // Again one pass per operation. Received holds 2 because the rejected attempt was never
        // recorded.
        await writeBack.SendDueAsync();
        Assert.Equal(2, rig.OneC.Received.Count);
        Assert.Equal(WarehouseTaskStatus.Completed, (await tasks.FindByIdAsync(taskId))!.Status);
    }

    [Fact]
    public async Task A_cancelled_shipment_releases_its_reservations()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        await rig.PutAwayAsync(taskId);
        var milk = (await rig.Get<PutAwayService>().GetAsync(taskId)).Lines.Single(l => l.Spec.MarkedCodes is null);
        var outbound = rig.Get<OutboundService>();
        var stock = rig.Get<IStockRepository>();
        // Creates a shipment with one stop and one line of counted milk, allocates it
        // automatically, and confirms the allocation, which reserves stock.
        async Task<Shipment> Allocated(string number, decimal quantity)
        {
            var created = await outbound.CreateAsync(new CreateShipmentCommand(number, new Vehicle("V1", "А123ВС77"),
                new DateOnly(2026, 3, 2), [new CreateStopCommand(1, new Party("Магазин", "г. Москва", new PartyIds("7701000001", null)),
                    [new CreateLineCommand(1, quantity, Gtin: SqliteRig.CountedGtin)])]));
            return await outbound.ConfirmAllocationAsync((await outbound.AutoAllocateAsync(created.Id)).Id);
        }

        var cancelled = await Allocated("ОТГ-2", 4);
        await Allocated("ОТГ-1", 8);
        // The receipt accepted 12 milk units, so shipments of 4 and 8 reserve all of it.
        Assert.Equal(12m, (await stock.ListPlacementsAsync(milk.ProductId)).Sum(p => p.Reserved));
        await outbound.CancelAsync(cancelled.Id, "заказ снят");
        // Cancelling the 4-unit shipment frees only its own reservation, so 12 − 4 = 8 stays
        // reserved for the other shipment.
        Assert.Equal(8m, (await stock.ListPlacementsAsync(milk.ProductId)).Sum(p => p.Reserved));
    }

    [Fact]
    public async Task A_pairing_code_left_unclaimed_for_its_lifetime_is_refused()
    {
        await using var rig = await SqliteRig.StartAsync();
        var pairing = rig.Get<PairingService>();

        var late = await pairing.StartAsync("admin");
        // Exactly one lifetime later already counts as expired, so a claim at the boundary is
        // refused.
        rig.Clock.Now += PairingService.CodeLifetime;
        Assert.Equal(PairingError.InvalidOrExpiredCode, (await pairing.ClaimAsync(new PairingClaim(late.Code, "ТСД-3", "android", null))).Error);
    }
}
