/*
 * Drives a received task through the SkladAgent helper into the regulatory jobs that follow it,
 * all over the agent's HTTP API. Each test builds its own SkladAgent, initializes it, takes the
 * task id from ReceivedAsync and disposes the agent in a finally block, so no state carries
 * between tests. The body built by Acceptance plans a Честный ЗНАК acceptance. A fake ЭДО inbox, a
 * sync and a match lead to a buyer title. The regulatory-plan endpoints show which systems a
 * receipt plans and how their actions track the operations sent for them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoZo.Tests.Sklad;

namespace ZennoZo.Tests.Agent;

/// <summary>The regulatory jobs that follow a receipt taken by a phone: Честный ЗНАК acceptance, ЭДО buyer title, the regulatory plan.</summary>
public sealed class ReceiptJobTests
{
    /// <summary>The Честный ЗНАК acceptance of the receipt's milk, by the supplier's УПД.</summary>
    static object Acceptance(Guid taskId) => new
    {
        taskId, shipmentDocumentId = "7f9c2b1e-4d3a-4c5b-9e8f-000000000001", senderInn = "5001000002",
        transferDate = DateTimeOffset.UtcNow.AddDays(-1), productGroup = "milk", documentNumber = "УПД-4512",
        documentDate = DateTimeOffset.UtcNow.AddDays(-2), turnoverType = "SELLING",
    };

    [Fact]
    public async Task A_received_task_gets_its_acceptance_planned_and_a_matched_upd_answered_with_a_buyer_title()
    {
        var sklad = new SkladAgent();
        await sklad.InitializeAsync();
        try
        {
            var agent = sklad.Host;
            var received = await sklad.ReceivedAsync();
            var taskId = received.GetProperty("id").GetGuid();

            // The acceptance is planned rather than answered with a send result: the reply carries
            // a created flag and the planned item, whose kind must be CZ_ACCEPTANCE.
            var planned = await agent.PostAsync("integrations/chestny-znak/acceptances", Acceptance(taskId));
            Assert.True(planned.GetProperty("created").GetBoolean(), planned.ToString());
            Assert.Equal("CZ_ACCEPTANCE", planned.GetProperty("item").GetProperty("kind").GetString());

            // ЭДО settings are stored first, naming the fake provider and the host's own
            // certificate thumbprint, so the incoming, sync and buyer-title calls that follow run
            // against this configuration.
            await agent.PutAsync("edo/settings", new
            {
                provider = "fake", organizationName = "ООО «ЗенноЗо Склад»", inn = AgentHost.Inn,
                certificateThumbprint = agent.Certificate.Thumbprint, signerName = "Иванов Иван Иванович", signerPosition = "Кладовщик",
            });
            // The fake provider makes an incoming document from this task for the same supplier
            // INN as the acceptance. The sync then brings it into edo/documents, where Single
            // demands exactly one document numbered ПТ-000123.
            await agent.PostAsync("edo/fake/incoming", new { fromTaskId = taskId, supplierInn = "5001000002" });
            await agent.PostAsync("edo/sync");
            var document = (await agent.GetAsync("edo/documents")).EnumerateArray().Single(d => d.GetProperty("number").GetString() == "ПТ-000123");
            // The document is matched to the task before the buyer title is requested for that
            // task, with an empty object as the body.
            await agent.PostAsync($"edo/documents/{document.GetProperty("id").GetGuid()}/match", new { taskId });
            var buyer = await agent.PostAsync($"edo/tasks/{taskId}/buyer-title", new { });
            // The buyer title counts as made when its operation id is not empty and the same id is
            // listed under edo/titles.
            Assert.NotEqual(Guid.Empty, buyer.GetProperty("operation").GetProperty("operationId").GetGuid());
            Assert.Contains((await agent.GetAsync("edo/titles")).EnumerateArray(),
                t => t.GetProperty("operationId").GetGuid() == buyer.GetProperty("operation").GetProperty("operationId").GetGuid());
        }
        finally { await sklad.DisposeAsync(); }
    }

    [Fact]
    public async Task The_planned_chestny_znak_acceptance_follows_the_operation_sent_for_it()
    {
        // ЭТрН is left out: its event poll holds each worker round for at least 10 s.
        var sklad = new SkladAgent { Settings = { ["Etrn:Provider"] = "none" } };
        await sklad.InitializeAsync();
        try
        {
            var agent = sklad.Host;
            // The stand-in knows the receipt's marked unit as the supplier's, shipped by the УПД.
            var (crpt, cis) = (agent.Stubs.Data["crpt"]!, "01" + SkladAgent.MarkedGtin + "21AAA0001");
            // The unit is added to the crpt codes with the supplier's INN as owner. Its code is
            // also appended to the first crpt document's codes, so the unit is both known and
            // shipped when the acceptance is processed.
            crpt["codes"]!.AsArray().Add(new JsonObject { ["cis"] = cis, ["gtin"] = SkladAgent.MarkedGtin, ["productGroup"] = "milk", ["ownerInn"] = "5001000002" });
            crpt["documents"]![0]!["codes"]!.AsArray().Add(cis);
            var taskId = (await sklad.ReceivedAsync()).GetProperty("id").GetGuid();
            // The plan is created before the acceptance is posted, so the plan's CHESTNY_ZNAK
            // action already exists when the acceptance operation is made.
            await agent.PostAsync($"regulatory-plans/tasks/{taskId}");
            var planned = await agent.PostAsync("integrations/chestny-znak/acceptances", Acceptance(taskId));

            // Re-reads the plan on every call and picks the single CHESTNY_ZNAK action of the
            // first plan; Single throws if there is none or more than one.
            async Task<JsonElement> Action() => (await agent.GetAsync($"regulatory-plans/{taskId}"))[0].GetProperty("actions")
                .EnumerateArray().Single(a => a.GetProperty("system").GetString() == "CHESTNY_ZNAK");
            var action = await Action();
            // Polls at most 100 times with 200 ms pauses, about 20 seconds, and stops as soon as
            // the state is SUCCEEDED; the asserts below then report whatever state was reached.
            for (var i = 0; i < 100 && action.GetProperty("state").GetString() != "SUCCEEDED"; i++)
            {
                await Task.Delay(200);
                action = await Action();
            }
            // The action's operationId must equal the planned acceptance item's id, which shows
            // the plan follows that operation.
            Assert.Equal(planned.GetProperty("item").GetProperty("id").GetGuid(), action.GetProperty("operationId").GetGuid());
            Assert.Equal("SUCCEEDED", action.GetProperty("state").GetString());
        }
        finally { await sklad.DisposeAsync(); }
    }

    [Fact]
    public async Task A_receipt_by_road_plans_the_consignee_etrn_title()
    {
        var sklad = new SkladAgent { Settings = { ["RegulatoryPlanner:ReceiptTransport"] = "Road" } };
        await sklad.InitializeAsync();
        try
        {
            var taskId = (await sklad.ReceivedAsync()).GetProperty("id").GetGuid();
            var plan = await sklad.Host.PostAsync($"regulatory-plans/tasks/{taskId}");
            var etrn = plan[0].GetProperty("actions").EnumerateArray().Single(a => a.GetProperty("system").GetString() == "ETRN");
            // The ETRN action must have operation T3 and outcome REQUIRED; comparing a tuple
            // checks both and shows both on failure.
            Assert.Equal(("T3", "REQUIRED"), (etrn.GetProperty("operation").GetString(), etrn.GetProperty("outcome").GetString()));
        }
        finally { await sklad.DisposeAsync(); }
    }
}
