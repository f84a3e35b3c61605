/*
 * Keeps one check result per GTIN in the ChestnyZnakProductChecks table. SaveAsync writes a record
 * by upsert keyed on Gtin, and FindAsync reads it back into the same record shape. Each method
 * leases a connection from the shared SqliteDatabase for a single command and disposes it on exit.
 * Booleans are stored as 1/0 integers and the package kind as its enum name, so both methods must
 * keep the same columns and encodings.
 */
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>SQLite-реализация <see cref="IChestnyZnakProductCheckRepository"/>; единичная
/// строка по GTIN (PK) — UPSERT на запись, SELECT-only на проверку.</summary>
public sealed class SqliteChestnyZnakProductCheckRepository : IChestnyZnakProductCheckRepository
{
    private readonly SqliteDatabase db;

    public SqliteChestnyZnakProductCheckRepository(SqliteDatabase db) => this.db = db;

    public async Task<ChestnyZnakProductCheck?> FindAsync(string gtin14, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var select = lease.Command(
            "SELECT Gtin, CheckedAt, Found, ProductName, ProductGroup, PackageKind, ReadyForCirculation, LastError, LastErrorAt " +
            "FROM ChestnyZnakProductChecks WHERE Gtin = $gtin;");
        select.Parameters.AddWithValue("$gtin", gtin14);
        await using var r = await select.ExecuteReaderAsync(ct);
        // Null means no row exists for this GTIN, so it was never checked; that differs from a
        // stored check with Found = false.
        if (!await r.ReadAsync(ct)) return null;

        return new ChestnyZnakProductCheck(
            Gtin: r.GetString(0),
            CheckedAt: SqliteDatabase.ReadDate(r, 1),
            Found: r.GetInt32(2) != 0,
            ProductName: SqliteDatabase.ReadString(r, 3),
            ProductGroup: SqliteDatabase.ReadString(r, 4),
            PackageKind: Enum.TryParse<MarkingPackageKind>(SqliteDatabase.ReadString(r, 5), out var kind) ? kind : MarkingPackageKind.Unknown,
            ReadyForCirculation: r.GetInt32(6) != 0,
            LastError: SqliteDatabase.ReadString(r, 7),
            LastErrorAt: SqliteDatabase.ReadDate(r, 8));
    }

    public async Task SaveAsync(ChestnyZnakProductCheck c, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var upsert = lease.Command(
            "INSERT INTO ChestnyZnakProductChecks (Gtin, CheckedAt, Found, ProductName, ProductGroup, PackageKind, ReadyForCirculation, LastError, LastErrorAt) " +
            "VALUES ($gtin, $checked, $found, $name, $group, $kind, $ready, $error, $errorAt) " +
            "ON CONFLICT (Gtin) DO UPDATE SET " +
            "    CheckedAt = excluded.CheckedAt, Found = excluded.Found, ProductName = excluded.ProductName, " +
            "    ProductGroup = excluded.ProductGroup, PackageKind = excluded.PackageKind, " +
            "    ReadyForCirculation = excluded.ReadyForCirculation, LastError = excluded.LastError, LastErrorAt = excluded.LastErrorAt;");
        upsert.Parameters.AddWithValue("$gtin", c.Gtin);
        upsert.Parameters.AddWithValue("$checked", SqliteDatabase.ToDb(c.CheckedAt));
        upsert.Parameters.AddWithValue("$found", c.Found ? 1 : 0);
        upsert.Parameters.AddWithValue("$name", SqliteDatabase.ToDb(c.ProductName));
        upsert.Parameters.AddWithValue("$group", SqliteDatabase.ToDb(c.ProductGroup));
        upsert.Parameters.AddWithValue("$kind", c.PackageKind.ToString());
        upsert.Parameters.AddWithValue("$ready", c.ReadyForCirculation ? 1 : 0);
        upsert.Parameters.AddWithValue("$error", SqliteDatabase.ToDb(c.LastError));
        upsert.Parameters.AddWithValue("$errorAt", SqliteDatabase.ToDb(c.LastErrorAt));
        await upsert.ExecuteNonQueryAsync(ct);
    }
}
