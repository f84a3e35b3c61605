/*
 * Exercises VetIsMercuryAdapter over HTTP against a StubServer that is started in InitializeAsync
 * and disposed in DisposeAsync around each test. Every test therefore meets the same sample data:
 * an incoming milk vet document, a cheese stock entry holding 35.5, and a shop as consignee.
 * Adapter builds a fresh adapter with settings, credentials and a zero poll delay, and ApplyAsync
 * submits an application and polls until its status is final. The tests cover the connection
 * check, listing, processing an incoming consignment, preparing an outgoing one and a rejection.
 */
using ZennoZo.Adapters.Mercury.VetIs;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Mercury;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Mercury;
using ZennoZo.Tests.Stubs;

namespace ZennoZo.Tests.Mercury;

/// <summary>VetIsMercuryAdapter against the ВетИС.API stand-in (sample data: our warehouse, a dairy, a shop).</summary>
public sealed class VetIsMercuryAdapterTests : IAsyncLifetime
{
    const string Entity = "4b8e2f10-6c3a-4d7e-9f21-0a5b6c7d8e01", Warehouse = "4b8e2f10-6c3a-4d7e-9f21-0a5b6c7d8e11";
    const string MilkVsd = "c0a8e3f1-5d2b-4e6a-9b7c-8d9e0f1a2b01", CheeseEntry = "e5b1c7d2-9a3f-4b8e-8d6c-4f5a6b7c8d01";
    static readonly MercuryParty Shop = new("ООО «Магазин у дома»", "9e2f0b31-4a5b-4c6d-9e7f-2a3b4c5d6e01", "7702000003", "9e2f0b31-4a5b-4c6d-9e7f-2a3b4c5d6e11");
    static readonly MercuryParty Us = new("ООО «ЗенноЗо Склад»", Entity, "7701000001", Warehouse);

    /// <summary>
    /// Assigned in InitializeAsync before any test runs.
    /// </summary>
    StubServer _stub = null!;

    public async Task InitializeAsync() => _stub = await StubServer.StartAsync();
    public async Task DisposeAsync() => await _stub.DisposeAsync();

    /// <summary>
    /// TestEndpoint points at the server's vetis address, and the API key comes only from the
    /// credentials delegate, so passing another apiKey is the one change needed to test refusal.
    /// ResultPollMilliseconds is zero so that polling does not wait.
    /// </summary>
    VetIsMercuryAdapter Adapter(string apiKey = "vetis-stub-key") => new(
        () => new MercurySettings
        {
            Provider = "vetis", TestEndpoint = _stub.For("vetis").ToString(), BusinessEntityGuid = Entity,
            InitiatorLogin = "zennozo-initiator", ApiLogin = "zennozo-api", ProtectedApiKey = "stored", ProtectedPassword = "stored",
            Enterprises = { new MercuryEnterpriseSetting { Guid = Warehouse, Name = "Основной склад" } },
        },
        credentials: () => new VetIsCredentials(apiKey, "zennozo-api", "stub-password"),
        http: new HttpClient(), clock: new SystemClock(), options: () => new VetIsOptions { ResultPollMilliseconds = 0 });

    /// <summary>Submits the application and polls its result until it is final.</summary>
    static async Task<MercuryApplicationOutcome> ApplyAsync(VetIsMercuryAdapter adapter, MercuryApplicationKind kind, byte[] data)
    {
        var ticket = await adapter.SubmitApplicationAsync(new MercurySubmission(kind, Guid.NewGuid().ToString(), data));
        Assert.True(ticket.Succeeded, ticket.Error?.Message);
        // The loop returns on Completed or Rejected, and a fourth non-final read (poll 3) fails
        // the assertion, so a result must be final within four reads.
        for (var poll = 0; ; poll++)
        {
            var outcome = (await adapter.ReceiveApplicationResultAsync(ticket.Value!.ApplicationId)).Value!;
            if (outcome.Status is MercuryApplicationStatus.Completed or MercuryApplicationStatus.Rejected) return outcome;
            Assert.True(poll < 3, "the result never became final");
        }
    }

    /// <summary>
    /// Sends one consignment that takes the given volume from the source entry in that entry's own
    /// unit, with vehicle and waybill details set.
    /// </summary>
    static byte[] Outgoing(MercuryStockEntry source, decimal volume) => VetIsApplicationXml.Build(new MercuryOutgoingRequest(
        Guid.NewGuid().ToString(), "zennozo-initiator", DateTimeOffset.UtcNow, Us, Shop,
        [new MercuryOutgoingConsignment("c1", source.StockEntryGuid, source.StockEntryUuid, volume, source.Unit, source.UnitGuid!)],
        MercuryTransactionType.TransportWithOwnerChange, "А123ВС77", null, "РН-7", DateOnly.FromDateTime(DateTime.UtcNow), null, null));

    [Fact]
    public async Task Connection_test_reads_the_enterprise_and_a_wrong_key_is_refused()
    {
        var ok = await Adapter().TestConnectionAsync();
        Assert.True(ok.Connected, ok.Error?.Message);
        Assert.All(ok.Checks!, c => Assert.True(c.Ok, c.Title));

        // Only the API key differs, and the refusal comes back in the result as Unauthorized with
        // RegulatoryError.ForbiddenCode, not as an exception.
        var refused = await Adapter(apiKey: "wrong").TestConnectionAsync();
        Assert.False(refused.Connected);
        Assert.Equal((RegulatoryErrorKind.Unauthorized, RegulatoryError.ForbiddenCode), (refused.Error!.Kind, refused.Error.Code));
    }

    [Fact]
    public async Task Incoming_vet_documents_listed()
    {
        // A window opening 14 days back returns two documents, and exactly one of them is the milk
        // document.
        var listed = await Adapter().ListIncomingVetDocumentsAsync(Warehouse, DateTimeOffset.UtcNow.AddDays(-14));

        Assert.True(listed.Succeeded, listed.Error?.Message);
        var milk = Assert.Single(listed.Value!, d => d.Uuid == MilkVsd);
        Assert.Equal(2, listed.Value!.Count);
        Assert.Equal((MercuryVetDocumentType.Incoming, MercuryVetDocumentStatus.Confirmed, 120m, "шт", "4600000000015"),
            (milk.Type, milk.Status, milk.Volume, milk.Unit, milk.ProductItemGtin));
        Assert.Equal(("5001000002", Warehouse, "МЗ-1024", new DateOnly(2026, 12, 14)),
            (milk.Consignor.Inn, milk.Consignee.EnterpriseGuid, milk.WaybillNumber, milk.ExpiryDate));
    }

    [Fact]
    public async Task Incoming_consignment_processed_and_its_stock_entry_read()
    {
        var adapter = Adapter();
        var vsd = (await adapter.GetVetDocumentAsync(MilkVsd, Warehouse)).Value!;
        // The request copies consignor, consignee, product, unit and the full volume of 120 from
        // the document just read, so the whole consignment is accepted.
        var data = VetIsApplicationXml.Build(new MercuryIncomingRequest(Guid.NewGuid().ToString(), "zennozo-initiator", vsd.Uuid,
            DateTimeOffset.UtcNow, vsd.Consignor, vsd.Consignee, vsd.ProductGuid!, vsd.SubProductGuid!, vsd.Volume, vsd.Unit,
            vsd.UnitGuid!, vsd.WaybillNumber!, vsd.WaybillDate));

        var outcome = await ApplyAsync(adapter, MercuryApplicationKind.ProcessIncomingConsignment, data);

        Assert.Equal(MercuryApplicationStatus.Completed, outcome.Status);
        var created = Assert.Single(outcome.StockEntries);
        // The new entry points back at the milk document and holds all 120.
        Assert.Equal((MilkVsd, 120m), (created.SourceVetDocumentUuid, created.Quantity));
        var entry = await adapter.GetStockEntryAsync(created.StockEntryGuid, Warehouse);
        Assert.Equal((MercuryStockEntryStatus.Active, 120m, "Молоко 3,2% 1 л", Warehouse),
            (entry.Value!.Status, entry.Value.Quantity, entry.Value.ProductName, entry.Value.EnterpriseGuid));
        // After acceptance the source document reads as Utilized.
        Assert.Equal(MercuryVetDocumentStatus.Utilized, (await adapter.GetVetDocumentAsync(MilkVsd, Warehouse)).Value!.Status);
    }

    [Fact]
    public async Task Outgoing_consignment_prepared_with_its_vet_document()
    {
        var adapter = Adapter();
        var cheese = (await adapter.GetStockEntryAsync(CheeseEntry, Warehouse)).Value!;

        var outcome = await ApplyAsync(adapter, MercuryApplicationKind.PrepareOutgoingConsignment, Outgoing(cheese, 10m));

        Assert.Equal(MercuryApplicationStatus.Completed, outcome.Status);
        // Shipping 10 from the 35.5 held leaves 25.5 on the cheese entry.
        Assert.Equal(25.5m, Assert.Single(outcome.StockEntries).Quantity);
        var issued = Assert.Single(outcome.VetDocuments);
        Assert.Equal((MercuryVetDocumentType.Outgoing, 10m, Shop.EnterpriseGuid, CheeseEntry),
            (issued.Type, issued.Volume, issued.Consignee.EnterpriseGuid, issued.SourceStockEntryGuid));
        // Listing outgoing documents from five minutes back finds only the one just issued.
        var outgoing = await adapter.ListOutgoingVetDocumentsAsync(Warehouse, DateTimeOffset.UtcNow.AddMinutes(-5));
        Assert.Equal(issued.Uuid, Assert.Single(outgoing.Value!).Uuid);
    }

    [Fact]
    public async Task Rejected_application_reported_with_its_error()
    {
        var adapter = Adapter();
        var cheese = (await adapter.GetStockEntryAsync(CheeseEntry, Warehouse)).Value!;

        // 100 exceeds the 35.5 held, so the application is rejected with MERC24091, no document is
        // issued, and the entry stays at 35.5.
        var outcome = await ApplyAsync(adapter, MercuryApplicationKind.PrepareOutgoingConsignment, Outgoing(cheese, 100m));

        Assert.Equal(MercuryApplicationStatus.Rejected, outcome.Status);
        Assert.Equal("MERC24091", Assert.Single(outcome.Errors).Code);
        Assert.Empty(outcome.VetDocuments);
        Assert.Equal(35.5m, (await adapter.GetStockEntryAsync(CheeseEntry, Warehouse)).Value!.Quantity);
    }
}
