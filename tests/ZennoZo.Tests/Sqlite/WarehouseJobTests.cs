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
        var bin = await rig.BinAsync("A-1");
        foreach (var line in putAway.Lines)
            await rig.Get<PutAwayService>().ConfirmAsync(taskId, Guid.NewGuid(), line.LineNo, "A-1", line.Quantity, Guid.NewGuid(),
                SqliteRig.Device, line.Spec.MarkedCodes is { } codes ? [SqliteRig.MarkedCode] : null);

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
        await rig.BinAsync("A-1");
        foreach (var line in (await rig.Get<PutAwayService>().GetAsync(taskId)).Lines)
            await rig.Get<PutAwayService>().ConfirmAsync(taskId, Guid.NewGuid(), line.LineNo, "A-1", line.Quantity, Guid.NewGuid(),
                SqliteRig.Device, line.Spec.MarkedCodes is null ? null : [SqliteRig.MarkedCode]);
        var writeBack = rig.Get<WriteBackService>();
        var operations = rig.Get<IOperationRepository>();

        rig.OneC.Failures = 1;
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
    public async Task A_shipment_is_allocated_picked_loaded_and_dispatched_and_a_cancelled_one_releases_its_reservations()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        await rig.BinAsync("A-1");
        var milk = (await rig.Get<PutAwayService>().GetAsync(taskId)).Lines.Single(l => l.Spec.MarkedCodes is null);
        await rig.Get<PutAwayService>().ConfirmAsync(taskId, Guid.NewGuid(), milk.LineNo, "A-1", 12, Guid.NewGuid(), SqliteRig.Device);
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

        Assert.True(await devices.RevokeAsync(paired.DeviceId, "admin"));
        Assert.Null(await devices.AuthenticateAsync(paired.DeviceToken, "127.0.0.1"));
    }
}
