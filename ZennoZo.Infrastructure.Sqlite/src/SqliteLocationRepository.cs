/*
 * Stores and reads Location rows in the Locations table. Each lookup builds on the shared Select
 * column list and goes through QueryAsync, which binds at most one $p parameter and maps each row
 * by column position. UpsertAsync inserts a full row, but for an existing Id only Name and
 * IsActive change. Parent, kind, code, OneCId and purpose keep their first-written values. A
 * constraint failure whose message mentions Code becomes a DomainException.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Locations;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteLocationRepository : ILocationRepository
{
    private readonly SqliteDatabase _db;

    /// <summary>
    /// QueryAsync reads these columns by index, so adding or reordering one here means changing the
    /// mapping there too.
    /// </summary>
    private const string Select = "SELECT Id, ParentId, Kind, Code, Name, OneCId, IsActive, Purpose FROM Locations";

    public SqliteLocationRepository(SqliteDatabase db) => _db = db;

    /// <summary>
    /// ON CONFLICT (Id) needs Id to be unique, so this lookup yields at most one row.
    /// </summary>
    public async Task<Location?> FindByIdAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync($"{Select} WHERE Id = $p;", id.ToString(), ct)).SingleOrDefault();

    /// <summary>
    /// If two rows ever share a OneCId, SingleOrDefault throws InvalidOperationException instead of
    /// picking one.
    /// </summary>
    public async Task<Location?> FindByOneCIdAsync(string oneCId, CancellationToken ct = default) =>
        (await QueryAsync($"{Select} WHERE OneCId = $p;", oneCId, ct)).SingleOrDefault();

    /// <summary>
    /// No parameter is bound here, and rows sort by the numeric Kind value, then Code.
    /// </summary>
    public Task<IReadOnlyList<Location>> ListAsync(CancellationToken ct = default) =>
        QueryAsync($"{Select} ORDER BY Kind, Code;", null, ct);

    public async Task UpsertAsync(Location l, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(
            """
            INSERT INTO Locations (Id, ParentId, Kind, Code, Name, OneCId, IsActive, Purpose)
            VALUES ($id, $parent, $kind, $code, $name, $oneCId, $active, $purpose)
            ON CONFLICT (Id) DO UPDATE SET Name = excluded.Name, IsActive = excluded.IsActive;
            """);
        command.Parameters.AddWithValue("$id", l.Id.ToString());
        command.Parameters.AddWithValue("$parent", SqliteDatabase.ToDb(l.ParentId?.ToString()));
        // Kind and Purpose are stored as enum integers and cast back on read, so renumbering those
        // enums changes the meaning of existing rows.
        command.Parameters.AddWithValue("$kind", (int)l.Kind);
        command.Parameters.AddWithValue("$code", l.Code);
        command.Parameters.AddWithValue("$name", l.Name);
        command.Parameters.AddWithValue("$oneCId", SqliteDatabase.ToDb(l.OneCId));
        command.Parameters.AddWithValue("$active", l.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$purpose", (int)l.Purpose);
        // SQLite error code 19 is a constraint violation. Only one whose message contains "Code"
        // is translated to location.duplicate_code; any other constraint failure propagates as the
        // original SqliteException.
        try
        {
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19 && ex.Message.Contains("Code"))
        {
            throw new DomainException("location.duplicate_code", $"Location code {l.Code} is already used.");
        }
    }

    /// <summary>
    /// When parameter is null no $p is bound, so the SQL passed must not reference $p in that case.
    /// </summary>
    private async Task<IReadOnlyList<Location>> QueryAsync(string sql, string? parameter, CancellationToken ct)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(sql);
        if (parameter is not null) command.Parameters.AddWithValue("$p", parameter);
        var result = new List<Location>();
        await using var r = await command.ExecuteReaderAsync(ct);
        // Id and a non-null ParentId must parse as Guids, and IsActive is true for any non-zero
        // value, matching the 1/0 written by UpsertAsync.
        while (await r.ReadAsync(ct))
            result.Add(new Location(
                Guid.Parse(r.GetString(0)),
                SqliteDatabase.ReadString(r, 1) is { } p ? Guid.Parse(p) : null,
                (LocationKind)r.GetInt32(2), r.GetString(3), r.GetString(4),
                SqliteDatabase.ReadString(r, 5), r.GetInt32(6) != 0, (LocationPurpose)r.GetInt32(7)));
        return result;
    }
}
