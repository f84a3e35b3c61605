/*
 * Checks certificate owners, rule packs, the licence backlog, the planner route and the worker's
 * background round on a started agent. Owners go through confirm, an invalid SID, delete and a
 * repeated delete. A rule pack signed with an untrusted key is refused, since no trusted keys are
 * configured. The worker test shortens the worker interval and waits for incoming ЭДО documents to
 * arrive without any manual sync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZennoZo.Application.Regulation.Planning.RulePacks;

namespace ZennoZo.Tests.Agent;

/// <summary>Certificate owners, rule packs, the planner and licence backlog routes, and the external-operation worker's round.</summary>
public sealed class QueueAndRulesJobTests
{
    [Fact]
    public async Task Owners_are_confirmed_and_removed_and_a_rule_pack_of_an_unknown_key_is_refused()
    {
        await using var agent = await AgentHost.StartAsync();
        // The owner is tied to the thumbprint of the agent's own certificate.
        var thumbprint = agent.Certificate.Thumbprint;

        // A well-formed SID is stored with source "confirmed" and then appears in the owner list.
        var owner = await agent.PutAsync($"signing/owners/{thumbprint}", new { userSid = "S-1-5-21-1004336348-1177238915-682003330-1001", userName = "склад" });
        Assert.Equal("confirmed", owner.GetProperty("source").GetString());
        Assert.Contains((await agent.GetAsync("signing/owners")).GetProperty("owners").EnumerateArray(),
            o => o.GetProperty("thumbprint").GetString() == thumbprint);
        // "admin" is not accepted as a SID, giving signing.owner_invalid.
        var bad = await AgentHost.Refusal(await agent.Client.PutAsJsonAsync($"signing/owners/{thumbprint}", new { userSid = "admin" }));
        Assert.Equal("signing.owner_invalid", bad.Body.GetProperty("error").GetProperty("code").GetString());
        // The first delete answers 204; the second finds nothing and answers 404.
        Assert.Equal(204, (int)(await agent.Client.DeleteAsync($"signing/owners/{thumbprint}")).StatusCode);
        Assert.Equal(404, (int)(await agent.Client.DeleteAsync($"signing/owners/{thumbprint}")).StatusCode);

        var packs = await agent.GetAsync("regulatory-rule-packs");
        // No trusted keys are configured, so any pack key id is unknown.
        Assert.Equal(0, packs.GetProperty("trustedKeys").GetArrayLength());
        // The pack uses the real format and algorithm constants; it fails only on key id
        // "vendor-2027".
        var pack = JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = RulePack.Format, manifest = "{}", rules = "",
            signature = new { keyId = "vendor-2027", algorithm = RulePack.Algorithm, value = "AAAA" },
        });
        var refused = await AgentHost.Refusal(await agent.Client.PostAsync("regulatory-rule-packs", new ByteArrayContent(pack)));
        Assert.Equal((422, RulePackCodes.UnknownKey), (refused.Status, refused.Body.GetProperty("error").GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Worker_round_brings_in_incoming_upd_and_the_backlog_routes_answer()
    {
        // A 1-second worker interval makes the background round run quickly; ЭТрН is switched off
        // with provider "none".
        await using var agent = await AgentHost.StartAsync(new Dictionary<string, string?>
        {
            ["ExternalOperations:WorkerIntervalSeconds"] = "1", ["Etrn:Provider"] = "none",
        });

        var documents = await agent.GetAsync("edo/documents");
        // Polls up to 100 times, 200 ms apart, until the worker round has brought in the two
        // incoming UPDs without an edo/sync call.
        for (var i = 0; i < 100 && documents.GetArrayLength() < 2; i++)
        {
            await Task.Delay(200);
            documents = await agent.GetAsync("edo/documents");
        }
        Assert.Equal(2, documents.GetArrayLength());

        // The backlog is empty, so releasing a random operation id is refused with 422.
        Assert.Equal(0, (await agent.GetAsync("license-backlog")).GetProperty("items").GetArrayLength());
        var release = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync("license-backlog/release",
            new { operationIds = new[] { Guid.NewGuid() }, reason = "лицензия пришла" }));
        Assert.Equal(422, release.Status);
        // A plan for an unknown id comes back as an empty array, not an error.
        Assert.Equal(0, (await agent.GetAsync($"regulatory-plans/{Guid.NewGuid()}")).GetArrayLength());
    }
}
