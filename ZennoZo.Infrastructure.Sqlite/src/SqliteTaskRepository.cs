/*
 * Stores warehouse tasks in SQLite, with each task row holding a JSON state blob and a version
 * number, and its scan events kept in a separate table keyed by task id. The read methods lease
 * one connection, read the task row, then load that task's scans on the same lease and rebuild the
 * aggregate through Restore. SaveAsync writes the task row under an optimistic version check and
 * appends the task's new scan events inside one InTransactionAsync call, then hands the new
 * version back to the task. Enums and decimals are written as invariant text and parsed back from
 * that text on read.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Scanning;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteTaskRepository : ITaskRepository
{
    /// <summary>
    /// Enums inside the state JSON are written as names, so Restore has to deserialize with these
    /// same options for the state to round-trip.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private SqliteDatabase database;

    private const string Terminal = "('Completed', 'Cancelled')";
public SqliteTaskRepository(SqliteDatabase db) => database = db;

    public Task<WarehouseTask?> FindByIdAsync(Guid id, CancellationToken ct = default) =>
        LoadOneAsync("SELECT Id, State, Version FROM Tasks WHERE Id = $p;", id.ToString(), ct);

    public Task<WarehouseTask?> FindBySourceIdAsync(string sourceId, CancellationToken ct = default) =>
        LoadOneAsync("SELECT Id, State, Version FROM Tasks WHERE SourceId = $p;", sourceId, ct);

    public async Task<IReadOnlyList<WarehouseTask>> ListActiveAsync(bool recentlyCompleted = false, CancellationToken ct = default)
    {
        // One connection for everything; no nested leases.
        await using var lease = await database.LeaseAsync(ct);
        // Rows are buffered and the reader is disposed at the end of this block, so the per-task
        // scan queries below run on the lease with no reader still open.
        var rows = new List<(string Id, string State, int Version)>();
        await using (var cmd = lease.Command(""))
        {
            cmd.CommandText = recentlyCompleted
                ? "SELECT Id, State, Version FROM Tasks " +
                  "WHERE Status NOT IN ('Completed', 'Cancelled') " +
                  "OR (Status = 'Completed' AND UpdatedAt >= $since) ORDER BY DocumentDate, Number;"
                : "SELECT Id, State, Version FROM Tasks " +
                  "WHERE Status NOT IN ('Completed', 'Cancelled') ORDER BY DocumentDate, Number;";
            // $since is bound even when the plain query does not use it. The cutoff is 24 hours
            // back: at 12:00 UTC, Completed tasks updated since 12:00 the previous day are
            // included. Cancelled tasks never are.
            cmd.Parameters.AddWithValue("$since", SqliteDatabase.ToDb(DateTimeOffset.UtcNow.AddHours(-24)));
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                rows.Add((r.GetString(0), r.GetString(1), r.GetInt32(2)));
        }
        var result = new List<WarehouseTask>(rows.Count);
        foreach (var row in rows) { var (id, state, version) = row;
            // This issues one scan query per task row, in the DocumentDate, Number order of the
            // first query.
            result.Add(Restore(state, version, await LoadScansAsync(lease, id, ct))); }
        return result;
    }

    public async Task SaveAsync(WarehouseTask task, CancellationToken ct = default)
    {
        var state = task.ToState();
        // Version 0 marks a task that has never been saved, so its first save inserts it with
        // version 1.
        var newVersion = task.Version + 1;

        await database.InTransactionAsync(async () =>
        {
            await using var lease = await database.LeaseAsync(ct);

            await using (var cmd = lease.Command(""))
            {
                // The update matches only while the stored version still equals task.Version; a
                // task loaded at 3 writes 4 only if the row is still 3. Because the insert uses ON
                // CONFLICT DO NOTHING, a conflicting row makes it affect 0 rows, and that case is
                // reported the same way as a lost update.
                cmd.CommandText = task.Version == 0
                    ? "INSERT INTO Tasks (Id, SourceId, Number, Type, Status, DocumentDate, Version, State, UpdatedAt)\r\n" + "VALUES ($id, $sourceId, $number, $type, $status, $date, $newVersion, $state, $now)\r\n" + "ON CONFLICT DO NOTHING;"
                    : "UPDATE Tasks SET Status = $status, Version = $newVersion, State = $state, UpdatedAt = $now\r\n" + "WHERE Id = $id AND Version = $oldVersion;";
                cmd.Parameters.AddWithValue("$id", task.Id.ToString());
                cmd.Parameters.AddWithValue("$sourceId", task.SourceId);
                cmd.Parameters.AddWithValue("$number", task.Number);
                cmd.Parameters.AddWithValue("$type", task.Type.ToString());
                cmd.Parameters.AddWithValue("$status", task.Status.ToString());
                cmd.Parameters.AddWithValue("$date", SqliteDatabase.ToDb(task.DocumentDate));
                // Every parameter is bound for both statements, and each statement reads only its
                // own subset.
                cmd.Parameters.AddWithValue("$oldVersion", task.Version);
                cmd.Parameters.AddWithValue("$newVersion", newVersion);
                cmd.Parameters.AddWithValue("$state", System.Text.Json.JsonSerializer.Serialize(state, Json));
                cmd.Parameters.AddWithValue("$now", SqliteDatabase.ToDb(DateTimeOffset.UtcNow));
                // Throwing here skips the scan inserts and, further down, MarkPersisted, so the
                // task keeps its old version.
                if (await cmd.ExecuteNonQueryAsync(ct) != 1)
                    throw new ConcurrencyException($"Task {task.Number} was changed by someone else. Reload and retry.");
            }

            // Only scans not yet persisted are appended. They use the same lease as the row write,
            // so they run inside the same InTransactionAsync call.
            foreach (var s in task.NewScanEvents)
                await InsertScanAsync(lease, s, ct);
        }, ct);

        // This is reached only after the transaction call returns without throwing. A failed save
        // therefore leaves Version untouched, and the task can be reloaded and retried.
        task.MarkPersisted(newVersion);
    }

    /// <summary>
    /// The sql must select Id, State and Version in that order and use a single $p parameter. Only
    /// the first matching row is read.
    /// </summary>
    private async Task<WarehouseTask?> LoadOneAsync(string sql, string parameter, CancellationToken ct)
    {
        await using var lease = await database.LeaseAsync(ct);
        string id, stateJson;
        int version;
        await using (var cmd = lease.Command(sql))
        {
            cmd.Parameters.AddWithValue("$p", parameter);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // Returning here disposes the reader, the command and the lease through their await
            // using declarations.
            if (!await r.ReadAsync(ct)) return null;
            id = r.GetString(0);
            stateJson = r.GetString(1);
            version = r.GetInt32(2);
        }
        return Restore(stateJson, version, await LoadScansAsync(lease, id, ct));
    }

    private static WarehouseTask Restore(string stateJson, int version, IReadOnlyList<ScanEvent> scans)
    {
        // The Version column overrides any version inside the JSON, so the column, which SaveAsync
        // checks and bumps, is the authoritative value.
        var state = System.Text.Json.JsonSerializer.Deserialize<WarehouseTaskState>(stateJson, Json)!
            with { Version = version };
        return WarehouseTask.Restore(state, scans);
    }

    private static async Task<IReadOnlyList<ScanEvent>> LoadScansAsync(SqliteLease lease, string taskId, CancellationToken ct)
    {
        await using var cmd = lease.Command("");
        cmd.CommandText =
            "SELECT EventId, TaskId, LineNo, DeviceId, WorkerId, RawPayload, CodeKind, ParsedGtin, Serial, Sscc,\r\n" + "       Quantity, AcceptedQuantity, DeviceTimestamp, AgentTimestamp, LocationId, Result\r\n" + "FROM ScanEvents WHERE TaskId = $id ORDER BY rowid;";
        cmd.Parameters.AddWithValue("$id", taskId);
        var scans = new List<ScanEvent>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            scans.Add(new ScanEvent(
                Guid.Parse(r.GetString(0)),
                Guid.Parse(r.GetString(1)),
                r.IsDBNull(2) ? null : r.GetInt32(2),
                Guid.Parse(r.GetString(3)),
                SqliteDatabase.ReadString(r, 4)!,
                r.GetString(5),
                Enum.Parse<CodeKind>(r.GetString(6)),
                SqliteDatabase.ReadString(r, 7),
                SqliteDatabase.ReadString(r, 8),
                SqliteDatabase.ReadString(r, 9),
                decimal.Parse(r.GetString(10), CultureInfo.InvariantCulture),
                decimal.Parse(r.GetString(11), CultureInfo.InvariantCulture),
                SqliteDatabase.ReadDate(r, 12)!.Value,
                SqliteDatabase.ReadDate(r, 13)!.Value,
                SqliteDatabase.ReadString(r, 14) is { } loc ? Guid.Parse(loc) : null,
                Enum.Parse<ScanResult>(r.GetString(15))));
        return scans;
    }

    private static async Task InsertScanAsync(SqliteLease lease, ScanEvent s, CancellationToken ct)
    {
        await using var cmd = lease.Command("");
        cmd.CommandText =
            "INSERT INTO ScanEvents (EventId, TaskId, LineNo, DeviceId, WorkerId, RawPayload, CodeKind, ParsedGtin, Serial, Sscc,\r\n" + "                        Quantity, AcceptedQuantity, DeviceTimestamp, AgentTimestamp, LocationId, Result)\r\n" + "VALUES ($eventId, $taskId, $lineNo, $deviceId, $workerId, $raw, $kind, $gtin, $serial, $sscc,\r\n" + "        $qty, $accepted, $deviceTs, $agentTs, $locationId, $result);";
        cmd.Parameters.AddWithValue("$eventId", s.EventId.ToString());
        cmd.Parameters.AddWithValue("$taskId", s.TaskId.ToString());
        // A null LineNo is bound as DBNull.Value so that the column is stored as NULL, which
        // LoadScansAsync detects with IsDBNull.
        cmd.Parameters.AddWithValue("$lineNo", (object?)s.LineNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$deviceId", s.DeviceId.ToString());
        cmd.Parameters.AddWithValue("$workerId", SqliteDatabase.ToDb(s.WorkerId));
        cmd.Parameters.AddWithValue("$raw", s.RawPayload);
        cmd.Parameters.AddWithValue("$kind", s.CodeKind.ToString());
        cmd.Parameters.AddWithValue("$gtin", SqliteDatabase.ToDb(s.ParsedGtin));
        cmd.Parameters.AddWithValue("$serial", SqliteDatabase.ToDb(s.Serial));
        cmd.Parameters.AddWithValue("$sscc", SqliteDatabase.ToDb(s.Sscc));
        // Quantities are stored as invariant strings rather than numbers, which is why
        // LoadScansAsync reads them with GetString and decimal.Parse.
        cmd.Parameters.AddWithValue("$qty", s.Quantity.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$accepted", s.AcceptedQuantity.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$deviceTs", SqliteDatabase.ToDb(s.DeviceTimestamp)!);
        cmd.Parameters.AddWithValue("$agentTs", SqliteDatabase.ToDb(s.AgentTimestamp)!);
        cmd.Parameters.AddWithValue("$locationId", SqliteDatabase.ToDb(s.LocationId?.ToString()));
        cmd.Parameters.AddWithValue("$result", s.Result.ToString());
        // This runs on the caller's lease, so it takes part in SaveAsync's transaction rather than
        // opening its own.
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
