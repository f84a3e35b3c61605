/*
 * Stores installed rule packs in RegulatoryRulePacks, keeping the full pack bytes next to their
 * version, hashes, key id and install details. ListAsync returns every pack in InstalledAt order,
 * and FindAsync returns one by version. Both go through QueryAsync, which maps rows by position in
 * the Columns order. InsertAsync never overwrites a stored pack. It also writes a PackSha256
 * computed from the bytes, which the read path never selects.
 */
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Regulation.Planning.RulePacks;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Sqlite хранилище установленных пакетов правил. Пакет хранится целиком,
/// вместе со своим sha.
/// </summary>
public sealed class SqliteRulePackRepository : IRulePackRepository
{
    private SqliteDatabase db;

    public SqliteRulePackRepository(SqliteDatabase db) => this.db = db;

    /// <summary>
    /// PackSha256 is deliberately absent, so reads never return the stored hash. Pack sits at
    /// ordinal 6, and QueryAsync depends on this order.
    /// </summary>
    private const string Columns = "Version, RulesSha256, KeyId, EffectiveFrom, InstalledAt, InstalledBy, Pack";

    public async Task<IReadOnlyList<StoredRulePack>> ListAsync(CancellationToken ct = default) =>
        await QueryAsync("SELECT " + Columns + " FROM RegulatoryRulePacks ORDER BY InstalledAt;", null, ct);

    /// <summary>
    /// The version is matched exactly as given, with no case normalization. The method returns null
    /// when no pack has that version.
    /// </summary>
    public async Task<StoredRulePack?> FindAsync(string version, CancellationToken ct = default) =>
        (await QueryAsync("SELECT " + Columns + " FROM RegulatoryRulePacks WHERE Version = $v;", version, ct))
        .SingleOrDefault();

    public async Task<bool> InsertAsync(StoredRulePack pack, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // An ON CONFLICT with no target covers any uniqueness constraint on the table, so a clash
        // on any unique column skips the row silently.
        await using var insert = lease.Command(
            "INSERT INTO RegulatoryRulePacks (Version, RulesSha256, KeyId, EffectiveFrom, InstalledAt, InstalledBy, Pack, PackSha256)\n" +
            "VALUES ($version, $sha, $key, $from, $at, $by, $pack, $packSha)\n" +
            "ON CONFLICT DO NOTHING;");

        insert.Parameters.AddWithValue("$version", pack.Version);
        insert.Parameters.AddWithValue("$sha", pack.RulesSha256);
        insert.Parameters.AddWithValue("$key", pack.KeyId);
        insert.Parameters.AddWithValue("$from", SqliteDatabase.ToDb(pack.EffectiveFrom));
        insert.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(pack.InstalledAt));
        insert.Parameters.AddWithValue("$by", pack.InstalledBy);
        insert.Parameters.AddWithValue("$pack", pack.Pack);
        // The hash is derived here from the bytes being stored. It does not depend on the
        // RulesSha256 that the caller supplies.
        insert.Parameters.AddWithValue("$packSha", RulePack.Sha256(pack.Pack));

        // Конфликт: уже стоит — ничего, только не «ставили».
        // ON CONFLICT DO NOTHING makes a duplicate report zero rows, so false means "already
        // installed", not a failure.
        return await insert.ExecuteNonQueryAsync(ct) == 1;
    }

    private async Task<IReadOnlyList<StoredRulePack>> QueryAsync(string sql, string? version, CancellationToken ct)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var select = lease.Command(sql);
        // A null version means the listing query, which has no $v to bind.
        if (version is not null) select.Parameters.AddWithValue("$v", version);

        var result = new List<StoredRulePack>();
        await using var r = await select.ExecuteReaderAsync(ct);
        // Pack is read as a raw BLOB through GetValue and cast to byte[]. EffectiveFrom and
        // InstalledAt are unwrapped with .Value, so a null in either would throw.
        while (await r.ReadAsync(ct))
            result.Add(new StoredRulePack(
                Version: r.GetString(0),
                RulesSha256: r.GetString(1),
                KeyId: r.GetString(2),
                EffectiveFrom: SqliteDatabase.ReadDate(r, 3)!.Value,
                InstalledAt: SqliteDatabase.ReadDate(r, 4)!.Value,
                InstalledBy: r.GetString(5),
                Pack: (byte[])r.GetValue(6)));
        return result;
    }
}
