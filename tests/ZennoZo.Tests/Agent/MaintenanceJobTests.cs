/*
 * Covers the agent's maintenance paths: the daily backup written by a running agent, the restore
 * and migrate command-line verbs with their exit codes, and the diagnostics zip. RunAsync calls
 * the assembly entry point with an argument array, so each verb runs in process and the test sees
 * its exit code. The backup test runs in order: save the organization, start again with backups
 * on, wait for the zip, then restore it and migrate the source directory.
 */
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
        var source = Path.Combine(Path.GetTempPath(), "zz-source-" + Guid.NewGuid().ToString("N"));
        var target = Path.Combine(Path.GetTempPath(), "zz-migrated-" + Guid.NewGuid().ToString("N"));
        // Мастер сохраняет организацию (config/setup.json), следующий старт пишет ежедневную копию.
        await using (var agent = await AgentHost.StartAsync(new Dictionary<string, string?> { ["Agent:DataDirectory"] = source }))
            await agent.PutAsync("setup/organization", new { name = "ООО «ЗенноЗо Склад»", inn = AgentHost.Inn, kpp = "770101001" });
        // Backups are switched on with no first-check delay, so the first check happens right
        // after startup.
        await using (var agent = await AgentHost.StartAsync(new Dictionary<string, string?>
        {
            ["Agent:DataDirectory"] = source, ["Backup:Enabled"] = "true", ["Backup:FirstCheckDelayMinutes"] = "0",
        }))
        {
            var backups = Path.Combine(source, "backups");
            // Polls up to 100 times, 100 ms apart (about 10 s), until a zip appears in backups.
            for (var i = 0; i < 100 && !(Directory.Exists(backups) && Directory.GetFiles(backups, "*.zip").Length > 0); i++)
                await Task.Delay(100);
            zip = Assert.Single(Directory.GetFiles(backups, "zennozo-backup-*.zip"));
            // Restoring into the directory of the agent still running here ends with exit code 3.
            Assert.Equal(3, await RunAsync("restore", zip, "--Agent:DataDirectory=" + source));

            // The zip is copied to the temp folder, and that copy is the file used and deleted
            // from here on.
            var copy = Path.Combine(Path.GetTempPath(), Path.GetFileName(zip));
            File.Copy(zip, copy, true);
            zip = copy;
        }
        // Остановленный агент (здесь — новый каталог): копия встаёт на место, прежнее и настройки копии — в backups/restore-*.
        var data = Path.Combine(Path.GetTempPath(), "zz-restored-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Restoring into a new directory exits 0 and leaves exactly one restore-* folder
            // holding the backup's config/setup.json.
            Assert.Equal(0, await RunAsync("restore", zip, "--Agent:DataDirectory=" + data));
            var restore = Assert.Single(Directory.GetDirectories(Path.Combine(data, "backups"), "restore-*"));
            Assert.True(File.Exists(Path.Combine(restore, "config-from-backup", "setup.json")));
            // A path that does not exist ends with exit code 2.
            Assert.Equal(2, await RunAsync("restore", zip + ".missing", "--Agent:DataDirectory=" + data));

            // Migrate copies the database, writes migrated-from.json and carries over
            // config/setup.json with the INN.
            Assert.Equal(0, await RunAsync("migrate", "--from", source, "--to", target));
            Assert.True(File.Exists(Path.Combine(target, "zennozo.db")));
            Assert.True(File.Exists(Path.Combine(target, "migrated-from.json")));
            Assert.Contains(AgentHost.Inn, File.ReadAllText(Path.Combine(target, "config", "setup.json")));
            // A second migrate into the same target also exits 0, and omitting --from exits 2.
            Assert.Equal(0, await RunAsync("migrate", "--from", source, "--to", target));
            Assert.Equal(2, await RunAsync("migrate", "--to", target));
        }
        finally
        {
            File.Delete(zip);
            foreach (var directory in new[] { source, target, data })
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task Restore_of_a_file_that_is_not_a_zip_ends_with_exit_2_and_one_line()
    {
        var data = Path.Combine(Path.GetTempPath(), "zz-notzip-" + Guid.NewGuid().ToString("N"));
        var file = data + ".zip";
        File.WriteAllText(file, "not a backup");
        // Console.Error is process-wide, so the original writer is kept and put back in finally.
        var error = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            Assert.Equal(2, await RunAsync("restore", file, "--Agent:DataDirectory=" + data));
            // The one captured line must say that the file is damaged or not a backup.
            Assert.Contains("damaged or not a backup", captured.ToString());
        }
        finally
        {
            Console.SetError(error);
            File.Delete(file);
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }

    [Fact]
    public async Task Diagnostics_download_holds_the_schema_the_1c_probe_and_no_secrets()
    {
        await using var agent = await AgentHost.StartAsync();

        var response = await agent.Client.GetAsync("diagnostics/bundle");
        response.EnsureSuccessStatusCode();
        // The file name may come quoted in the header, so quotes are trimmed before the prefix
        // check.
        Assert.StartsWith("zennozo-diagnostics-", response.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // Clone detaches the element from its JsonDocument so that it can be returned.
        JsonElement Entry(string name)
        {
            using var stream = zip.GetEntry(name)!.Open();
            return JsonDocument.Parse(stream).RootElement.Clone();
        }
        var summary = Entry("summary.json");
        // The schema version must equal the latest known version.
        Assert.Equal(summary.GetProperty("latestSchemaVersion").GetInt64(), summary.GetProperty("schemaVersion").GetInt64());
        Assert.True(Entry("onec.json").GetProperty("reachable").GetBoolean());
        // The 1С password appears in config.json only as the redaction marker.
        Assert.Equal("***REDACTED***", Entry("config.json").GetProperty("OneC").GetProperty("Password").GetString());
        Assert.NotNull(zip.GetEntry("database.json"));
        Assert.NotNull(zip.GetEntry("license.json"));
    }
}
