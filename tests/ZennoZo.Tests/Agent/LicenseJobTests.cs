/*
 * Exercises the licence routes of an agent that has no installed licence. The page reports
 * NOT_LICENSED yet still lets new connections be made. Installs of an empty file and of a file
 * naming another key are refused, activation and rehost requests are written or refused, and the
 * actions show up in the page's audit list.
 */
using System.Net.Http.Json;

namespace ZennoZo.Tests.Agent;

/// <summary>The licence page of the started agent, inside the 30-day evaluation (no trusted key ships).</summary>
public sealed class LicenseJobTests
{
    [Fact]
    public async Task Licence_page_shows_the_evaluation_refuses_a_foreign_file_and_writes_requests()
    {
        await using var agent = await AgentHost.StartAsync();
        // The organization is saved first; the licence page then shows its INN as the licensee.
        await agent.PutAsync("setup/organization", new { name = "ООО «ЗенноЗо Склад»", inn = AgentHost.Inn });

        var page = await agent.GetAsync("license");
        Assert.Equal("NOT_LICENSED", page.GetProperty("status").GetString());
        Assert.True(page.GetProperty("canConnectNew").GetBoolean());
        Assert.Equal(AgentHost.Inn, page.GetProperty("licensee").GetProperty("inn").GetString());

        // An empty body is refused with 400 license.malformed.
        var empty = await AgentHost.Refusal(await agent.Client.PostAsync("license/install", new ByteArrayContent([])));
        Assert.Equal((400, "license.malformed"), (empty.Status, empty.Code));
        // A well-shaped document signed under the key id "other" is refused with 422; only the
        // presence of an error code is checked, not its value.
        var foreign = await AgentHost.Refusal(await agent.Client.PostAsync("license/install",
            new StringContent("{\"document\":\"e30\",\"signature\":\"AA\",\"keyId\":\"other\"}")));
        Assert.Equal(422, foreign.Status);
        Assert.False(string.IsNullOrEmpty(foreign.Code));

        // With name and inn both null, the activation request file still contains the INN saved
        // above.
        var request = await agent.Client.PostAsJsonAsync("license/activation-request", new { name = (string?)null, inn = (string?)null });
        request.EnsureSuccessStatusCode();
        Assert.Equal("ZennoZoActivationRequest.ssreq", request.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains(AgentHost.Inn, await request.Content.ReadAsStringAsync());

        // A rehost request without confirm is refused with 400.
        Assert.Equal(400, (await AgentHost.Refusal(await agent.Client.PostAsJsonAsync("license/rehost-request", new { confirm = false }))).Status);
        // With nothing installed, history entry 1 has no file and answers 404.
        Assert.Equal(404, (int)(await agent.Client.GetAsync("license/history/1/file")).StatusCode);
        var audit = (await agent.GetAsync("license")).GetProperty("recentAudit");
        // The requests above leave at least one audit entry whose action starts with "license.".
        Assert.Contains(audit.EnumerateArray(), e => e.GetProperty("action").GetString()!.StartsWith("license."));
    }
}
