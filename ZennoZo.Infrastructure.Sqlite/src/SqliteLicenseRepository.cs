/*
 * Stores installed licence records and one protected runtime-state string in SQLite. Each method
 * leases a connection from the shared SqliteDatabase, runs a single statement, and disposes the
 * command and lease before returning. Inserts skip a licence whose document hash is already
 * stored. Listing returns licences in Seq order. The runtime state lives in the row with Id 1,
 * which ReadStateAsync reads and WriteStateAsync overwrites.
 */
using Microsoft.Data.Sqlite;
using ZennoZo.Licensing;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteLicenseRepository : ILicenseRepository
{
    /// <summary>
    /// The order of these columns fixes the ordinals 0 to 8 that ListAsync reads, so reordering
    /// them means updating every GetXxx index there.
    /// </summary>
    private const string Columns = "Seq, LicenseId, KeyId, DocumentSha256, Document, Signature, FileBytes, InstalledAt, InstalledBy";
    private readonly SqliteDatabase _db;

    public SqliteLicenseRepository(SqliteDatabase db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<StoredLicense>> ListAsync(CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command("SELECT " + Columns + " FROM Licenses ORDER BY Seq;");
        var result = new List<StoredLicense>();
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Document and FileBytes are cast straight from the blob values. InstalledAt is read
            // as a nullable date, and .Value throws if a row holds no date.
            result.Add(new StoredLicense(
                r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                (byte[])r.GetValue(4), r.GetString(5), (byte[])r.GetValue(6),
                SqliteDatabase.ReadDate(r, 7)!.Value, r.GetString(8)));
        }

        return result;
    }

    public async Task<bool> InsertAsync(StoredLicense licence, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(
            "INSERT INTO Licenses (LicenseId, KeyId, DocumentSha256, Document, Signature, FileBytes, InstalledAt, InstalledBy)\r\n" +
            "VALUES ($id, $key, $sha, $doc, $sig, $file, $at, $by)\r\n" +
            "ON CONFLICT (DocumentSha256) DO NOTHING;");
        command.Parameters.AddWithValue("$id", licence.LicenseId);
        command.Parameters.AddWithValue("$key", licence.KeyId);
        command.Parameters.AddWithValue("$sha", licence.DocumentSha256);
        command.Parameters.AddWithValue("$doc", licence.Document);
        command.Parameters.AddWithValue("$sig", licence.Signature);
        command.Parameters.AddWithValue("$file", licence.FileBytes);
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(licence.InstalledAt));
        command.Parameters.AddWithValue("$by", licence.InstalledBy);
        // When DocumentSha256 conflicts, the insert does nothing and affects 0 rows. So false
        // means the same document was already installed, not that the call failed.
        var affected = await command.ExecuteNonQueryAsync(ct);
        return affected == 1;
    }

    public async Task<string?> ReadStateAsync(CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command("SELECT Protected FROM LicenseRuntimeState WHERE Id = 1;");
        // The result is null both when no row with Id 1 exists yet and when the stored value is
        // not a string, such as DBNull.
        return await command.ExecuteScalarAsync(ct) as string;
    }

    public async Task WriteStateAsync(string protectedState, DateTimeOffset at, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // Inserts row 1 on the first write. Later writes replace its values, so the table never
        // holds more than that one row.
        await using var command = lease.Command(
            "INSERT INTO LicenseRuntimeState (Id, Protected, UpdatedAt) VALUES (1, $p, $at)\r\n" +
            "ON CONFLICT (Id) DO UPDATE SET Protected = excluded.Protected, UpdatedAt = excluded.UpdatedAt;");
        command.Parameters.AddWithValue("$p", protectedState);
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(at));
        await command.ExecuteNonQueryAsync(ct);
    }
}
