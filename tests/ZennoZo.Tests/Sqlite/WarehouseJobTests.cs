using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Devices;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Pairing;
using ZennoZo.Application.Sync;
using ZennoZo.Application.Warehouse;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Tests.Sqlite;

/// <summary>The warehouse jobs through the application services over a real SQLite database.</summary>
public sealed class WarehouseJobTests
{
    [Fact]
    public async Task A_1C_receipt_is_counted_confirmed_and_put_away_into_the_bins()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();

        var putAway = await rig.Get<PutAwayService>().GetAsync(taskId);
        Assert.Equal(WarehouseTaskStatus.PhysicallyConfirmed, (await rig.Get<ITaskRepository>().FindByIdAsync(taskId))!.Status);
        Assert.Equal(new[] { 1m, 12m }, putAway.Lines.OrderBy(l => l.LineNo).Select(l => l.Quantity));
        var bin = await rig.PutAwayAsync(taskId);

        Assert.Equal(PutAwayStatus.Completed, (await rig.Get<PutAwayService>().GetAsync(taskId)).Status);
        var stock = await rig.Get<IStockRepository>().ListPlacementsAsync();
        Assert.Equal(new[] { 1m, 12m }, stock.Where(p => p.LocationId == bin.Id && p.State == StockState.Available)
            .Select(p => p.Quantity).Order());
        Assert.All(stock.Where(p => p.LocationId != bin.Id), p => Assert.Equal(0m, p.Quantity));
        // The marked unit's history read back names its code.
        var history = await rig.Get<IStockRepository>().MovementsOfMarkedUnitAsync(putAway.Lines.Single(l => l.Spec.MarkedCodes is not null).Spec.MarkedCodes![0]);
        Assert.Equal(new[] { MovementType.Receipt, MovementType.PutAway }, history.Select(m => m.Type));
        Assert.All(history, m => Assert.Single(m.MarkedCodes!));
    }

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
        Assert.Empty(rig.OneC.Received);
        Assert.Equal(0, await writeBack.SendDueAsync());   // still cooling down

        rig.Clock.Now += WriteBackService.RetryDelay(1);
        await writeBack.SendDueAsync();
        await writeBack.SendDueAsync();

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
        Assert.Equal(0, await writeBack.SendDueAsync());   // a rejection is not retried on its own

        var acceptance = (await rig.Get<IOperationRepository>().FindByTaskAsync(taskId, OperationKind.ReceiptAcceptance))!;
        await writeBack.RetryAsync(acceptance.Id);
        Assert.Equal(WarehouseTaskStatus.Synchronizing, (await tasks.FindByIdAsync(taskId))!.Status);
        await writeBack.SendDueAsync();
        await writeBack.SendDueAsync();
        Assert.Equal(2, rig.OneC.Received.Count);
        Assert.Equal(WarehouseTaskStatus.Completed, (await tasks.FindByIdAsync(taskId))!.Status);
    }

    [Fact]
    public async Task A_shipment_is_allocated_picked_loaded_and_dispatched_and_a_cancelled_one_releases_its_reservations()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        await rig.PutAwayAsync(taskId);
        var milk = (await rig.Get<PutAwayService>().GetAsync(taskId)).Lines.Single(l => l.Spec.MarkedCodes is null);
        var outbound = rig.Get<OutboundService>();
        var stock = rig.Get<IStockRepository>();
        async Task<Shipment> Allocated(string number, decimal quantity)
        {
            var created = await outbound.CreateAsync(new CreateShipmentCommand(number, new Vehicle("V1", "А123ВС77"),
                new DateOnly(2026, 3, 2), [new CreateStopCommand(1, new Party("Магазин", "г. Москва", new PartyIds("7701000001", null)),
                    [new CreateLineCommand(1, quantity, Gtin: SqliteRig.CountedGtin)])]));
            return await outbound.ConfirmAllocationAsync((await outbound.AutoAllocateAsync(created.Id)).Id);
        }

        var cancelled = await Allocated("ОТГ-2", 4);
        var shipment = await Allocated("ОТГ-1", 8);
        Assert.Equal(12m, (await stock.ListPlacementsAsync(milk.ProductId)).Sum(p => p.Reserved));
        await outbound.CancelAsync(cancelled.Id, "заказ снят");
        Assert.Equal(8m, (await stock.ListPlacementsAsync(milk.ProductId)).Sum(p => p.Reserved));

        await outbound.PickAsync(shipment.Id, new PickCommand(Guid.NewGuid(), 1, "A-1", LineNo: 1, Quantity: 8), Guid.NewGuid(), "отборщик");
        await outbound.FinishPickingAsync(shipment.Id, 1, "отборщик");
        await outbound.LoadAsync(shipment.Id, new LoadCommand(Guid.NewGuid(), 1, "V1", LineNo: 1, Quantity: 8), Guid.NewGuid(), "грузчик");
        await outbound.ConfirmStopLoadedAsync(shipment.Id, 1);
        var (dispatched, facts) = await outbound.DispatchAsync(shipment.Id, "диспетчер");

        Assert.Equal(OutboundStatus.Shipped, (await outbound.GetAsync(dispatched.Id)).Status);
        Assert.Equal(8m, facts.Stops.Single().Lines.Single().ShippedQuantity);
        var left = await stock.ListPlacementsAsync(milk.ProductId);
        Assert.Equal((4m, 0m), (left.Sum(p => p.Quantity), left.Sum(p => p.Reserved)));
    }

    [Fact]
    public async Task A_claimed_pairing_code_gives_a_device_whose_token_authenticates_until_it_is_revoked()
    {
        await using var rig = await SqliteRig.StartAsync();
        var pairing = rig.Get<PairingService>();
        var devices = rig.Get<DeviceService>();
        var session = await pairing.StartAsync("admin");

        var paired = (await pairing.ClaimAsync(new PairingClaim(session.Code, "ТСД-1", "android", "1.0"))).Device!;
        Assert.Equal(PairingError.InvalidOrExpiredCode, (await pairing.ClaimAsync(new PairingClaim(session.Code, "ТСД-2", "android", null))).Error);
        Assert.Equal(paired.DeviceId, (await devices.AuthenticateAsync(paired.DeviceToken, "127.0.0.1"))?.Id);

        var late = await pairing.StartAsync("admin");
        rig.Clock.Now += PairingService.CodeLifetime;
        Assert.Equal(PairingError.InvalidOrExpiredCode, (await pairing.ClaimAsync(new PairingClaim(late.Code, "ТСД-3", "android", null))).Error);

        Assert.True(await devices.RevokeAsync(paired.DeviceId, "admin"));
        Assert.Null(await devices.AuthenticateAsync(paired.DeviceToken, "127.0.0.1"));
    }
}
