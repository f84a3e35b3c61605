/*
 * Stores and reads Product rows in the Products table. The OneCId and GTIN lookups share
 * QuerySingleAsync, which maps only the first row read and returns null when there is none.
 * ListAsync returns every row sorted by name. UpsertAsync writes all columns on first insert, and
 * on a later upsert of the same Id overwrites everything except a OneCId that is already set.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteProductRepository : IProductRepository
{
    private readonly SqliteDatabase _db;

    /// <summary>
    /// ListAsync and QuerySingleAsync both read these columns by index and must change together
    /// with this list.
    /// </summary>
    private const string Select = "SELECT Id, OneCId, Name, Gtin, Unit, MarkingCategory, VeterinaryCategory FROM Products";

    public SqliteProductRepository(SqliteDatabase db) => _db = db;

    /// <summary>
    /// There is no ORDER BY here, so if several rows share a OneCId the one returned is whichever
    /// SQLite yields first, with no error raised.
    /// </summary>
    public Task<Product?> FindByOneCIdAsync(string oneCId, CancellationToken ct = default) =>
        QuerySingleAsync($"{Select} WHERE OneCId = $p;", oneCId, ct);

    /// <summary>
    /// The GTIN is compared exactly as given; duplicates resolve to the lowest rowid, so repeated
    /// calls return the same row.
    /// </summary>
    public Task<Product?> FindByGtinAsync(string gtin14, CancellationToken ct = default) =>
        QuerySingleAsync($"{Select} WHERE Gtin = $p ORDER BY rowid LIMIT 1;", gtin14, ct);

    public async Task<IReadOnlyList<Product>> ListAsync(CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // OneCId, Gtin and both categories are read as nullable through ReadString; Name and Unit
        // use GetString and are expected to be non-null.
        await using var command = lease.Command($"{Select} ORDER BY Name;");
        var result = new List<Product>();
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            result.Add(new Product(Guid.Parse(r.GetString(0)),
                SqliteDatabase.ReadString(r, 1), r.GetString(2), SqliteDatabase.ReadString(r, 3),
                r.GetString(4), SqliteDatabase.ReadString(r, 5), SqliteDatabase.ReadString(r, 6)));
        return result;
    }

    public async Task UpsertAsync(Product p, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // COALESCE keeps a OneCId once set: if none is stored and "A" arrives, "A" is written; if
        // "A" is stored and "B" arrives, "A" stays; an incoming null never clears it. All other
        // columns always take the incoming values.
        await using var command = lease.Command(
            """
            INSERT INTO Products (Id, OneCId, Name, Gtin, Unit, MarkingCategory, VeterinaryCategory)
            VALUES ($id, $oneCId, $name, $gtin, $unit, $marking, $vet)
            ON CONFLICT (Id) DO UPDATE SET
                OneCId = COALESCE(Products.OneCId, excluded.OneCId),
                Name = excluded.Name, Gtin = excluded.Gtin, Unit = excluded.Unit,
                MarkingCategory = excluded.MarkingCategory, VeterinaryCategory = excluded.VeterinaryCategory;
            """);
        command.Parameters.AddWithValue("$id", p.Id.ToString());
        command.Parameters.AddWithValue("$oneCId", SqliteDatabase.ToDb(p.OneCId));
        command.Parameters.AddWithValue("$name", p.Name);
        command.Parameters.AddWithValue("$gtin", SqliteDatabase.ToDb(p.Gtin));
        command.Parameters.AddWithValue("$unit", p.Unit);
        command.Parameters.AddWithValue("$marking", SqliteDatabase.ToDb(p.MarkingCategory));
        command.Parameters.AddWithValue("$vet", SqliteDatabase.ToDb(p.VeterinaryCategory));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Any further matching rows are never read, and this mapping duplicates the one in ListAsync.
    /// </summary>
    private async Task<Product?> QuerySingleAsync(string sql, string parameter, CancellationToken ct)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(sql);
        command.Parameters.AddWithValue("$p", parameter);
        await using var r = await command.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;

        return new Product(Guid.Parse(r.GetString(0)),
            SqliteDatabase.ReadString(r, 1), r.GetString(2), SqliteDatabase.ReadString(r, 3),
            r.GetString(4), SqliteDatabase.ReadString(r, 5), SqliteDatabase.ReadString(r, 6));
    }
}
