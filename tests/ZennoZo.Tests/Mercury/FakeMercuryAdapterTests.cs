/*
 * Runs the in-memory FakeMercuryAdapter through one stock history: a seeded incoming vet document
 * is accepted into a stock entry, shipped out in part, the shipment is withdrawn, and the entry is
 * recounted. Each step goes through Apply, which submits XML built by VetIsApplicationXml and
 * reads the result once, so with ProcessingPolls at zero the first read is already final. The
 * register carries its state from step to step, so the order of the steps matters.
 */
using ZennoZo.Adapters.Mercury.Fake;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Mercury;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Tests.Mercury;

/// <summary>The demo Меркурий: the four application kinds applied to its in-memory register.</summary>
public sealed class FakeMercuryAdapterTests
{
    const string Warehouse = "site-1";
    static readonly MercuryParty Shop = new("Магазин", "shop-entity", "7702000003", "shop-site");

    [Fact]
    public async Task Incoming_outgoing_withdraw_and_inventory_applied_to_the_register()
    {
        var settings = new MercurySettings
        {
            Provider = "fake", OrganizationName = "ЗенноЗо", BusinessEntityGuid = "our-entity", Inn = "7701000001",
            Enterprises = { new MercuryEnterpriseSetting { Guid = Warehouse } },
        };
        var fake = new FakeMercuryAdapter(() => settings, new SystemClock()) { ProcessingPolls = 0 };
        var us = new MercuryParty("ЗенноЗо", "our-entity", "7701000001", Warehouse);
        var vsd = fake.SeedIncoming(supplier: new MercuryParty("Завод", "plant", "5001000002", "plant-site"),
            recipientEnterpriseGuid: Warehouse, "Молоко", "4600000000015", quantity: 10m, unit: "шт",
            productionDate: null, expiryDate: new DateOnly(2027, 1, 1), batchId: "П-1", waybillNumber: "ТН-1");
        // With a listing window that starts two days ahead, the seeded document is not returned.
        Assert.Empty((await fake.ListIncomingVetDocumentsAsync(Warehouse, DateTimeOffset.UtcNow.AddDays(2))).Value!);

        async Task<MercuryApplicationOutcome> Apply(MercuryApplicationKind kind, byte[] data)
        {
            var ticket = await fake.SubmitApplicationAsync(new MercurySubmission(kind, Guid.NewGuid().ToString(), data));
            return (await fake.ReceiveApplicationResultAsync(ticket.Value!.ApplicationId)).Value!;
        }
        // Each volume becomes its own consignment, c0, c1 and so on, all drawn from the same
        // source entry.
        byte[] Outgoing(MercuryStockEntry source, params decimal[] volumes) => VetIsApplicationXml.Build(new MercuryOutgoingRequest(
            "t-out", "initiator", DateTimeOffset.UtcNow, us, Shop,
            volumes.Select((v, i) => new MercuryOutgoingConsignment($"c{i}", source.StockEntryGuid, source.StockEntryUuid, v, "шт", "unit")).ToList(),
            MercuryTransactionType.TransportWithOwnerChange, null, null, "РН-1", null, null, null));

        var incoming = await Apply(MercuryApplicationKind.ProcessIncomingConsignment, VetIsApplicationXml.Build(new MercuryIncomingRequest(
            "t-in", "initiator", vsd.Uuid, DateTimeOffset.UtcNow, vsd.Consignor, vsd.Consignee, vsd.ProductGuid!, vsd.SubProductGuid!,
            10m, "шт", "unit", "ТН-1", null)));
        // Accepting 10 pieces creates a single entry of 10 and marks the vet document Utilized.
        var entry = Assert.Single(incoming.StockEntries);
        Assert.Equal((MercuryApplicationStatus.Completed, 10m, MercuryVetDocumentStatus.Utilized),
            (incoming.Status, entry.Quantity, (await fake.GetVetDocumentAsync(vsd.Uuid, Warehouse)).Value!.Status));

        // Two consignments from one source are checked against its balance together.
        var overdrawn = await Apply(MercuryApplicationKind.PrepareOutgoingConsignment, Outgoing(entry, 6m, 6m));
        // Six plus six is 12 against a balance of 10, so the whole application is rejected with
        // MERC24091, even though each consignment alone would fit.
        Assert.Equal((MercuryApplicationStatus.Rejected, "MERC24091"), (overdrawn.Status, Assert.Single(overdrawn.Errors).Code));
        var shipped = await Apply(MercuryApplicationKind.PrepareOutgoingConsignment, Outgoing(entry, 6m));
        var issued = Assert.Single(shipped.VetDocuments);
        // One consignment of 6 issues a vet document and leaves 10 minus 6, that is 4, on the
        // entry.
        Assert.Equal(4m, Assert.Single(shipped.StockEntries).Quantity);

        var withdrawn = await Apply(MercuryApplicationKind.WithdrawVetDocument, VetIsApplicationXml.Build(
            new MercuryWithdrawRequest("t-wd", "initiator", issued.Uuid, "ошибка", DateTimeOffset.UtcNow)));
        // Withdrawing the issued document marks it Withdrawn and returns the 6 to the entry,
        // bringing it back to 10.
        Assert.Equal((MercuryVetDocumentStatus.Withdrawn, 10m),
            (Assert.Single(withdrawn.VetDocuments).Status, Assert.Single(withdrawn.StockEntries).Quantity));

        // The inventory line needs the entry's current StockEntryUuid, so the entry is read again
        // after the earlier changes instead of reusing the first result.
        var current = (await fake.GetStockEntryAsync(entry.StockEntryGuid, Warehouse)).Value!;
        var counted = await Apply(MercuryApplicationKind.ResolveDiscrepancy, VetIsApplicationXml.Build(new MercuryInventoryRequest(
            "t-inv", "initiator", Warehouse, DateTimeOffset.UtcNow, [new MercuryInventoryEntry(entry.StockEntryGuid, current.StockEntryUuid, 7m)],
            "пересчёт", null)));
        // The count sets the quantity outright: the entry goes from 10 to 7, and the register
        // lists 7.
        Assert.Equal(7m, Assert.Single(counted.StockEntries).Quantity);
        Assert.Equal(7m, Assert.Single((await fake.ListStockEntriesAsync(Warehouse)).Value!).Quantity);

        var unknown = await fake.GetStockEntryAsync("no-such-entry", Warehouse);
        // An unknown entry comes back as error MERC24008 in the result, not as an exception.
        Assert.Equal("MERC24008", unknown.Error?.Code);
    }
}
