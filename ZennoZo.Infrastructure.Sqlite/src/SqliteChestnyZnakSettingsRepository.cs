/*
 * Stores Chestny Znak integration settings as one row with Id = 1 in ChestnyZnakSettings.
 * SaveAsync always writes Id 1 through an insert-or-update, so saves never add a second row, and
 * GetAsync reads that row back. On the way back the Enabled integer becomes a nullable bool and
 * the ProductGroups JSON text becomes a list. Each call leases a connection from the shared
 * SqliteDatabase for one command.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>SQLite-реализация <see cref="IChestnyZnakSettingsRepository"/>: единственная
/// строка Id = 1 (паттерн CatalogSettings/LicenseSettings); «среда» в прототипе — столбец, в целевом
/// продукте — deployment-конфиг; «адрес шлюза» — столбец, в целевом продукте — защищённый конфиг сервиса.
/// <c>ProductGroups</c> сериализуется JSON-массивом.</summary>
public sealed class SqliteChestnyZnakSettingsRepository : IChestnyZnakSettingsRepository
{
    private readonly SqliteDatabase db;

    public SqliteChestnyZnakSettingsRepository(SqliteDatabase db) => this.db = db;

    /// <summary>
    /// Returns empty settings (nothing over the file's) until the first save, since the table holds at most the single row with Id = 1.
    /// </summary>
    public async Task<StoredChestnyZnakSettings> GetAsync(CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var select = lease.Command(
            "SELECT Enabled, Environment, Inn, CertificateThumbprint, SignerMode, ProductGroups, UpdatedAt, UpdatedBy, BaseUrl " +
            "FROM ChestnyZnakSettings WHERE Id = 1;");
        await using var r = await select.ExecuteReaderAsync(ct);
        // Before any save the defaults give Enabled and Inn null and an empty ProductGroups list.
        // A saved row with NULL groups reads back as null instead, so callers can see two
        // different "no groups" values.
        if (!await r.ReadAsync(ct)) return new StoredChestnyZnakSettings(null, "", null, null, "", [], DateTimeOffset.MinValue, "");

        IReadOnlyList<string>? groups = null;
        var groupsText = SqliteDatabase.ReadString(r, 5);
        if (groupsText is not null)
        {
            // Text that fails to parse as a JSON string array gives null groups, the same as a
            // NULL column, so a damaged value does not fail the whole read. For example, ["a","b"]
            // gives two entries, while the unquoted text a throws JsonException and gives null.
            try { groups = JsonSerializer.Deserialize<List<string>>(groupsText); }
            catch (JsonException) { groups = null; }
        }

        return new StoredChestnyZnakSettings(
            Enabled: r.IsDBNull(0) ? null : r.GetInt32(0) != 0,
            Environment: SqliteDatabase.ReadString(r, 1),
            Inn: SqliteDatabase.ReadString(r, 2),
            CertificateThumbprint: SqliteDatabase.ReadString(r, 3),
            SignerMode: SqliteDatabase.ReadString(r, 4),
            ProductGroups: groups,
            UpdatedAt: SqliteDatabase.ReadDate(r, 6) ?? DateTimeOffset.MinValue,
            UpdatedBy: r.GetString(7),
            BaseUrl: SqliteDatabase.ReadString(r, 8));
    }

    public async Task SaveAsync(StoredChestnyZnakSettings s, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var upsert = lease.Command(
            "INSERT INTO ChestnyZnakSettings (Id, Enabled, Environment, Inn, CertificateThumbprint, SignerMode, ProductGroups, UpdatedAt, UpdatedBy, BaseUrl) " +
            "VALUES (1, $enabled, $environment, $inn, $thumbprint, $mode, $groups, $at, $by, $baseUrl) " +
            "ON CONFLICT (Id) DO UPDATE SET " +
            "    Enabled = excluded.Enabled, Environment = excluded.Environment, Inn = excluded.Inn, " +
            "    CertificateThumbprint = excluded.CertificateThumbprint, SignerMode = excluded.SignerMode, " +
            "    ProductGroups = excluded.ProductGroups, UpdatedAt = excluded.UpdatedAt, UpdatedBy = excluded.UpdatedBy, " +
            "    BaseUrl = excluded.BaseUrl;");
        upsert.Parameters.AddWithValue("$enabled", s.Enabled.HasValue ? (s.Enabled.Value ? 1 : 0) : DBNull.Value);
        upsert.Parameters.AddWithValue("$environment", SqliteDatabase.ToDb(s.Environment));
        upsert.Parameters.AddWithValue("$inn", SqliteDatabase.ToDb(s.Inn));
        upsert.Parameters.AddWithValue("$thumbprint", SqliteDatabase.ToDb(s.CertificateThumbprint));
        upsert.Parameters.AddWithValue("$mode", SqliteDatabase.ToDb(s.SignerMode));
        // A null list is stored as NULL, and any other list, including an empty one, is stored as
        // JSON array text such as [], which GetAsync reads back as an empty list.
        upsert.Parameters.AddWithValue("$groups", s.ProductGroups is not null ? JsonSerializer.Serialize(s.ProductGroups) : DBNull.Value);
        upsert.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(s.UpdatedAt));
        upsert.Parameters.AddWithValue("$by", s.UpdatedBy);
        upsert.Parameters.AddWithValue("$baseUrl", s.BaseUrl is not null ? s.BaseUrl : DBNull.Value);
        await upsert.ExecuteNonQueryAsync(ct);
    }
}
