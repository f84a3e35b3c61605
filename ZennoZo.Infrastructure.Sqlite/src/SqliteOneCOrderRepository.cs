/*
 * Keeps 1C orders in the SQLite table OneCOrders, one row per OneCId. Reads share one column list
 * and map each row by position into a StoredOneCOrder. Writes are a single upsert keyed on OneCId.
 * Every call leases a connection from SqliteDatabase and releases it when the call ends. Number
 * and Status are copied out of the serialized order into their own columns, and ListAsync sorts on
 * Number.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.OneC;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteOneCOrderRepository : IOneCOrderRepository
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The column order here must match the positional reads in QueryAsync, from index 0 for
    /// Content to 6 for UpdatedAt. OneCId itself is not selected; the id comes back inside the JSON
    /// content.
    /// </summary>
    private const string Select =
        "SELECT Content, ContentSha256, ShipmentId, ShipmentSha256, Flag, FirstSeenAt, UpdatedAt FROM OneCOrders";

    private readonly SqliteDatabase _db;

    public SqliteOneCOrderRepository(SqliteDatabase db) => _db = db;

    /// <summary>
    /// Because OneCId is the upsert's conflict target, at most one row matches. SingleOrDefault
    /// returns null when there is none.
    /// </summary>
    public async Task<StoredOneCOrder?> FindAsync(string oneCId, CancellationToken ct = default) =>
        (await QueryAsync(Select + " WHERE OneCId = $p;", oneCId, ct)).SingleOrDefault();

    /// <summary>
    /// Passing null means no parameter is bound. Rows with the same FirstSeenAt fall back to Number
    /// order.
    /// </summary>
    public Task<IReadOnlyList<StoredOneCOrder>> ListAsync(CancellationToken ct = default) =>
        QueryAsync(Select + " ORDER BY FirstSeenAt, Number;", null, ct);

    /// <summary>
    /// FirstSeenAt is left out of the DO UPDATE SET list, so re-saving an existing order keeps its
    /// original first-seen time and only refreshes the rest.
    /// </summary>
    public async Task SaveAsync(StoredOneCOrder o, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        var cmd = lease.Command("""
            INSERT INTO OneCOrders (OneCId, Number, Status, Content, ContentSha256, ShipmentId, ShipmentSha256, Flag, FirstSeenAt, UpdatedAt)
            VALUES ($id, $number, $status, $content, $sha, $shipment, $shipmentSha, $flag, $first, $updated)
            ON CONFLICT (OneCId) DO UPDATE SET
                Number = excluded.Number, Status = excluded.Status, Content = excluded.Content, ContentSha256 = excluded.ContentSha256,
                ShipmentId = excluded.ShipmentId, ShipmentSha256 = excluded.ShipmentSha256, Flag = excluded.Flag,
                UpdatedAt = excluded.UpdatedAt;
            """);
        // This is declared after the lease, so the command is disposed before the lease is
        // released.
        await using var _ = cmd;
        // SourceId becomes the key that FindAsync later matches against OneCId.
        cmd.Parameters.AddWithValue("$id", o.Order.SourceId);
        cmd.Parameters.AddWithValue("$number", o.Order.Number);
        cmd.Parameters.AddWithValue("$status", o.Order.Status);
        // The full order is stored as camelCase JSON and read back with the same options; changing
        // the naming policy would break reading rows already saved.
        cmd.Parameters.AddWithValue("$content", JsonSerializer.Serialize(o.Order, Json));
        cmd.Parameters.AddWithValue("$sha", o.ContentSha256);
        // A missing shipment is passed through ToDb rather than as a bare null, which AddWithValue
        // cannot bind.
        cmd.Parameters.AddWithValue("$shipment", SqliteDatabase.ToDb(o.ShipmentId?.ToString()));
        cmd.Parameters.AddWithValue("$shipmentSha", SqliteDatabase.ToDb(o.ShipmentSha256));
        cmd.Parameters.AddWithValue("$flag", SqliteDatabase.ToDb(o.Flag));
        cmd.Parameters.AddWithValue("$first", SqliteDatabase.ToDb(o.FirstSeenAt));
        cmd.Parameters.AddWithValue("$updated", SqliteDatabase.ToDb(o.UpdatedAt));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<IReadOnlyList<StoredOneCOrder>> QueryAsync(string sql, string? parameter, CancellationToken ct)
    {
        await using var lease = await _db.LeaseAsync(ct);
        var cmd = lease.Command(sql);
        await using var _ = cmd;
        if (parameter is not null) cmd.Parameters.AddWithValue("$p", parameter);
        var result = new List<StoredOneCOrder>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // A null ShipmentId column gives a null shipment. Any other text goes through
            // Guid.Parse, so it must be the Guid text that SaveAsync wrote.
            var order = ParseOrder(r.GetString(0));
            // FirstSeenAt and UpdatedAt are assumed non-null for every row; a null date throws
            // here.
            result.Add(new StoredOneCOrder(order, r.GetString(1), SqliteDatabase.ReadString(r, 2) is { } s ? Guid.Parse(s) : null, SqliteDatabase.ReadString(r, 3), SqliteDatabase.ReadString(r, 4), SqliteDatabase.ReadDate(r, 5)!.Value, SqliteDatabase.ReadDate(r, 6)!.Value));
        }
        // With no matching rows this is an empty list, not null.
        return result;

        // A column holding JSON null fails loudly instead of yielding a null order.
        static OneCOrder ParseOrder(string json) =>
            JsonSerializer.Deserialize<OneCOrder>(json, Json) ?? throw new InvalidOperationException("Stored 1C order is empty.");
    }
}
