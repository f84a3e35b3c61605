/*
 * Stores put-away tasks in a SQLite PutAwayTasks table, where each row holds the task's state as
 * JSON next to Id, receiving task, status, version and update-time columns. Reads deserialize that
 * JSON and replace its Version with the row's Version column before rebuilding the task. SaveAsync
 * inserts when the task's version is zero. Otherwise it updates only the row still at the version
 * the task was loaded with, and it throws ConcurrencyException when no row changes. Each call
 * leases its own connection from the shared database object.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.PutAway;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// SQLite <see cref="IPutAwayRepository"/>: put-away tasks are kept as JSON state, looked up by their
/// receiving task. Optimistic concurrency on <c>Version</c>.
/// </summary>
public sealed class SqlitePutAwayRepository : IPutAwayRepository
{
    private SqliteDatabase db;

    public SqlitePutAwayRepository(SqliteDatabase db)
    {
        this.db = db;
    }

    public async Task<PutAwayTask?> FindByReceivingTaskIdAsync(Guid receivingTaskId, CancellationToken ct = default)
    {
        await using SqliteLease lease = await db.LeaseAsync(ct);
        await using SqliteCommand command = lease.Command("SELECT State, Version FROM PutAwayTasks WHERE ReceivingTaskId = $id;");
        command.Parameters.AddWithValue("$id", receivingTaskId.ToString());
        await using SqliteDataReader r = await command.ExecuteReaderAsync(ct);
        // Only the first matching row is read, and no match yields null.
        return await r.ReadAsync(ct) ? Restore(r.GetString(0), r.GetInt32(1)) : null;
    }

    public async Task<IReadOnlyList<PutAwayTask>> ListAsync(CancellationToken ct = default)
    {
        await using SqliteLease lease = await db.LeaseAsync(ct);
        // Ordering by descending rowid puts the most recently inserted rows first.
        await using SqliteCommand command = lease.Command("SELECT State, Version FROM PutAwayTasks ORDER BY rowid DESC;");
        var result = new List<PutAwayTask>();
        await using SqliteDataReader r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(Restore(r.GetString(0), r.GetInt32(1)));
        return result;
    }

    public async Task SaveAsync(PutAwayTask task, CancellationToken ct = default)
    {
        // The row is written with the next version: a task loaded at version 3 is saved as 4, and
        // the update matches only a row still at 3.
        int newVersion = task.Version + 1;
        await using SqliteLease lease = await db.LeaseAsync(ct);
        // Version zero marks a task that has never been persisted.
        bool isInsert = task.Version == 0;
        await using SqliteCommand command = lease.Command(
            isInsert
                ? @"INSERT INTO PutAwayTasks (Id, ReceivingTaskId, Status, Version, State, UpdatedAt)
VALUES ($id, $receiving, $status, $newVersion, $state, $now)
ON CONFLICT DO NOTHING;"
                : @"UPDATE PutAwayTasks SET Status = $status, Version = $newVersion, State = $state, UpdatedAt = $now
WHERE Id = $id AND Version = $oldVersion;");
        command.Parameters.AddWithValue("$id", task.Id.ToString());
        command.Parameters.AddWithValue("$receiving", task.ReceivingTaskId.ToString());
        command.Parameters.AddWithValue("$status", task.Status.ToString());
        command.Parameters.AddWithValue("$oldVersion", task.Version);
        command.Parameters.AddWithValue("$newVersion", newVersion);
        command.Parameters.AddWithValue("$state", JsonSerializer.Serialize(task.ToState(), SqliteTaskRepository.Json));
        command.Parameters.AddWithValue("$now", SqliteDatabase.ToDb(DateTimeOffset.UtcNow));
        // An insert hitting an existing key affects no row because of ON CONFLICT DO NOTHING. An
        // update whose stored version has moved on also matches no row, so both cases end up here.
        if (await command.ExecuteNonQueryAsync(ct) != 1)
            throw new ConcurrencyException($"Put-away for receipt {task.ReceivingTaskNumber} was changed by someone else. Reload and retry.");
        // The in-memory version advances only after the write succeeds, so a failed save leaves
        // the task at its loaded version.
        task.MarkPersisted(newVersion);
    }

    /// <summary>
    /// The Version column overrides whatever the JSON holds, because the JSON is serialized before
    /// the new version is applied.
    /// </summary>
    private static PutAwayTask Restore(string json, int version)
        => PutAwayTask.Restore(JsonSerializer.Deserialize<PutAwayTaskState>(json, SqliteTaskRepository.Json)! with { Version = version });
}
