/*
 * Runs the 1С integration end to end through a started agent: a status refresh, a master-data
 * sync, an order sync after the warehouse is laid out, and a shipment built from one order. A
 * second shipment request with no orders is refused. JsonContent builds the raw request body for
 * the refusal check.
 */
using System.Text.Json;

namespace ZennoZo.Tests.Agent;

/// <summary>1С through the started agent: status, master data, orders and a shipment from an order.</summary>
public sealed class OneCJobTests
{
    [Fact]
    public async Task Agent_reads_1c_syncs_master_data_and_orders_and_builds_a_shipment_from_an_order()
    {
        await using var agent = await AgentHost.StartAsync();

        // refresh=true asks for a fresh status read; the status JSON doubles as the assertion
        // message.
        var status = await agent.GetAsync("integrations/1c?refresh=true");
        Assert.True(status.GetProperty("reachable").GetBoolean(), status.ToString());
        Assert.True(status.GetProperty("supported").GetBoolean());

        var masterData = await agent.PostAsync("integrations/1c/master-data/sync");
        // The sync count and the stored list must both be 2.
        Assert.Equal(2, masterData.GetProperty("counterparties").GetInt32());
        Assert.Equal(2, (await agent.GetAsync("integrations/1c/counterparties")).GetArrayLength());

        // The starter layout comes before the order sync, and the first order synced must then be
        // importable.
        await agent.PostAsync("setup/locations/starter", new { warehouseName = "Основной склад", warehouseSourceId = "a1f0c2d4-0000-4000-8000-000000000001" });
        var orders = await agent.PostAsync("integrations/1c/orders/sync");
        var order = orders.GetProperty("orders")[0];
        Assert.True(order.GetProperty("importable").GetBoolean(), orders.ToString());

        var shipment = await agent.PostAsync("integrations/1c/orders/shipments", new
        {
            orderIds = new[] { order.GetProperty("id").GetString() }, number = "Р-0001",
        });
        Assert.Equal("Р-0001", shipment.GetProperty("number").GetString());
        Assert.Equal(1, shipment.GetProperty("stops").GetArrayLength());
        // An empty orderIds list is refused with 422 onec_order.none.
        var again = await AgentHost.Refusal(await agent.Client.PostAsync("integrations/1c/orders/shipments",
            JsonContent(new { orderIds = Array.Empty<string>(), number = "Р-0002" })));
        Assert.Equal((422, "onec_order.none"), (again.Status, again.Code));
    }

    /// <summary>
    /// Serializes the body with System.Text.Json into UTF-8 content typed application/json.
    /// </summary>
    static StringContent JsonContent(object body) =>
        new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
}
