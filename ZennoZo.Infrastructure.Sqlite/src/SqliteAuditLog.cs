/*
 * Persists audit events as rows in AuditEvents and reads back the newest ones. Each method leases
 * a connection from the shared SqliteDatabase, runs one parameterised statement, and releases the
 * lease when its awaited using scopes end. Reads map the optional device id text back into a Guid.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Audit;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>Append-only security audit log. Best-effort writes are the caller's choice —
/// this sink does not swallow errors.</summary>
public sealed class SqliteAuditLog : IAuditLog
{
    private readonly SqliteDatabase _db;

    public SqliteAuditLog(SqliteDatabase db) => _db = db;

    /// <summary>
    /// Id is left out of the insert, and RecentAsync orders by Id rather than At, so "recent"
    /// follows insertion order even if an event carries an earlier timestamp.
    /// </summary>
    public async Task WriteAsync(AuditEvent e, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(
            """
            INSERT INTO AuditEvents (At, Actor, Action, DeviceId, Details)
            VALUES ($at, $actor, $action, $deviceId, $details);
            """);
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(e.At));
        command.Parameters.AddWithValue("$actor", e.Actor);
        command.Parameters.AddWithValue("$action", e.Action);
        // The optional fields, DeviceId, and Details, go through ToDb, while Actor and Action are
        // bound directly.
        command.Parameters.AddWithValue("$deviceId", SqliteDatabase.ToDb(e.DeviceId?.ToString()));
        command.Parameters.AddWithValue("$details", SqliteDatabase.ToDb(e.Details));
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<AuditEvent>> RecentAsync(int limit, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(
            "SELECT At, Actor, Action, DeviceId, Details FROM AuditEvents ORDER BY Id DESC LIMIT $limit;");
        // The requested count is clamped to 1..1000: a limit of 0 or less still returns one row,
        // and 5000 returns at most 1000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));

        var result = new List<AuditEvent>();
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // A non-null device id must parse as a Guid or Guid.Parse throws and the whole read
            // fails; the At column is assumed non-null, since the ! and .Value throw if ReadDate
            // yields null.
            var deviceId = SqliteDatabase.ReadString(r, 3);
            result.Add(new AuditEvent(
                SqliteDatabase.ReadDate(r, 0)!.Value,
                r.GetString(1),
                r.GetString(2),
                deviceId is null ? null : Guid.Parse(deviceId),
                SqliteDatabase.ReadString(r, 4)));
        }
        return result;
    }
}
