using System.Net.Http.Json;

namespace ZennoZo.Tests.Agent;

/// <summary>The first-run wizard and the setup summary, through the started agent and the 1С stand-in.</summary>
public sealed class SetupJobTests
{
    [Fact]
    public async Task Wizard_saves_each_step_lists_1c_warehouses_lays_out_a_warehouse_and_checks_the_summary()
    {
        await using var agent = await AgentHost.StartAsync();

        var state = await agent.GetAsync("setup/state");
        Assert.True(state.GetProperty("firstRun").GetBoolean());

        // An empty name and a two-digit INN are refused together: the 400 carries one problem for
        // each field, two in all.
        var refused = await AgentHost.Refusal(await agent.Client.PutAsJsonAsync("setup/organization",
            new { name = "", inn = "12" }));
        Assert.Equal(400, refused.Status);
        Assert.Equal(2, refused.Body.GetProperty("problems").GetArrayLength());

        state = await agent.PutAsync("setup/organization", new { name = "ООО «ЗенноЗо Склад»", inn = AgentHost.Inn, kpp = "770101001" });
        Assert.True(state.GetProperty("organization").GetProperty("configured").GetBoolean());
        state = await agent.PutAsync("setup/onec", new { baseUrl = agent.Stubs.For("onec").ToString(), adapter = "Generic1C" });
        Assert.Equal("setup", state.GetProperty("oneC").GetProperty("source").GetString());
        await agent.PutAsync("setup/etrn/astral", new { testBaseUrl = agent.Stubs.For("etrn").ToString() });
        await agent.PutAsync("setup/edo/astral", new { authMode = "token", testBaseUrl = agent.Stubs.For("edo").ToString() });

        var warehouses = await agent.GetAsync("setup/onec/warehouses");
        Assert.Equal("1c", warehouses.GetProperty("source").GetString());
        // Only the first warehouse 1С lists is chosen, and its sourceId and name are sent back
        // unchanged.
        var first = warehouses.GetProperty("warehouses")[0];
        state = await agent.PutAsync("setup/warehouses", new
        {
            warehouses = new[] { new { sourceId = first.GetProperty("sourceId").GetString(), name = first.GetProperty("name").GetString() } },
        });
        Assert.Equal(1, state.GetProperty("warehouses").GetArrayLength());

        var layout = await agent.PostAsync("setup/locations/starter", new { warehouseName = "Основной склад", bins = 3 });
        Assert.Equal("WAREHOUSE", layout.GetProperty("warehouse").GetProperty("kind").GetString());
        // Repeating the same starter layout for the same warehouse name creates nothing new.
        Assert.Empty((await agent.PostAsync("setup/locations/starter", new { warehouseName = "Основной склад", bins = 3 }))
            .GetProperty("created").EnumerateArray());
        // A second warehouse with the same bin prefix gets its own bins.
        var second = await agent.PostAsync("setup/locations/starter", new { warehouseName = "Второй склад", warehouseSourceId = "second", bins = 3 });
        Assert.Empty(second.GetProperty("skipped").EnumerateArray());

        // Setting finished to true is what turns firstRun off, although only two steps are listed
        // as completed.
        state = await agent.PutAsync("setup/wizard", new { currentStep = "summary", completed = new[] { "organization", "onec" }, finished = true });
        Assert.False(state.GetProperty("firstRun").GetBoolean());

        // Only 1С is checked here, yet the board still lists the locations and edo sections, and
        // the 1С result is kept in the setup state under checks.
        var board = await agent.PostAsync("setup/summary/check?only=1c");
        var sections = board.GetProperty("sections").EnumerateArray().ToDictionary(s => s.GetProperty("key").GetString()!);
        Assert.Equal("ok", sections["1c"].GetProperty("status").GetString());
        Assert.Equal("ok", sections["locations"].GetProperty("status").GetString());
        Assert.Contains("edo", sections.Keys);
        state = await agent.GetAsync("setup/state");
        Assert.Equal("ok", state.GetProperty("checks").GetProperty("1c").GetProperty("status").GetString());
        // One unknown key in only, here foo, fails the whole request with 400, even beside the
        // known edo.
        Assert.Equal(400, (int)(await agent.Client.PostAsync("setup/summary/check?only=edo,foo", null)).StatusCode);
    }
}
