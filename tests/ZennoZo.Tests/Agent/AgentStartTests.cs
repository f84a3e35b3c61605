/*
 * Starts the agent in process against a fresh temporary data directory and checks that the first
 * admin request succeeds and that startup has already created zennozo.db there.
 */
using Microsoft.AspNetCore.Mvc.Testing;

namespace ZennoZo.Tests.Agent;

public sealed class AgentStartTests
{
    [Fact]
    public async Task Start_creates_the_data_directory_and_answers()
    {
        // A new GUID per run keeps the directory unique, so no earlier database can be picked up;
        // the finally block removes it even when an assertion fails.
        var data = Path.Combine(Path.GetTempPath(), "zz-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var factory = new WebApplicationFactory<Program>()
                .WithWebHostBuilder(b => b.UseSetting("Agent:DataDirectory", data));
            var response = await factory.CreateClient().GetAsync("/api/v1/admin/setup/state");
            Assert.True(response.IsSuccessStatusCode);
            Assert.True(File.Exists(Path.Combine(data, "zennozo.db")));
        }
        finally { if (Directory.Exists(data)) Directory.Delete(data, true); }
    }
}
