/*
 * Stores regulatory profiles in the RegulatoryProfiles SQLite table and rebuilds them as domain
 * objects. Every read goes through QueryAsync, which leases a connection from SqliteDatabase, lets
 * the caller bind parameters through a callback and maps each row by column position from the
 * shared Select text. SaveAsync is the only writer and upserts by Id. Superseded rows stay in the
 * table: candidate lookups filter on SupersededAt IS NULL, while history and the optional full
 * list include them.
 */
namespace ZennoZo.Infrastructure.Sqlite;

using Microsoft.Data.Sqlite;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Regulation;

public sealed class SqliteRegulatoryProfileRepository : IRegulatoryProfileRepository
{
    private readonly SqliteDatabase _db;

    /// <summary>
    /// QueryAsync reads these columns by ordinal: Id is 0, Operations 5, Source 11, UpdatedAt 13
    /// and Retired 22. Inserting or reordering a column here shifts every index after it in the
    /// mapping code.
    /// </summary>
    private const string Select = """
        SELECT Id, ProductId, Gtin, ValidFrom, ValidTo, Operations, ChestnyZnakRequired, ChestnyZnakGroup, ChestnyZnakMode,
               MercuryRequired, EtrnRequired, Source, Note, UpdatedAt, SupersededAt,
               ChangedAt, ChangedBy, Reason, UntilRevoked, ReplacesId, SupersededBy, SupersedeReason, Retired
        FROM RegulatoryProfiles
        """;

    public SqliteRegulatoryProfileRepository(SqliteDatabase db) => _db = db;

    public async Task<RegulatoryProfile?> FindByIdAsync(Guid id, CancellationToken ct = default)
        => (await QueryAsync($"{Select} WHERE Id = $id;",
            c => c.Parameters.AddWithValue("$id", id.ToString()), ct)).SingleOrDefault();

    /// <summary>
    /// Returns only current rows that either belong to the product or are product-less and match
    /// the GTIN. A GTIN row tied to some other product is excluded. When productId is null, the
    /// NULL $product equals nothing under SQL rules, so only product-less GTIN rows qualify.
    /// Choosing among the candidates is left to the caller.
    /// </summary>
    public Task<IReadOnlyList<RegulatoryProfile>> FindCandidatesAsync(Guid? productId, string? gtin14, CancellationToken ct = default)
        => QueryAsync($$"""
            {{Select}}
            WHERE SupersededAt IS NULL
              AND (ProductId = $product OR (ProductId IS NULL AND Gtin = $gtin));
            """, c =>
        {
            c.Parameters.AddWithValue("$product", SqliteDatabase.ToDb(productId?.ToString()));
            c.Parameters.AddWithValue("$gtin", SqliteDatabase.ToDb(gtin14));
        }, ct);

    /// <summary>
    /// Unlike FindCandidatesAsync, this includes superseded rows and matches a GTIN even on
    /// product-bound rows. The IS NOT NULL guards make a null argument match nothing, so two nulls
    /// return an empty list. Newest ChangedAt comes first, and SQLite sorts NULL ChangedAt last
    /// under DESC. Ties fall back to the most recently inserted rowid.
    /// </summary>
    public Task<IReadOnlyList<RegulatoryProfile>> HistoryAsync(Guid? productId, string? gtin14, CancellationToken ct = default)
        => QueryAsync($$"""
            {{Select}}
            WHERE ($product IS NOT NULL AND ProductId = $product) OR ($gtin IS NOT NULL AND Gtin = $gtin)
            ORDER BY ChangedAt DESC, rowid DESC;
            """, c =>
        {
            c.Parameters.AddWithValue("$product", SqliteDatabase.ToDb(productId?.ToString()));
            c.Parameters.AddWithValue("$gtin", SqliteDatabase.ToDb(gtin14));
        }, ct);

    /// <summary>
    /// Without history, only rows with SupersededAt NULL are listed. The empty branch just drops
    /// the WHERE clause, and no parameters are needed.
    /// </summary>
    public Task<IReadOnlyList<RegulatoryProfile>> ListAsync(bool includeHistory = false, CancellationToken ct = default)
        => QueryAsync(
            $"{Select} {(includeHistory ? "" : "WHERE SupersededAt IS NULL")} ORDER BY UpdatedAt DESC, rowid DESC;",
            static _ => { }, ct);

    public async Task SaveAsync(RegulatoryProfile p, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // The update list omits Source, so re-saving an existing Id keeps the Source it was first
        // inserted with. Every other column is overwritten, including with NULL.
        await using var command = lease.Command("""
            INSERT INTO RegulatoryProfiles (Id, ProductId, Gtin, ValidFrom, ValidTo, Operations, ChestnyZnakRequired, ChestnyZnakGroup,
                ChestnyZnakMode, MercuryRequired, EtrnRequired, Source, Note, UpdatedAt, SupersededAt,
                ChangedAt, ChangedBy, Reason, UntilRevoked, ReplacesId, SupersededBy, SupersedeReason, Retired)
            VALUES ($id, $product, $gtin, $from, $to, $ops, $czRequired, $czGroup, $czMode, $mercury, $etrn, $source, $note, $updated, $superseded,
                $changedAt, $changedBy, $reason, $untilRevoked, $replaces, $supersededBy, $supersedeReason, $retired)
            ON CONFLICT (Id) DO UPDATE SET
                ProductId = excluded.ProductId, Gtin = excluded.Gtin, ValidFrom = excluded.ValidFrom, ValidTo = excluded.ValidTo,
                Operations = excluded.Operations, ChestnyZnakRequired = excluded.ChestnyZnakRequired,
                ChestnyZnakGroup = excluded.ChestnyZnakGroup, ChestnyZnakMode = excluded.ChestnyZnakMode,
                MercuryRequired = excluded.MercuryRequired, EtrnRequired = excluded.EtrnRequired,
                Note = excluded.Note, UpdatedAt = excluded.UpdatedAt, SupersededAt = excluded.SupersededAt,
                ChangedAt = excluded.ChangedAt, ChangedBy = excluded.ChangedBy, Reason = excluded.Reason,
                UntilRevoked = excluded.UntilRevoked, ReplacesId = excluded.ReplacesId, SupersededBy = excluded.SupersededBy,
                SupersedeReason = excluded.SupersedeReason, Retired = excluded.Retired;
            """);
        command.Parameters.AddWithValue("$id", p.Id.ToString());
        command.Parameters.AddWithValue("$product", SqliteDatabase.ToDb(p.ProductId?.ToString()));
        command.Parameters.AddWithValue("$gtin", SqliteDatabase.ToDb(p.Gtin));
        command.Parameters.AddWithValue("$from", SqliteDatabase.ToDb(p.ValidFrom));
        command.Parameters.AddWithValue("$to", SqliteDatabase.ToDb(p.ValidTo));
        // Sorting makes the same set of operations always produce the same stored text. QueryAsync
        // splits it back on commas, so an operation name must never contain a comma.
        command.Parameters.AddWithValue("$ops", SqliteDatabase.ToDb(p.Operations is null
            ? null
            : string.Join(",", p.Operations.Order())));
        command.Parameters.AddWithValue("$czRequired", p.ChestnyZnakRequired ? 1 : 0);
        command.Parameters.AddWithValue("$czGroup", SqliteDatabase.ToDb(p.ChestnyZnakGroup));
        // Enums are stored by member name and read back with Enum.Parse. Renaming a
        // ChestnyZnakMode or ProfileSource member makes existing rows throw on read.
        command.Parameters.AddWithValue("$czMode", p.ChestnyZnakMode.ToString());
        command.Parameters.AddWithValue("$mercury", p.MercuryRequired ? 1 : 0);
        command.Parameters.AddWithValue("$etrn", p.EtrnRequired ? 1 : 0);
        command.Parameters.AddWithValue("$source", p.Source.ToString());
        command.Parameters.AddWithValue("$note", SqliteDatabase.ToDb(p.Note));
        command.Parameters.AddWithValue("$updated", SqliteDatabase.ToDb(p.UpdatedAt));
        command.Parameters.AddWithValue("$superseded", SqliteDatabase.ToDb(p.SupersededAt));
        command.Parameters.AddWithValue("$changedAt", SqliteDatabase.ToDb(p.ChangedAt));
        command.Parameters.AddWithValue("$changedBy", SqliteDatabase.ToDb(p.ChangedBy));
        command.Parameters.AddWithValue("$reason", SqliteDatabase.ToDb(p.Reason));
        command.Parameters.AddWithValue("$untilRevoked", p.UntilRevoked ? 1 : 0);
        command.Parameters.AddWithValue("$replaces", SqliteDatabase.ToDb(p.ReplacesId?.ToString()));
        command.Parameters.AddWithValue("$supersededBy", SqliteDatabase.ToDb(p.SupersededBy));
        command.Parameters.AddWithValue("$supersedeReason", SqliteDatabase.ToDb(p.SupersedeReason));
        command.Parameters.AddWithValue("$retired", p.Retired ? 1 : 0);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The reader is disposed before the command, and the command before the lease, so the
    /// connection stays held for the whole read. Any bad value in a row throws and discards the
    /// whole list. A malformed Guid, an unknown enum name or a NULL in an integer flag column are
    /// examples.
    /// </summary>
    private async Task<IReadOnlyList<RegulatoryProfile>> QueryAsync(string sql, Action<SqliteCommand> bind, CancellationToken ct)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(sql);
        bind(command);
        var all = new List<RegulatoryProfile>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A NULL Operations column becomes a null array, as distinct from a stored list.
            // RemoveEmptyEntries drops blank segments, so text with a stray comma still parses.
            var ops = SqliteDatabase.ReadString(reader, 5);
            var operations = ops is null
                ? null
                : ops.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Enum.Parse<RegulatedOperation>).ToArray();
            // Arguments follow the spec constructor order, not column order. Operations (column 5)
            // goes in after EtrnRequired (10), and Note (12) goes in last.
            var spec = new RegulatoryProfileSpec(
                SqliteDatabase.ReadString(reader, 1) is { } productStr ? Guid.Parse(productStr) : null,
                SqliteDatabase.ReadString(reader, 2),
                SqliteDatabase.ReadDate(reader, 3),
                SqliteDatabase.ReadDate(reader, 4),
                reader.GetInt32(6) != 0,
                SqliteDatabase.ReadString(reader, 7),
                Enum.Parse<ChestnyZnakMode>(reader.GetString(8)),
                reader.GetInt32(9) != 0,
                reader.GetInt32(10) != 0,
                operations,
                SqliteDatabase.ReadString(reader, 12));
            // Provenance is rebuilt from ChangedBy, Reason and UntilRevoked (columns 16 to 18). It
            // stays null when column 16 is NULL, and ChangedAt (15) is passed separately.
            var provenanceChangedAt = SqliteDatabase.ReadString(reader, 16);
            // UpdatedAt is unwrapped with .Value, so a row with NULL UpdatedAt throws here.
            // SaveAsync always writes it from the profile.
            all.Add(RegulatoryProfile.Restore(
                Guid.Parse(reader.GetString(0)), spec,
                Enum.Parse<ProfileSource>(reader.GetString(11)),
                SqliteDatabase.ReadDate(reader, 13)!.Value,
                SqliteDatabase.ReadDate(reader, 14),
                provenanceChangedAt is null
                    ? null
                    : new ProfileProvenance(provenanceChangedAt, SqliteDatabase.ReadString(reader, 17), reader.GetInt32(18) != 0),
                SqliteDatabase.ReadDate(reader, 15),
                SqliteDatabase.ReadString(reader, 19) is { } replacesStr ? Guid.Parse(replacesStr) : null,
                SqliteDatabase.ReadString(reader, 20),
                SqliteDatabase.ReadString(reader, 21),
                reader.GetInt32(22) != 0));
        }
        return all;
    }
}
