/*
 * Checks the ЭДО, ЭТрН and Меркурий routes of a freshly started agent: settings and operator
 * checks, synchronisation of incoming documents, and the refusals that guard each flow.
 * ShipmentAsync lays out a starter warehouse, syncs the 1С orders and builds an undispatched
 * shipment from the first one, so that the dispatch-only routes can be refused. Each test starts
 * its own AgentHost with await using, so it is disposed at the end of the test.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZennoZo.Tests.Agent;

/// <summary>ЭДО, ЭТрН and Меркурий through the started agent, against the Astral and ВетИС stand-ins and the demo adapters.</summary>
public sealed class ExchangeJobTests
{
    /// <summary>A shipment built from the 1С stand-in's order (warehouse laid out first).</summary>
    static async Task<JsonElement> ShipmentAsync(AgentHost agent)
    {
        // The starter location layout is posted before the order sync, as the helper's summary
        // says.
        await agent.PostAsync("setup/locations/starter", new { warehouseName = "Основной склад", warehouseSourceId = "a1f0c2d4-0000-4000-8000-000000000001" });
        var orders = await agent.PostAsync("integrations/1c/orders/sync");
        // The shipment is never dispatched; the callers rely on that for their not_dispatched
        // refusals.
        return await agent.PostAsync("integrations/1c/orders/shipments", new
        {
            orderIds = new[] { orders.GetProperty("orders")[0].GetProperty("id").GetString() }, number = "Р-0001",
        });
    }

    [Fact]
    public async Task Edo_checks_the_operator_syncs_and_rejects_an_incoming_upd_and_seeds_the_demo_flow()
    {
        await using var agent = await AgentHost.StartAsync();

        var settings = await agent.GetAsync("edo/settings");
        // The settings JSON is the failure message, so a missing configuration shows what was
        // read.
        Assert.True(settings.GetProperty("configured").GetBoolean(), settings.ToString());
        // Choosing the kontur provider is refused with 422 edo.provider_unavailable.
        var kontur = await AgentHost.Refusal(await agent.Client.PutAsJsonAsync("edo/settings", new { provider = "kontur" }));
        Assert.Equal((422, "edo.provider_unavailable"), (kontur.Status, kontur.Code));
        var check = await agent.PostAsync("edo/check", new { counterpartyInn = "5001000002" });
        Assert.True(check.GetProperty("ok").GetBoolean(), check.ToString());

        // The first sync brings in exactly two new documents; the first of them is then read,
        // downloaded as XML and rejected.
        Assert.Equal(2, (await agent.PostAsync("edo/sync")).GetProperty("new").GetInt32());
        var documents = await agent.GetAsync("edo/documents");
        var id = documents[0].GetProperty("id").GetGuid();
        Assert.Equal(id, (await agent.GetAsync($"edo/documents/{id}")).GetProperty("document").GetProperty("id").GetGuid());
        Assert.True((await agent.Client.GetByteArrayAsync($"edo/documents/{id}/xml")).Length > 0);
        await agent.PostAsync($"edo/documents/{id}/reject", new { reason = "не наш товар" });
        // Demo incoming documents are refused with 409 edo.fake_only here; the provider is
        // switched to fake only further down.
        var demo = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync("edo/fake/incoming", new { number = "Д-1" }));
        Assert.Equal((409, "edo.fake_only"), (demo.Status, demo.Code));

        var shipment = await ShipmentAsync(agent);
        // Even with an empty price list, the seller title for an undispatched shipment is refused
        // with 422 edo.not_dispatched.
        var seller = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync(
            $"edo/shipments/{shipment.GetProperty("id").GetGuid()}/stops/1/seller-title", new { prices = Array.Empty<object>() }));
        Assert.Equal((422, "edo.not_dispatched"), (seller.Status, seller.Code));

        await agent.PutAsync("edo/settings", new { provider = "fake", organizationName = "ООО «ЗенноЗо Склад»", inn = AgentHost.Inn });
        // Once the provider is fake, the demo document Д-1 (24 units at 30) is accepted, and the
        // next sync counts exactly one new document.
        await agent.PostAsync("edo/fake/incoming", new
        {
            number = "Д-1", lines = new[] { new { name = "Вода питьевая 0,5 л", gtin = "04600000000024", quantity = 24m, price = 30m } },
        });
        Assert.Equal(1, (await agent.PostAsync("edo/sync")).GetProperty("new").GetInt32());
        Assert.Contains((await agent.GetAsync("edo/documents")).EnumerateArray(), d => d.GetProperty("number").GetString() == "Д-1");
    }

    [Fact]
    public async Task Etrn_checks_the_platform_drafts_a_shipment_and_syncs_incoming()
    {
        await using var agent = await AgentHost.StartAsync();

        var settings = await agent.GetAsync("etrn/settings");
        Assert.True(settings.GetProperty("adapterConfigured").GetBoolean(), settings.ToString());
        var check = await agent.PostAsync("etrn/check", new { counterpartyInn = "5001000002" });
        Assert.True(check.GetProperty("ok").GetBoolean(), check.ToString());

        var shipment = await ShipmentAsync(agent);
        // Drafting a waybill for the undispatched shipment is refused with 422
        // etrn.not_dispatched.
        var drafts = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync($"etrn/shipments/{shipment.GetProperty("id").GetGuid()}/drafts", new { }));
        Assert.Equal((422, "etrn.not_dispatched"), (drafts.Status, drafts.Code));
        // After the incoming sync, the document list must not be empty.
        await agent.PostAsync("etrn/incoming/sync");
        Assert.NotEqual(0, (await agent.GetAsync("etrn/documents")).GetArrayLength());
    }

    [Fact]
    public async Task Mercury_refuses_an_unknown_disposition_kind_and_demo_vsd_for_a_task_without_a_receipt()
    {
        await using var agent = await AgentHost.StartAsync();

        // Only the error code is checked here, read straight from the body: "GIFT" gives
        // mercury.kind, and a random task id gives mercury.no_receipt.
        var unknown = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync("mercury/dispositions", new { kind = "GIFT" }));
        Assert.Equal("mercury.kind", unknown.Body.GetProperty("error").GetProperty("code").GetString());
        var demo = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync("mercury/demo/incoming", new { taskId = Guid.NewGuid() }));
        Assert.Equal("mercury.no_receipt", demo.Body.GetProperty("error").GetProperty("code").GetString());
    }
}
