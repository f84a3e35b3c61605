using ZennoZo.Tests.Sklad;

namespace ZennoZo.Tests.Agent;

/// <summary>The regulatory jobs that follow a receipt taken by a phone: Честный ЗНАК acceptance, ЭДО buyer title.</summary>
public sealed class ReceiptJobTests
{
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

            var planned = await agent.PostAsync("integrations/chestny-znak/acceptances", new
            {
                taskId, shipmentDocumentId = "7f9c2b1e-4d3a-4c5b-9e8f-000000000001", senderInn = "5001000002",
                transferDate = DateTimeOffset.UtcNow.AddDays(-1), productGroup = "milk", documentNumber = "УПД-4512",
                documentDate = DateTimeOffset.UtcNow.AddDays(-2), turnoverType = "SELLING",
            });
            Assert.True(planned.GetProperty("created").GetBoolean(), planned.ToString());
            Assert.Equal("CZ_ACCEPTANCE", planned.GetProperty("item").GetProperty("kind").GetString());

            await agent.PutAsync("edo/settings", new
            {
                provider = "fake", organizationName = "ООО «ЗенноЗо Склад»", inn = AgentHost.Inn,
                certificateThumbprint = agent.Certificate.Thumbprint, signerName = "Иванов Иван Иванович", signerPosition = "Кладовщик",
            });
            await agent.PostAsync("edo/fake/incoming", new { fromTaskId = taskId, supplierInn = "5001000002" });
            await agent.PostAsync("edo/sync");
            var document = (await agent.GetAsync("edo/documents")).EnumerateArray().Single(d => d.GetProperty("number").GetString() == "ПТ-000123");
            await agent.PostAsync($"edo/documents/{document.GetProperty("id").GetGuid()}/match", new { taskId });
            var buyer = await agent.PostAsync($"edo/tasks/{taskId}/buyer-title", new { });
            Assert.NotEqual(Guid.Empty, buyer.GetProperty("operation").GetProperty("operationId").GetGuid());
            Assert.Contains((await agent.GetAsync("edo/titles")).EnumerateArray(),
                t => t.GetProperty("operationId").GetGuid() == buyer.GetProperty("operation").GetProperty("operationId").GetGuid());
        }
        finally { await sklad.DisposeAsync(); }
    }
}
