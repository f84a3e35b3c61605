/*
 * Tests the 1С adapters from OneCAdapters.Create against a StubServer whose onec data object holds
 * the credentials and the switches the tests edit, such as contract and legacy. Adapter builds a
 * Basic-auth HttpClient from that data and picks the adapter by id; Generic1C is the one reported
 * as supported. The tests cover capability detection, reading tasks and reference data, writing
 * back acceptance and placement with duplicate detection, and how refusals and an unreachable
 * server are reported.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using ZennoZo.Adapters.OneC;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Domain.Tasks;
using ZennoZo.Tests.Stubs;

namespace ZennoZo.Tests.OneC;

/// <summary>The 1С adapters against the 1С HTTP service stand-in (sample data, Basic auth as it names).</summary>
public sealed class OneCAdapterTests : IAsyncLifetime
{
    const string Task1 = "d4e3f5a7-0000-4000-8000-000000000001";
    StubServer _stub = null!;

    public async Task InitializeAsync() => _stub = await StubServer.StartAsync();
    public async Task DisposeAsync() => await _stub.DisposeAsync();

    /// <summary>
    /// The tests write into this object to change what later calls to the server see.
    /// </summary>
    JsonObject OneC => _stub.Data["onec"]!.AsObject();

    IZennoZo1CAdapter Adapter(string id = "Generic1C")
    {
        var http = new HttpClient { BaseAddress = _stub.For("onec") };
        // The Basic header is the Base64 of username:password, both read from the server data.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{OneC["username"]}:{OneC["password"]}")));
        return OneCAdapters.Create(id, http);
    }

    /// <summary>
    /// Every call uses a new operationId, so the duplicate reported later is judged by task and
    /// type, not by operation id.
    /// </summary>
    static OneCSubmission Submission(string type, string task = Task1) =>
        new(task, $$"""{"type":"{{type}}","operationId":"{{Guid.NewGuid()}}","sourceId":"{{task}}","lines":[]}""");

    [Fact]
    public async Task Capabilities_judged_by_contract_edition_and_the_legacy_probe()
    {
        var generic = await Adapter().GetCapabilitiesAsync();
        Assert.True(generic.Supported, generic.Reason);
        Assert.Equal((OneCEdition.Generic, OneCCapabilitiesSource.Reported, "ZennoZo.Generic1C"),
            (generic.Edition, generic.Source, generic.Package!.Name));
        Assert.True(generic.Features.Orders && generic.Features.Shipping);

        // UT11 is not supported: it reports no features, and its reason names Generic1C.
        var ut11 = await Adapter("UT11").GetCapabilitiesAsync();
        Assert.False(ut11.Supported);
        Assert.Contains("Generic1C", ut11.Reason);
        Assert.Equal(OneCFeatures.None, ut11.Features);

        // With the contract switched, Generic1C is refused, and the reason names the contract it
        // was given.
        OneC["contract"] = "zennozo.1c.v2";
        var otherContract = await Adapter().GetCapabilitiesAsync();
        Assert.False(otherContract.Supported);
        Assert.Contains("zennozo.1c.v2", otherContract.Reason);

        // With legacy set, and the contract still switched, the probe reports support from the
        // Legacy source with the Legacy feature set, yet reading orders then throws
        // OneCNotSupportedException.
        OneC["legacy"] = true;
        var legacy = await Adapter().GetCapabilitiesAsync();
        Assert.Equal((true, OneCCapabilitiesSource.Legacy), (legacy.Supported, legacy.Source));
        Assert.Equal(OneCFeatures.Legacy, legacy.Features);
        await Assert.ThrowsAsync<OneCNotSupportedException>(() => Adapter().GetOrdersAsync());
    }

    [Fact]
    public async Task Tasks_warehouses_products_counterparties_and_orders_read()
    {
        var adapter = Adapter();

        var task = Assert.Single(await adapter.GetTasksAsync());
        Assert.Equal((Task1, WarehouseTaskType.Receiving, "ООО «Молочный завод»", new DateOnly(2026, 12, 1)),
            (task.SourceId, task.Type, task.Supplier!.Name, task.SupplierDocumentDate));
        // The receiving task has two lines of 3 and 100, and the first line carries a unit weight
        // of 1.05 kg.
        Assert.Equal([3m, 100m], task.Lines.Select(l => l.Quantity));
        Assert.Equal(1.05m, task.Lines[0].Measures!.UnitWeightKg);

        Assert.Equal(["Основной склад", "Склад возвратов"], (await adapter.GetWarehousesAsync()).Select(w => w.Name));
        var products = await adapter.GetProductsAsync();
        // Three products are returned: the second packs 24 units per package, and the third has no
        // measures.
        Assert.Equal((3, 24m), (products.Count, products[1].Measures!.UnitsPerPackage));
        Assert.Null(products[2].Measures);

        var counterparties = await adapter.GetCounterpartiesAsync();
        Assert.Equal(["5001000002", "7702000003"], counterparties.Select(c => c.Inn));
        // The second counterparty has no EtrnParticipantId.
        Assert.Null(counterparties[1].EtrnParticipantId);

        var order = Assert.Single(await adapter.GetOrdersAsync());
        Assert.True(order.IsOpen);
        Assert.Equal(("ЗК-000045", "7702000003", new DateOnly(2026, 12, 3), "Иванов И. И."),
            (order.Number, order.Customer!.Inn, order.ShipmentDate, order.Transport!.Driver!.Name));
        var line = Assert.Single(order.Lines);
        Assert.Equal((1, "b2e1d3c5-0000-4000-8000-000000000002", 24m), (line.LineNo, line.Product!.SourceId, line.Quantity));
    }

    [Fact]
    public async Task Acceptance_and_placement_written_back_and_a_repeat_seen_as_duplicate()
    {
        var adapter = Adapter();

        var acceptance = await adapter.SubmitAcceptanceAsync(Submission("ACCEPTANCE"));
        Assert.Equal((WriteBackOutcome.Recorded, false), (acceptance.Outcome, acceptance.Duplicate));
        Assert.NotNull(acceptance.DocumentNumber);

        // The repeat is still Recorded, but it is flagged as a duplicate and returns the first
        // document number.
        var again = await adapter.SubmitAcceptanceAsync(Submission("ACCEPTANCE"));
        Assert.Equal((WriteBackOutcome.Recorded, true, acceptance.DocumentNumber),
            (again.Outcome, again.Duplicate, again.DocumentNumber));

        var placement = await adapter.SubmitPlacementAsync(Submission("PLACEMENT"));
        Assert.Equal((WriteBackOutcome.Recorded, false), (placement.Outcome, placement.Duplicate));
        Assert.Equal("РазмещениеТоваров", placement.DocumentType);
        Assert.Empty(await adapter.GetTasksAsync()); // placed: the task is done in 1С
    }

    [Fact]
    public async Task Write_back_refused_by_1C_is_rejected_unreachable_is_unavailable_and_a_draft_adapter_sends_nothing()
    {
        var adapter = Adapter();

        // A task the service does not know is Rejected, with a message naming it.
        var unknown = await adapter.SubmitAcceptanceAsync(Submission("ACCEPTANCE", "no-such-task"));
        Assert.Equal(WriteBackOutcome.Rejected, unknown.Outcome);
        Assert.Contains("no-such-task", unknown.Message);

        // The ERP2 adapter's write-back comes back Rejected, while the KA2 adapter's read throws
        // TaskSourceUnavailableException.
        Assert.Equal(WriteBackOutcome.Rejected, (await Adapter("ERP2").SubmitAcceptanceAsync(Submission("ACCEPTANCE"))).Outcome);
        await Assert.ThrowsAsync<TaskSourceUnavailableException>(() => Adapter("KA2").GetTasksAsync());

        // Once the server is disposed it is unreachable: write-back reports Unavailable and reads
        // throw. A new server is started so that DisposeAsync has one to dispose.
        await _stub.DisposeAsync();
        Assert.Equal(WriteBackOutcome.Unavailable, (await adapter.SubmitPlacementAsync(Submission("PLACEMENT"))).Outcome);
        await Assert.ThrowsAsync<TaskSourceUnavailableException>(() => adapter.GetTasksAsync());
        _stub = await StubServer.StartAsync();
    }
}
