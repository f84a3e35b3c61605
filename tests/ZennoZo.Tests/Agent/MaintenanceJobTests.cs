using System.IO.Compression;
using System.Text.Json;

namespace ZennoZo.Tests.Agent;

/// <summary>The daily backup of the running agent, the restore and migrate verbs, the diagnostics download.</summary>
public sealed class MaintenanceJobTests
{
    /// <summary>The agent's own entry point with a command line, as the service's console would run it.</summary>
    static Task<int> RunAsync(params string[] args) =>
        Task.Run(() => (int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])!);

    [Fact]
    public async Task Daily_backup_restores_into_a_stopped_agent_and_migrate_copies_the_data()
    {
        string zip;
        string data;
        var target = Path.Combine(Path.GetTempPath(), "zz-migrated-" + Guid.NewGuid().ToString("N"));
        await using (var agent = await AgentHost.StartAsync(new Dictionary<string, string?>
        {
            ["Backup:Enabled"] = "true", ["Backup:FirstCheckDelayMinutes"] = "0",
        }))
        {
            data = agent.DataDirectory;
            await agent.PutAsync("setup/wizard", new { currentStep = "onec" });
            var backups = Path.Combine(data, "backups");
            for (var i = 0; i < 100 && !(Directory.Exists(backups) && Directory.GetFiles(backups, "*.zip").Length > 0); i++)
                await Task.Delay(100);
            zip = Assert.Single(Directory.GetFiles(backups, "zennozo-backup-*.zip"));
            Assert.Equal(3, await RunAsync("restore", zip, "--Agent:DataDirectory=" + data));

            var copy = Path.Combine(Path.GetTempPath(), Path.GetFileName(zip));
            File.Copy(zip, copy, true);
            zip = copy;
        }
        // Остановленный агент (здесь — новый каталог): копия встаёт на место, прежнее — в backups/restore-*.
        data = Path.Combine(Path.GetTempPath(), "zz-restored-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Equal(0, await RunAsync("restore", zip, "--Agent:DataDirectory=" + data));
            Assert.Single(Directory.GetDirectories(Path.Combine(data, "backups"), "restore-*"));
            Assert.Equal(2, await RunAsync("restore", zip + ".missing", "--Agent:DataDirectory=" + data));

            Assert.Equal(0, await RunAsync("migrate", "--from", data, "--to", target));
            Assert.True(File.Exists(Path.Combine(target, "zennozo.db")));
            Assert.True(File.Exists(Path.Combine(target, "migrated-from.json")));
            Assert.Equal(0, await RunAsync("migrate", "--from", data, "--to", target));
            Assert.Equal(2, await RunAsync("migrate", "--to", target));
        }
        finally
        {
            File.Delete(zip);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }

    [Fact]
    public async Task Diagnostics_download_holds_the_schema_the_1c_probe_and_no_secrets()
    {
        await using var agent = await AgentHost.StartAsync();

        var response = await agent.Client.GetAsync("diagnostics/bundle");
        response.EnsureSuccessStatusCode();
        Assert.StartsWith("zennozo-diagnostics-", response.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        JsonElement Entry(string name)
        {
            using var stream = zip.GetEntry(name)!.Open();
            return JsonDocument.Parse(stream).RootElement.Clone();
        }
        var summary = Entry("summary.json");
        Assert.Equal(summary.GetProperty("latestSchemaVersion").GetInt64(), summary.GetProperty("schemaVersion").GetInt64());
        Assert.True(Entry("onec.json").GetProperty("reachable").GetBoolean());
        Assert.Equal("***REDACTED***", Entry("config.json").GetProperty("OneC").GetProperty("Password").GetString());
        Assert.NotNull(zip.GetEntry("database.json"));
        Assert.NotNull(zip.GetEntry("license.json"));
    }
}
