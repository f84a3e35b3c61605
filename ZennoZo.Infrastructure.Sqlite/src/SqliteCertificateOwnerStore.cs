/*
 * Keeps a record of who owns each signing certificate in the SigningCertificateOwners table, keyed
 * by thumbprint. Each method that takes a thumbprint upper-cases it with the invariant culture
 * before it reaches SQL, so saves, lookups and deletes match whatever casing the caller uses.
 * FindAsync and ListAsync share QueryAsync, which leases a connection from the shared
 * SqliteDatabase and maps rows by column position. SaveAsync is an upsert, so saving the same
 * thumbprint again replaces the stored record rather than failing.
 */
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Signing;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Память о владельце сертификата.
/// </summary>
public sealed class SqliteCertificateOwnerStore : ICertificateOwnerStore
{
    private SqliteDatabase db;

    public SqliteCertificateOwnerStore(SqliteDatabase db) => this.db = db;

    /// <summary>
    /// The order here must match the ordinals read in QueryAsync (0 is Thumbprint, 6 is
    /// ConfirmedBy); reordering it would shift every mapped field.
    /// </summary>
    private const string Columns = "Thumbprint, UserSid, UserName, Source, LearnedAt, ConfirmedAt, ConfirmedBy";

    /// <summary>
    /// Returns null when no row matches; SingleOrDefault would throw if more than one row came
    /// back.
    /// </summary>
    public async Task<CertificateOwner?> FindAsync(string thumbprint, CancellationToken ct = default) =>
        (await QueryAsync("SELECT " + Columns + " FROM SigningCertificateOwners WHERE Thumbprint = $t;", thumbprint.ToUpperInvariant(), ct))
        .SingleOrDefault();

    public Task<IReadOnlyList<CertificateOwner>> ListAsync(CancellationToken ct = default) =>
        QueryAsync("SELECT " + Columns + " FROM SigningCertificateOwners ORDER BY Thumbprint;", null, ct);

    public async Task SaveAsync(CertificateOwner owner, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // A new thumbprint inserts a row; an existing one has every other column overwritten with
        // the incoming values taken from excluded.
        await using var save = lease.Command(
            "INSERT INTO SigningCertificateOwners (Thumbprint, UserSid, UserName, Source, LearnedAt, ConfirmedAt, ConfirmedBy) VALUES ($t, $sid, $name, $source, $learned, $confirmed, $by)\n" +
            "ON CONFLICT (Thumbprint) DO UPDATE SET UserSid = excluded.UserSid, UserName = excluded.UserName, Source = excluded.Source,\n" +
            "    LearnedAt = excluded.LearnedAt, ConfirmedAt = excluded.ConfirmedAt, ConfirmedBy = excluded.ConfirmedBy;");

        save.Parameters.AddWithValue("$t", owner.Thumbprint.ToUpperInvariant());
        save.Parameters.AddWithValue("$sid", owner.UserSid);
        // The nullable fields go through SqliteDatabase.ToDb, while UserSid and Source are bound
        // as they are.
        save.Parameters.AddWithValue("$name", SqliteDatabase.ToDb(owner.UserName));
        save.Parameters.AddWithValue("$source", owner.Source);
        save.Parameters.AddWithValue("$learned", SqliteDatabase.ToDb(owner.LearnedAt));
        save.Parameters.AddWithValue("$confirmed", SqliteDatabase.ToDb(owner.ConfirmedAt));
        save.Parameters.AddWithValue("$by", SqliteDatabase.ToDb(owner.ConfirmedBy));
        await save.ExecuteNonQueryAsync(ct);
    }

    public async Task<bool> RemoveAsync(string thumbprint, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var del = lease.Command("DELETE FROM SigningCertificateOwners WHERE Thumbprint = $t;");
        del.Parameters.AddWithValue("$t", thumbprint.ToUpperInvariant());
        // True only when exactly one row was deleted, so an unknown thumbprint gives false rather
        // than an error.
        return await del.ExecuteNonQueryAsync(ct) == 1;
    }

    private async Task<IReadOnlyList<CertificateOwner>> QueryAsync(string sql, string? thumbprint, CancellationToken ct)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var select = lease.Command(sql);
        // ListAsync passes null, so no parameter is bound; its SQL has no $t.
        if (thumbprint is not null) select.Parameters.AddWithValue("$t", thumbprint);

        var result = new List<CertificateOwner>();
        await using var r = await select.ExecuteReaderAsync(ct);
        // Each row becomes one owner by ordinal. LearnedAt is unwrapped with .Value, so a stored
        // null would throw here, while ConfirmedAt, UserName and ConfirmedBy stay nullable.
        while (await r.ReadAsync(ct))
            result.Add(new CertificateOwner(
                Thumbprint: r.GetString(0),
                UserSid: r.GetString(1),
                UserName: SqliteDatabase.ReadString(r, 2),
                Source: r.GetString(3),
                LearnedAt: SqliteDatabase.ReadDate(r, 4)!.Value,
                ConfirmedAt: SqliteDatabase.ReadDate(r, 5),
                ConfirmedBy: SqliteDatabase.ReadString(r, 6)));
        return result;
    }
}
