/*
 * Stores and reads device records in a SQLite Devices table. Each public method takes its own
 * lease from the shared SqliteDatabase and runs a single parameterised statement through it.
 * Values go through SqliteDatabase.ToDb on the way in and are read back through ReadString and
 * ReadDate. Both lookups share QuerySingleAsync, and every read is rebuilt into a Device by Map.
 */
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Devices;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Ids are written and matched as Guid text, so every query binds id.ToString() rather than a Guid
/// value.
/// </summary>
public sealed class SqliteDeviceRepository(SqliteDatabase db) : IDeviceRepository
{
    public async Task AddAsync(Device device, CancellationToken ct = default)
    {
        // The lease is disposed when the method returns, so the connection is held only for this
        // one statement.
        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command("""
            INSERT INTO Devices (Id, Name, Platform, AppVersion, TokenHash, CreatedAt, LastSeenAt, LastSeenIp, RevokedAt)
            VALUES ($id, $name, $platform, $appVersion, $tokenHash, $createdAt, $lastSeenAt, $lastSeenIp, $revokedAt);
            """);
        command.Parameters.AddWithValue("$id", device.Id.ToString());
        command.Parameters.AddWithValue("$name", device.Name);
        command.Parameters.AddWithValue("$platform", device.Platform);
        command.Parameters.AddWithValue("$appVersion", SqliteDatabase.ToDb(device.AppVersion));
        command.Parameters.AddWithValue("$tokenHash", device.TokenHash);
        command.Parameters.AddWithValue("$createdAt", SqliteDatabase.ToDb(device.CreatedAt));
        command.Parameters.AddWithValue("$lastSeenAt", SqliteDatabase.ToDb(device.LastSeenAt));
        command.Parameters.AddWithValue("$lastSeenIp", SqliteDatabase.ToDb(device.LastSeenIp));
        command.Parameters.AddWithValue("$revokedAt", SqliteDatabase.ToDb(device.RevokedAt));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Resolves to null when no row has this Id.
    /// </summary>
    public Task<Device?> FindByIdAsync(Guid id, CancellationToken ct = default) =>
        QuerySingleAsync("SELECT Id, Name, Platform, AppVersion, TokenHash, CreatedAt, LastSeenAt, LastSeenIp, RevokedAt FROM Devices WHERE Id = $p;", id.ToString(), ct);

    /// <summary>
    /// Looks a device up by its stored token hash, so the caller passes the hash and not the raw
    /// token.
    /// </summary>
    public Task<Device?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default) =>
        QuerySingleAsync("SELECT Id, Name, Platform, AppVersion, TokenHash, CreatedAt, LastSeenAt, LastSeenIp, RevokedAt FROM Devices WHERE TokenHash = $p;", tokenHash, ct);

    public async Task<IReadOnlyList<Device>> ListAsync(CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // Newest devices come first; an empty table yields an empty list, not null.
        await using var command = lease.Command("SELECT Id, Name, Platform, AppVersion, TokenHash, CreatedAt, LastSeenAt, LastSeenIp, RevokedAt FROM Devices ORDER BY CreatedAt DESC;");
        var result = new List<Device>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(Map(reader));
        return result;
    }

    public async Task UpdateLastSeenAsync(Guid id, DateTimeOffset at, string? ip, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // No row check is made: an unknown id updates zero rows and the call still completes
        // without error.
        await using var command = lease.Command("UPDATE Devices SET LastSeenAt = $at, LastSeenIp = $ip WHERE Id = $id;");
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(at));
        command.Parameters.AddWithValue("$ip", SqliteDatabase.ToDb(ip));
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task UpdateRevokedAsync(Guid id, DateTimeOffset at, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // The RevokedAt IS NULL guard keeps the first revocation time; a repeat call or an unknown
        // id matches no row and changes nothing.
        await using var command = lease.Command("UPDATE Devices SET RevokedAt = $at WHERE Id = $id AND RevokedAt IS NULL;");
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(at));
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Both SQL strings passed here must name their single parameter $p, because that is the only
    /// name bound. Only the first row is read; any further rows are ignored.
    /// </summary>
    private async Task<Device?> QuerySingleAsync(string sql, string parameter, CancellationToken ct)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command(sql);
        command.Parameters.AddWithValue("$p", parameter);
        await using var reader = await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? Map(reader) : null;
    }

    /// <summary>
    /// Column indexes follow the SELECT order used by every query in this class, so a reordered
    /// SELECT breaks mapping. CreatedAt is unwrapped with .Value and throws if that column is NULL;
    /// a malformed Id throws in Guid.Parse.
    /// </summary>
    private static Device Map(SqliteDataReader r) => new(
        Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), SqliteDatabase.ReadString(r, 3), r.GetString(4),
        SqliteDatabase.ReadDate(r, 5)!.Value, SqliteDatabase.ReadDate(r, 6), SqliteDatabase.ReadString(r, 7), SqliteDatabase.ReadDate(r, 8));
}
