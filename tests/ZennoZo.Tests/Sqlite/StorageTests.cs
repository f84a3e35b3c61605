/*
 * Checks the SQLite layer directly: in-place upgrade of an older schema, optimistic concurrency on
 * tasks, the history tables that refuse change, and default settings. Most tests use StartAsync
 * for the current schema. The migration test builds the rig bare and lays down an older schema by
 * running the first thirteen scripts itself. Raw SQL goes through Execute, on connections from the
 * database's own OpenAsync.
 */
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Devices;
using ZennoZo.Domain.Tasks;
using ZennoZo.Infrastructure.Sqlite;

namespace ZennoZo.Tests.Sqlite;

/// <summary>The schema's migrations and the rules the database itself keeps.</summary>
public sealed class StorageTests
{
    [Fact]
    public async Task A_new_database_migrates_to_the_latest_version_an_older_one_keeps_its_rows_and_a_newer_one_is_refused()
    {
        await using var rig = new SqliteRig();
        // The bare constructor does not create the directory, so it must exist before the file is
        // opened.
        Directory.CreateDirectory(rig.DataDirectory);
        // A database left by an earlier agent at v13, with a paired device.
        await using (var connection = await rig.Db.OpenAsync())
        {
            // Records version 13 first, matching the thirteen scripts run next, so MigrateAsync
            // should apply only the later ones.
            await Execute(connection, "CREATE TABLE SchemaVersion (Version INTEGER NOT NULL); INSERT INTO SchemaVersion VALUES (13);");
            foreach (var script in SqliteDatabase.MigrationScripts.Take(13)) await Execute(connection, script);
        }
        var device = new Device(Guid.NewGuid(), "ТСД-1", "android", "1.0", "hash-1", new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero));
        // A row written at version 13 that must survive the upgrade.
        await rig.Get<IDeviceRepository>().AddAsync(device);

        await rig.Db.MigrateAsync();
        // A second run over the latest version must change nothing and must not fail.
        await rig.Db.MigrateAsync();

        Assert.Equal(SqliteDatabase.LatestSchemaVersion, await rig.Db.ReadSchemaVersionAsync());
        Assert.Equal("ТСД-1", (await rig.Get<IDeviceRepository>().FindByTokenHashAsync("hash-1"))?.Name);
        await using (var connection = await rig.Db.OpenAsync())
            await Execute(connection, "UPDATE SchemaVersion SET Version = Version + 1;");
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Db.MigrateAsync());
    }

    [Fact]
    public async Task A_stale_copy_is_refused_and_the_history_tables_refuse_change()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        var tasks = rig.Get<ITaskRepository>();
        var first = (await tasks.FindByIdAsync(taskId))!;
        // Two copies of the same row are loaded. Saving the first moves the stored row on, so the
        // second, loaded before that save, is refused.
        var stale = (await tasks.FindByIdAsync(taskId))!;
        first.BeginSync();
        await tasks.SaveAsync(first);
        stale.BeginSync();
        await Assert.ThrowsAsync<ConcurrencyException>(() => tasks.SaveAsync(stale));

        await using var connection = await rig.Db.OpenAsync();
        foreach (var sql in new[]
                 {
                     "UPDATE Movements SET Quantity = 99;", "DELETE FROM Movements;", "DELETE FROM MovementMarkedUnits;",
                     "UPDATE ScanEvents SET Quantity = 99;", "DELETE FROM ScanEvents;",
                     "UPDATE OperationPayloads SET Payload = '{}';", "DELETE FROM Operations;",
                 })
            Assert.Equal(19, (await Assert.ThrowsAsync<SqliteException>(() => Execute(connection, sql))).SqliteErrorCode);
    }

    [Fact]
    public async Task Settings_never_saved_read_as_the_defaults()
    {
        await using var rig = await SqliteRig.StartAsync();
        // These repositories are built directly because the rig does not register them. On a fresh
        // database nothing has been saved, so both return defaults.
        Assert.Null((await new SqliteAgentSetupRepository(rig.Db).GetAsync()).Document.Wizard!.FinishedAt);
        var chestnyZnak = await new SqliteChestnyZnakSettingsRepository(rig.Db).GetAsync();
        Assert.Equal((null, 0), (chestnyZnak.Enabled, chestnyZnak.ProductGroups.Count));
    }

    private static async Task Execute(SqliteConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }
}
